using System.Collections.Generic;
using Bribevo.Core.Layers;
using Bribevo.Core.Ui;
#if ZWCAD
using GcadCadSmartLayerService = Bribevo.Host.ZWCAD.ZwCadSmartLayerService;
#endif

// ZWCAD builds this file too, under its define.
#if ZWCAD
namespace Bribevo.Host.ZWCAD
#else
namespace Bribevo.Host.GstarCAD
#endif
{
    /// <summary>
    /// Binds the shared layer dialog to GstarCAD through an adapter over the host service.
    /// </summary>
#if ZWCAD
    internal sealed class ZwCadSmartLayerDialog : SmartLayerDialogBase
    {
        public ZwCadSmartLayerDialog(GcadCadSmartLayerService service)
#else
    internal sealed class GcadCadSmartLayerDialog : SmartLayerDialogBase
    {
        public GcadCadSmartLayerDialog(GcadCadSmartLayerService service)
#endif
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

#if ZWCAD
            public string GetHostName() => "ZWCAD";
#else
            public string GetHostName() => "GstarCAD";
#endif
        }
    }
}
