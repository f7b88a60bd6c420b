using System.Collections.Generic;
using Bribevo.Core.Layers;
using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// Binds the shared layer dialog to GstarCAD through an adapter over the host service.
    /// </summary>
    internal sealed class GcadCadSmartLayerDialog : SmartLayerDialogBase
    {
        public GcadCadSmartLayerDialog(GcadCadSmartLayerService service)
            : base(new Adapter(service))
        {
        }

        private sealed class Adapter : ISmartLayerDialogAdapter
        {
            private readonly GcadCadSmartLayerService _service;

            public Adapter(GcadCadSmartLayerService service)
            {
                _service = service;
            }

            public IReadOnlyList<SmartLayerActionDefinition> GetActions() => _service.Commands.GetActions();

            public IReadOnlyList<string> FindSuggestedLayerNames(string keyword) => _service.Commands.FindSuggestedLayerNames(keyword, 12);

            public string PreviewLayerDrawingTarget(string keyword) => _service.Commands.PreviewLayerDrawingTarget(keyword);

            public string BuildPanelSummary(string keyword) => _service.Commands.BuildPanelSummary(keyword);

            public void ExecuteAction(SmartLayerAction action, string keyword) => _service.Commands.ExecuteAction(action, keyword);

            public string GetHostName() => "GstarCAD";
        }
    }
}
