/*
 * Connects the shared smart-window dialog base to AutoCAD by handing it an adapter built around an
 * AutoCadSmartWindowService. The dialog's load, save, extract, insert, template and binding calls
 * pass straight through the adapter to that service. The adapter keeps no state of its own beyond
 * the service reference.
 */
using System.Collections.Generic;
using Bribevo.Core.Ui;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadSmartWindowDialog : SmartWindowDialogBaseV2<AutoCadSmartWindowService.SmartWindowItem>
    {
        public AutoCadSmartWindowDialog(AutoCadSmartWindowService service)
            : base(new AutoCadSmartWindowDialogAdapter(service))
        {
        }

        private sealed class AutoCadSmartWindowDialogAdapter : ISmartWindowDialogAdapter<AutoCadSmartWindowService.SmartWindowItem>
        {
            /// <summary>
            /// Set once in the constructor and used by the instance-forwarding members below.
            /// </summary>
            private readonly AutoCadSmartWindowService _service;

            public AutoCadSmartWindowDialogAdapter(AutoCadSmartWindowService service)
            {
                _service = service;
            }

            public List<AutoCadSmartWindowService.SmartWindowItem> LoadItems() => _service.LoadItems();
            public void SaveItems(List<AutoCadSmartWindowService.SmartWindowItem> items) => _service.SaveItems(items);
            public List<AutoCadSmartWindowService.SmartWindowItem> ExtractAndMerge() => _service.ExtractAndMerge();
            public int InsertCheckedDetailsWithDefaultPoint(List<AutoCadSmartWindowService.SmartWindowItem> items) => _service.InsertCheckedDetailsWithDefaultPoint(items);
            public int GetTemplateCount() => _service.GetTemplateCount();
            public bool ImportTemplateLibrary(AutoCadSmartWindowService.SmartWindowItem currentItem, out string statusText) => _service.ImportTemplateLibrary(currentItem, out statusText);
            public bool ManageTemplateLibrary(out string statusText) => _service.ManageTemplateLibrary(out statusText);
            public bool PickDetailDrawing(AutoCadSmartWindowService.SmartWindowItem currentItem, out string detailPath, out string statusText) => _service.PickDetailDrawing(currentItem, out detailPath, out statusText);
            public bool BindCurrentSourceBlock(AutoCadSmartWindowService.SmartWindowItem currentItem, out string bindingSummary, out string statusText) => _service.BindCurrentSourceBlock(currentItem, out bindingSummary, out statusText);
            public string GetBindingSummary(AutoCadSmartWindowService.SmartWindowItem currentItem) => _service.GetBindingSummary(currentItem);
            public string GetDetailPathSummary(AutoCadSmartWindowService.SmartWindowItem currentItem) => _service.GetDetailPathSummary(currentItem);
            /// <summary>
            /// These four members call static helpers on the service type, so their results do not
            /// depend on which service instance the adapter holds.
            /// </summary>
            public string NormalizeWindowStyle(string value) => AutoCadSmartWindowService.NormalizeWindowStyle(value);
            public string NormalizeOpenMode(string value) => AutoCadSmartWindowService.NormalizeOpenMode(value);
            public string NormalizeHasTransom(string value) => AutoCadSmartWindowService.NormalizeHasTransom(value);
            public int GetLeafCount(string windowStyle) => AutoCadSmartWindowService.GetLeafCount(windowStyle);
            /// <summary>
            /// Returns no value and does not use _service; it hands control back to the main
            /// command by talking to AutoCAD directly.
            /// </summary>
            public void ReturnToMainModules()
            {
                // When no drawing is active, the null-conditional skips the call and nothing
                // happens. The trailing space submits the command as Enter would, and the flags
                // activate the document, leave inactive documents alone and echo the command.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                    .SendStringToExecute("BRIBEVO ", true, false, true);
            }
        }
    }
}
