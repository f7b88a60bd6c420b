using System.Collections.Generic;
using Bribevo.Core.Layers;
using Bribevo.Core.Ui;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// Binds the shared layer dialog to ZWCAD through an adapter over the host service.
    /// </summary>
    internal sealed class ZwCadSmartLayerDialog : SmartLayerDialogBase
    {
        public ZwCadSmartLayerDialog(ZwCadSmartLayerService service)
            : base(new Adapter(service))
        {
        }

        private sealed class Adapter : ISmartLayerDialogAdapter
        {
            private readonly ZwCadSmartLayerService _service;

            public Adapter(ZwCadSmartLayerService service)
            {
                _service = service;
            }

            public IReadOnlyList<SmartLayerActionDefinition> GetActions() => _service.Commands.GetActions();

            public IReadOnlyList<string> FindSuggestedLayerNames(string keyword) => _service.Commands.FindSuggestedLayerNames(keyword, 12);

            public string PreviewLayerDrawingTarget(string keyword) => _service.Commands.PreviewLayerDrawingTarget(keyword);

            public string BuildPanelSummary(string keyword) => _service.Commands.BuildPanelSummary(keyword);

            public void ExecuteAction(SmartLayerAction action, string keyword) => _service.Commands.ExecuteAction(action, keyword);

            public string GetHostName() => "ZWCAD";
        }
    }
}
