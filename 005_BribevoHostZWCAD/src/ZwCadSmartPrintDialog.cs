/*
 * Connects the shared print dialog base to the ZWCAD print service through a private adapter that
 * passes each dialog request straight to the service and returns its result. Only two values are
 * fixed here rather than taken from the service: the host name and the preview job limit.
 */
using System.Collections.Generic;

using Bribevo.Core.Printing;
using Bribevo.Core.Ui;

namespace Bribevo.Host.ZWCAD
{
    internal sealed class ZwCadSmartPrintDialog : SmartPrintDialogBase
    {
        public ZwCadSmartPrintDialog(ZwCadSmartPrintService service)
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Holds the service passed to the dialog constructor; every member except GetHostName
        /// forwards to it without changing arguments or results.
        /// </summary>
        private sealed class Adapter : ISmartPrintDialogAdapter
        {
            private readonly ZwCadSmartPrintService _service;

            public Adapter(ZwCadSmartPrintService service)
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

            /// <summary>
            /// The preview is capped at 20 jobs, a limit fixed here that the dialog base cannot
            /// change.
            /// </summary>
            public string PreviewCurrentJobs()
            {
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

            public void OpenTitleBlockPanel()
            {
                _service.OpenTitleBlockPanel();
            }

            public void ReturnToMainPanel()
            {
                _service.ReturnToMainPanel();
            }

            /// <summary>
            /// A constant, so the base dialog's host label does not depend on the service.
            /// </summary>
            public string GetHostName()
            {
                return "ZWCAD";
            }
        }
    }
}
