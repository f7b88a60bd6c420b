using System.Collections.Generic;
using Bribevo.Core.Industry.Legend;
using Bribevo.Core.Ui;
#if ZWCAD
using GcadCadSmartLegendService = Bribevo.Host.ZWCAD.ZwCadSmartLegendService;
#endif

// ZWCAD builds this file too, under its define.
#if ZWCAD
namespace Bribevo.Host.ZWCAD
#else
namespace Bribevo.Host.GstarCAD
#endif
{
    /// <summary>
    /// Host-side legend dialog for GstarCAD. The shared base form gets all data through the nested
    /// adapter, which forwards each call unchanged to one service instance.
    /// </summary>
#if ZWCAD
    internal sealed class ZwCadSmartLegendDialog : IndustrialLegendDialogBase
    {
        public ZwCadSmartLegendDialog(GcadCadSmartLegendService service)
#else
    internal sealed class GcadCadSmartLegendDialog : IndustrialLegendDialogBase
    {
        public GcadCadSmartLegendDialog(GcadCadSmartLegendService service)
#endif
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Bridges the shared dialog contract to the GstarCAD service. It keeps no state of its
        /// own, so every list it returns is whatever the service loaded or saved on that call.
        /// </summary>
        private sealed class Adapter : IIndustrialLegendDialogAdapter
        {
            private readonly GcadCadSmartLegendService _service;

            public Adapter(GcadCadSmartLegendService service)
            {
                _service = service;
            }

            public IReadOnlyList<IndustrialLegendItem> LoadItems()
            {
                return _service.LoadItems();
            }

            public IReadOnlyList<IndustrialLegendItem> FilterItems(string primaryKey, string secondaryKey, string keyword, bool favoriteOnly)
            {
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
                return _service.CaptureLegendFromDrawing();
            }

            public IReadOnlyList<IndustrialLegendItem> ImportLegendFromDrawing(LegendImportDraft draft, string name, string standardCode, string preferredPrimaryKey)
            {
                return _service.ImportLegendFromDrawing(draft, name, standardCode, preferredPrimaryKey);
            }

            public bool InsertLegend(string id)
            {
                return _service.InsertLegend(id);
            }

            /// <summary>
            /// A fixed host label for the shared dialog. It does not come from the running
            /// application.
            /// </summary>
            public string GetHostName()
            {
#if ZWCAD
                return "ZWCAD";
#else
                return "GstarCAD";
#endif
            }
        }
    }
}
