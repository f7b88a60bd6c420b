/*
 * Connects two shared dialog bases to AutoCAD by handing each one a private nested adapter that
 * wraps an AutoCAD service. Every adapter method forwards its call to that service and returns the
 * result unchanged, adding no logic of its own. The layer adapter goes through the service's
 * Commands object, while the legend adapter calls the legend service directly.
 */
using System.Collections.Generic;
using Bribevo.Core.Layers;
using Bribevo.Core.Industry.Legend;
using Bribevo.Core.Ui;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadSmartLayerDialog : SmartLayerDialogBase
    {
        /// <summary>
        /// The adapter is built inline in the base constructor call, so the base gets it before its
        /// own constructor body runs; only the adapter keeps a reference to the service.
        /// </summary>
        public AutoCadSmartLayerDialog(AutoCadSmartLayerService service)
            : base(new Adapter(service))
        {
        }

        private sealed class Adapter : ISmartLayerDialogAdapter
        {
            /// <summary>
            /// The service is fixed at construction; every call goes through its Commands member.
            /// </summary>
            private readonly AutoCadSmartLayerService _service;

            public Adapter(AutoCadSmartLayerService service)
            {
                _service = service;
            }

            public IReadOnlyList<SmartLayerActionDefinition> GetActions()
            {
                return _service.Commands.GetActions();
            }

            public IReadOnlyList<string> FindSuggestedLayerNames(string keyword)
            {
                // The second argument is always 12, so the dialog supplies only the keyword.
                return _service.Commands.FindSuggestedLayerNames(keyword, 12);
            }

            public string PreviewLayerDrawingTarget(string keyword)
            {
                return _service.Commands.PreviewLayerDrawingTarget(keyword);
            }

            public string BuildPanelSummary(string keyword)
            {
                return _service.Commands.BuildPanelSummary(keyword);
            }

            public void ExecuteAction(SmartLayerAction action, string keyword)
            {
                _service.Commands.ExecuteAction(action, keyword);
            }

            public string GetHostName()
            {
                // Returns a constant name, the same one the legend adapter returns.
                return "AutoCAD";
            }
        }
    }

    internal sealed class AutoCadSmartLegendDialog : IndustrialLegendDialogBase
    {
        /// <summary>
        /// Mirrors the layer dialog: a new adapter per dialog instance wraps the given legend
        /// service.
        /// </summary>
        public AutoCadSmartLegendDialog(AutoCadSmartLegendService service)
            : base(new Adapter(service))
        {
        }

        private sealed class Adapter : IIndustrialLegendDialogAdapter
        {
            private readonly AutoCadSmartLegendService _service;

            public Adapter(AutoCadSmartLegendService service)
            {
                _service = service;
            }

            public IReadOnlyList<IndustrialLegendItem> LoadItems()
            {
                return _service.LoadItems();
            }

            public IReadOnlyList<IndustrialLegendItem> FilterItems(string primaryKey, string secondaryKey, string keyword, bool favoriteOnly)
            {
                // All four filter arguments go to the service in the same order, unchanged.
                return _service.FilterItems(primaryKey, secondaryKey, keyword, favoriteOnly);
            }

            public IReadOnlyList<LegendPrimaryCategory> GetCategories()
            {
                return _service.GetCategories();
            }

            public void SaveState(IndustrialLegendDialogState state)
            {
                _service.SaveState(state);
            }

            public IReadOnlyList<IndustrialLegendItem> ToggleFavorite(string id)
            {
                return _service.ToggleFavorite(id);
            }

            public IReadOnlyList<IndustrialLegendItem> AddCustomLegend(string name, string standardCode, string preferredPrimaryKey)
            {
                return _service.AddCustomLegend(name, standardCode, preferredPrimaryKey);
            }

            public LegendImportDraft CaptureLegendFromDrawing()
            {
                // Returns the same draft type that ImportLegendFromDrawing takes, so a caller can
                // pass a captured draft straight on to the import.
                return _service.CaptureLegendFromDrawing();
            }

            public IReadOnlyList<IndustrialLegendItem> ImportLegendFromDrawing(LegendImportDraft draft, string name, string standardCode, string preferredPrimaryKey)
            {
                return _service.ImportLegendFromDrawing(draft, name, standardCode, preferredPrimaryKey);
            }

            public bool InsertLegend(string id)
            {
                // Passes back the service's success flag without checking it.
                return _service.InsertLegend(id);
            }

            public string GetHostName()
            {
                return "AutoCAD";
            }
        }
    }
}
