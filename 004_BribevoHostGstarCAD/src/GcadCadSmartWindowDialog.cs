/*
 * Provides the GstarCAD version of the smart window dialog by handing a shared base dialog an
 * adapter built around one service instance. Instance requests from the dialog, such as loading,
 * saving, extracting, inserting, templates and bindings, go straight to that service.
 * Normalization and leaf counts go to static members of the service class. The only host-specific
 * behavior is returning to the main modules through a command sent to the active drawing.
 */
using System.Collections.Generic;
using GrxCAD.ApplicationServices;
using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadSmartWindowDialog : SmartWindowDialogBaseV2<GcadCadSmartWindowService.SmartWindowItem>
    {
        /// <summary>
        /// The caller's service goes only into the adapter, so every later dialog request works
        /// against this single instance and its state.
        /// </summary>
        public GcadCadSmartWindowDialog(GcadCadSmartWindowService service)
            : base(new GcadCadSmartWindowDialogAdapter(service))
        {
        }

        /// <summary>
        /// Holds no state besides the service reference; each member passes its arguments and out
        /// parameters through unchanged.
        /// </summary>
        private sealed class GcadCadSmartWindowDialogAdapter : ISmartWindowDialogAdapter<GcadCadSmartWindowService.SmartWindowItem>
        {
            private readonly GcadCadSmartWindowService _service;

            public GcadCadSmartWindowDialogAdapter(GcadCadSmartWindowService service)
            {
                _service = service;
            }

            public List<GcadCadSmartWindowService.SmartWindowItem> LoadItems() => _service.LoadItems();
            public void SaveItems(List<GcadCadSmartWindowService.SmartWindowItem> items) => _service.SaveItems(items);
            public List<GcadCadSmartWindowService.SmartWindowItem> ExtractAndMerge() => _service.ExtractAndMerge();
            public int InsertCheckedDetailsWithDefaultPoint(List<GcadCadSmartWindowService.SmartWindowItem> items) => _service.InsertCheckedDetailsWithDefaultPoint(items);
            public int GetTemplateCount() => _service.GetTemplateCount();
            public bool ImportTemplateLibrary(GcadCadSmartWindowService.SmartWindowItem currentItem, out string statusText) => _service.ImportTemplateLibrary(currentItem, out statusText);
            public bool ManageTemplateLibrary(out string statusText) => _service.ManageTemplateLibrary(out statusText);
            public bool PickDetailDrawing(GcadCadSmartWindowService.SmartWindowItem currentItem, out string detailPath, out string statusText) => _service.PickDetailDrawing(currentItem, out detailPath, out statusText);
            public bool BindCurrentSourceBlock(GcadCadSmartWindowService.SmartWindowItem currentItem, out string bindingSummary, out string statusText) => _service.BindCurrentSourceBlock(currentItem, out bindingSummary, out statusText);
            public string GetBindingSummary(GcadCadSmartWindowService.SmartWindowItem currentItem) => _service.GetBindingSummary(currentItem);
            public string GetDetailPathSummary(GcadCadSmartWindowService.SmartWindowItem currentItem) => _service.GetDetailPathSummary(currentItem);
            /// <summary>
            /// These four calls are static, so their results do not depend on which service
            /// instance the adapter holds.
            /// </summary>
            public string NormalizeWindowStyle(string value) => GcadCadSmartWindowService.NormalizeWindowStyle(value);
            public string NormalizeOpenMode(string value) => GcadCadSmartWindowService.NormalizeOpenMode(value);
            public string NormalizeHasTransom(string value) => GcadCadSmartWindowService.NormalizeHasTransom(value);
            public int GetLeafCount(string windowStyle) => GcadCadSmartWindowService.GetLeafCount(windowStyle);

            public void ReturnToMainModules()
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                // The trailing space submits the command like pressing Enter. When no document is
                // active, the null-conditional sends nothing and the call silently does nothing.
                doc?.SendStringToExecute("BRIBEVO ", true, false, true);
            }
        }
    }
}
