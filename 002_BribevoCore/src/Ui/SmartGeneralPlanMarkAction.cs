/*
 * Mark-related general-plan actions, numbered explicitly from None (0) to TextLayerPick (5).
 */
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    public enum SmartGeneralPlanMarkAction
    {
        None = 0,
        NewMark = 1,
        ExistingMark = 2,
        ExistingConvert = 3,
        ExistingSummary = 4,
        TextLayerPick = 5
    }
}
