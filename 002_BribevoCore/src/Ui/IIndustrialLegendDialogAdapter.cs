/*
 * Connects a legend dialog to the host for loading, filtering and categorizing items, saving
 * dialog state and inserting a legend by id. ToggleFavorite, AddCustomLegend and
 * ImportLegendFromDrawing each return an item list for the dialog to show. Importing is done in
 * two steps: CaptureLegendFromDrawing produces a draft, and ImportLegendFromDrawing then takes
 * that draft with a name and standard code.
 */
using System.Collections.Generic;
using Bribevo.Core.Industry.Legend;

namespace Bribevo.Core.Ui
{
    public interface IIndustrialLegendDialogAdapter
    {
        IReadOnlyList<IndustrialLegendItem> LoadItems();

        IReadOnlyList<IndustrialLegendItem> FilterItems(string primaryKey, string secondaryKey, string keyword, bool favoriteOnly);

        IReadOnlyList<LegendPrimaryCategory> GetCategories();

        void SaveState(IndustrialLegendDialogState state);

        IReadOnlyList<IndustrialLegendItem> ToggleFavorite(string id);

        IReadOnlyList<IndustrialLegendItem> AddCustomLegend(string name, string standardCode, string preferredPrimaryKey);

        LegendImportDraft CaptureLegendFromDrawing();

        IReadOnlyList<IndustrialLegendItem> ImportLegendFromDrawing(
            LegendImportDraft draft,
            string name,
            string standardCode,
            string preferredPrimaryKey);

        bool InsertLegend(string id);

        string GetHostName();
    }
}
