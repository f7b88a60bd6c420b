/*
 * Gives the shared smart-print dialog an AutoCAD back end. The constructor wraps an
 * AutoCadSmartPrintService in a private adapter and passes it to SmartPrintDialogBase. Every
 * request the dialog makes through ISmartPrintDialogAdapter is forwarded to the matching service
 * method: settings, device and plot-style lists, preview, export, print, folder and manager
 * actions, and panel navigation. The only values the adapter supplies itself are the fixed preview
 * argument and the host name.
 */
using System.Collections.Generic;
using autoApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using dbObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using dbObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using cadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using colorMethod = Autodesk.AutoCAD.Colors.ColorMethod;
using cadColor = Autodesk.AutoCAD.Colors.Color;
using cadCircle = Autodesk.AutoCAD.DatabaseServices.Circle;
using cadDBText = Autodesk.AutoCAD.DatabaseServices.DBText;
using cadEntityHost = Autodesk.AutoCAD.DatabaseServices.Entity;
using cadLayerTable = Autodesk.AutoCAD.DatabaseServices.LayerTable;
using cadLayerTableRecord = Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
using cadPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using cadSymbolTable = Autodesk.AutoCAD.DatabaseServices.SymbolTable;
using cadBlockTableRecord = Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
using cadOpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using cadTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using cadRegAppTable = Autodesk.AutoCAD.DatabaseServices.RegAppTable;
using cadTextHorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode;
using cadTextVerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode;
using cadPoint2d = Autodesk.AutoCAD.Geometry.Point2d;
using cadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;
using cadVector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using Bribevo.Core.Ui;
using Bribevo.Core.Printing;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadSmartPrintDialog : SmartPrintDialogBase
    {
        /// <summary>
        /// The base class receives only the adapter, so the shared dialog code reaches the service
        /// through the interface alone.
        /// </summary>
        public AutoCadSmartPrintDialog(AutoCadSmartPrintService service)
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Holds the service it was given and passes each call straight through with no extra
        /// checks. Return values come back from the service unchanged.
        /// </summary>
        private sealed class Adapter : ISmartPrintDialogAdapter
        {
            private readonly AutoCadSmartPrintService _service;

            public Adapter(AutoCadSmartPrintService service)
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
                // The dialog's preview always calls the service with the fixed argument 20. To
                // request a different value, this argument has to change here.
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

            public string GetHostName()
            {
                // Returns a constant host name for the dialog to display or compare against,
                // independent of the service.
                return "AutoCAD";
            }
        }
    }
}
