/*
 * Stair dialog contract over a list of reference-type items. It can load items, add a default
 * item, save them, insert the checked ones with an int result, and reset the insert point.
 */
using System.Collections.Generic;

namespace Bribevo.Core.Ui
{
    public interface ISmartStairDialogAdapter<TItem> where TItem : class
    {
        List<TItem> LoadItems();

        List<TItem> AddDefaultItem(List<TItem> items);

        void SaveItems(List<TItem> items);

        int InsertCheckedDetails(List<TItem> items);

        void ClearNextInsertPoint();

        string GetHostName();
    }
}
