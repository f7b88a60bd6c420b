/*
 * A print dialog uses this to load and save settings, list devices and plot styles, and run
 * commands such as preview, export, print or opening managers. Most commands return a string for
 * the dialog to show. SaveSettings and the two panel-navigation calls return nothing.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Printing = System.Drawing.Printing;

namespace Bribevo.Core.Ui
{
    public interface ISmartPrintDialogAdapter
    {
        Bribevo.Core.Printing.SmartPrintSettings LoadSettings();

        IReadOnlyList<string> GetAvailableDevices();

        IReadOnlyList<string> GetAvailablePlotStyles();

        void SaveSettings(Bribevo.Core.Printing.SmartPrintSettings settings);

        string BuildPanelSummary();

        string PreviewCurrentJobs();

        string ExportPackage();

        string ExportPlan();

        string ExecutePrint();

        string OpenOutputFolder();

        string SyncTitleBlockStore();

        string OpenPlotterManager();

        string OpenPlotStyleManager();

        void OpenTitleBlockPanel();

        void ReturnToMainPanel();

        string GetHostName();
    }
}
