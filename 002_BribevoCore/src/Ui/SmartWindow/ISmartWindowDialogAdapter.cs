/*
 * Window dialog contract over a generic item list. It can load and save items, extract and merge
 * them, and insert the checked items at a default point. Three normalize methods take and return
 * strings for style, open mode and transom, and GetLeafCount takes a window style. Template and
 * binding operations return success as a bool and pass status text back through out parameters.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    public interface ISmartWindowDialogAdapter<TItem>
    {
        List<TItem> LoadItems();

        void SaveItems(List<TItem> items);

        List<TItem> ExtractAndMerge();

        int InsertCheckedDetailsWithDefaultPoint(List<TItem> items);

        string NormalizeWindowStyle(string value);

        string NormalizeOpenMode(string value);

        string NormalizeHasTransom(string value);

        int GetLeafCount(string windowStyle);

        int GetTemplateCount();

        bool ImportTemplateLibrary(TItem currentItem, out string statusText);

        bool ManageTemplateLibrary(out string statusText);

        bool PickDetailDrawing(TItem currentItem, out string detailPath, out string statusText);

        bool BindCurrentSourceBlock(TItem currentItem, out string bindingSummary, out string statusText);

        string GetBindingSummary(TItem currentItem);

        string GetDetailPathSummary(TItem currentItem);

        void ReturnToMainModules();
    }
}
