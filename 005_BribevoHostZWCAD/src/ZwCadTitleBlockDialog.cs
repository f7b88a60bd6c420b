/*
 * Connects the shared title block dialog to ZWCAD by giving the base dialog an adapter over a
 * ZwCadTitleBlockService. Each dialog action goes through the adapter and is forwarded unchanged
 * to the matching service method, so all drawing work happens in the service. Two actions are
 * handled inside the adapter itself: returning to the main command and reporting the host name.
 */
using Bribevo.Core.Ui;
using ZwSoft.ZwCAD.ApplicationServices;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// Adds no behaviour of its own; everything host-specific is supplied by the adapter built in
    /// the constructor.
    /// </summary>
    internal sealed class ZwCadTitleBlockDialog : TitleBlockDialogBase
    {
        /// <summary>
        /// The service is wrapped before the base constructor runs, so the base dialog only ever
        /// works through the adapter interface.
        /// </summary>
        public ZwCadTitleBlockDialog(ZwCadTitleBlockService service)
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Forwards calls one-to-one, passing int results and arguments through untouched, so any
        /// meaning of those values is decided by the service.
        /// </summary>
        private sealed class Adapter : ITitleBlockDialogAdapter
        {
            /// <summary>
            /// Held for the adapter's whole lifetime; every forwarding method uses this same
            /// instance, so state kept by one pick step is visible to later fill and output steps.
            /// </summary>
            private readonly ZwCadTitleBlockService _service;

            public Adapter(ZwCadTitleBlockService service)
            {
                _service = service;
            }

            public int RecognizeFrames()
            {
                return _service.RecognizeFrames();
            }

            public int PickRecognitionReference()
            {
                return _service.PickRecognitionReference();
            }

            public int PickExtractionFrame()
            {
                return _service.PickExtractionFrame();
            }

            public int PickSingleName()
            {
                return _service.PickSingleName();
            }

            public int PickDrawingName()
            {
                return _service.PickDrawingName();
            }

            public int PickDrawingNo()
            {
                return _service.PickDrawingNo();
            }

            public int ConfirmExtraction()
            {
                return _service.ConfirmExtraction();
            }

            public int PickDrawingNoSample()
            {
                return _service.PickDrawingNoSample();
            }

            public int FillDrawingNumbers(int orderIndex, int startNumber)
            {
                return _service.FillDrawingNumbers(orderIndex, startNumber);
            }

            public int PickFillRegion()
            {
                return _service.PickFillRegion();
            }

            public int PickFillBlock()
            {
                return _service.PickFillBlock();
            }

            public int FillCustomText(int orderIndex, string content)
            {
                return _service.FillCustomText(orderIndex, content);
            }

            public int FillCustomBlock(int orderIndex)
            {
                return _service.FillCustomBlock(orderIndex);
            }

            public int PickCatalogTextSample()
            {
                return _service.PickCatalogTextSample();
            }

            public int PickCatalogNumberSample()
            {
                return _service.PickCatalogNumberSample();
            }

            public int PickCatalogSingleRegion()
            {
                return _service.PickCatalogSingleRegion();
            }

            public int PickCatalogDrawingNameRegion()
            {
                return _service.PickCatalogDrawingNameRegion();
            }

            public int PickCatalogDrawingNameCell()
            {
                return _service.PickCatalogDrawingNameCell();
            }

            public int PickCatalogDrawingNoRegion()
            {
                return _service.PickCatalogDrawingNoRegion();
            }

            public int PickCatalogDrawingNoCell()
            {
                return _service.PickCatalogDrawingNoCell();
            }

            public int OutputDirectoryCatalog(int orderIndex)
            {
                return _service.OutputDirectoryCatalog(orderIndex);
            }

            public TitleBlockDialogState GetDialogState()
            {
                return _service.GetDialogState();
            }

            /// <summary>
            /// The interface name differs from the service name here, so this is where the dialog's
            /// summary text comes from.
            /// </summary>
            public string BuildSummary()
            {
                return _service.BuildEntrySummary();
            }

            public void ReturnToMainModules()
            {
                // The trailing space submits the command just as Enter would. The null-conditional
                // means nothing is sent when no document is active.
                Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("BRIBEVO ", true, false, true);
            }

            /// <summary>
            /// Returns a fixed display name for this host, with no lookup.
            /// </summary>
            public string GetHostName()
            {
                return "中望CAD";
            }
        }
    }
}
