using System.Collections.Generic;
using Bribevo.Core.Industry.Legend;
using Bribevo.Core.Ui;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// Host-side legend dialog for ZWCAD. The shared base form gets all data through the nested
    /// adapter, which forwards each call unchanged to one service instance.
    /// </summary>
    internal sealed class ZwCadSmartLegendDialog : IndustrialLegendDialogBase
    {
        public ZwCadSmartLegendDialog(ZwCadSmartLegendService service)
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Bridges the shared dialog contract to the ZWCAD service. It keeps no state of its
        /// own, so every list it returns is whatever the service loaded or saved on that call.
        /// </summary>
        private sealed class Adapter : IIndustrialLegendDialogAdapter
        {
            private readonly ZwCadSmartLegendService _service;

            public Adapter(ZwCadSmartLegendService service)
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
                return "ZWCAD";
            }
        }
    }
}
