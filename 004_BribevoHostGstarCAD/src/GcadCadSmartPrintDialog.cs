/*
 * Hosts the shared print dialog in GstarCAD. The base form gets settings, device and plot-style
 * lists, and the results of print and export actions through the nested adapter. The adapter
 * forwards each call unchanged to a single GcadCadSmartPrintService and keeps no state of its own.
 */
using System.Collections.Generic;
using Bribevo.Core.Printing;
using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadSmartPrintDialog : SmartPrintDialogBase
    {
        public GcadCadSmartPrintDialog(GcadCadSmartPrintService service)
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// The adapter is the only link between the shared form and the service. Every method
        /// passes through, apart from the fixed preview argument and the fixed host label.
        /// </summary>
        private sealed class Adapter : ISmartPrintDialogAdapter
        {
            private readonly GcadCadSmartPrintService _service;

            public Adapter(GcadCadSmartPrintService service)
            {
                _service = service;
            }

            public SmartPrintSettings LoadSettings()
            {
                return _service.LoadSettings();
            }

            public IReadOnlyList<string> GetAvailableDevices()
            {
                return _service.GetAvailableDevices();
            }

            public IReadOnlyList<string> GetAvailablePlotStyles()
            {
                return _service.GetAvailablePlotStyles();
            }

            public void SaveSettings(SmartPrintSettings settings)
            {
                _service.SaveSettings(settings);
            }

            public string BuildPanelSummary()
            {
                return _service.BuildPanelSummary();
            }

            public string PreviewCurrentJobs()
            {
                // Always passes 20 to the service, so the dialog cannot ask for any other value.
                return _service.PreviewCurrentJobs(20);
            }

            public string ExportPackage()
            {
                return _service.ExportPackage();
            }

            public string ExportPlan()
            {
                return _service.ExportPlan();
            }

            public string ExecutePrint()
            {
                return _service.ExecutePrint();
            }

            public string OpenOutputFolder()
            {
                return _service.OpenOutputFolder();
            }

            public string SyncTitleBlockStore()
            {
                return _service.SyncTitleBlockStore();
            }

            public string OpenPlotterManager()
            {
                return _service.OpenPlotterManager();
            }

            public string OpenPlotStyleManager()
            {
                return _service.OpenPlotStyleManager();
            }

            /// <summary>
            /// Unlike most actions here, this and ReturnToMainPanel return nothing, so the form
            /// gets no status text back from them.
            /// </summary>
            public void OpenTitleBlockPanel()
            {
                _service.OpenTitleBlockPanel();
            }

            public void ReturnToMainPanel()
            {
                _service.ReturnToMainPanel();
            }

            /// <summary>
            /// A fixed label. It is not read from the running application.
            /// </summary>
            public string GetHostName()
            {
                return "GstarCAD";
            }
        }
    }
}
