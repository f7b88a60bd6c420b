/*
 * Gives the shared title block dialog base a GstarCAD backend by wrapping a title block service in
 * an adapter. Each adapter method passes its arguments unchanged to the matching service method
 * and returns the service's result. The adapter keeps no state beyond the service reference. Only
 * two members skip the service: one sends the BRIBEVO command back to the active document, and one
 * returns a fixed host name.
 */
using GrxCAD.Windows;
using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadTitleBlockDialog : TitleBlockDialogBase
    {
        /// <summary>
        /// The base dialog gets the adapter, not the service itself. So the service passed here
        /// backs the dialog for its whole lifetime.
        /// </summary>
        public GcadCadTitleBlockDialog(GcadCadTitleBlockService service)
            : base(new Adapter(service))
        {
        }

        private sealed class Adapter : ITitleBlockDialogAdapter
        {
            /// <summary>
            /// No null check is made here, so a null service would only fail, with a
            /// NullReferenceException, on the first forwarded call.
            /// </summary>
            private readonly GcadCadTitleBlockService _service;

            public Adapter(GcadCadTitleBlockService service)
            {
                _service = service;
            }

            /// <summary>
            /// The integer comes straight from the service; the adapter does not interpret or
            /// translate it.
            /// </summary>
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

            /// <summary>
            /// orderIndex and startNumber are passed on unchecked, so any range or ordering rules
            /// are the service's to enforce.
            /// </summary>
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

            public int FillCustomText(int orderIndex, string? content)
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

            /// <summary>
            /// The state object is whatever the service returns, with no copy or change made here.
            /// </summary>
            public TitleBlockDialogState GetDialogState()
            {
                return _service.GetDialogState();
            }

            /// <summary>
            /// The interface's BuildSummary maps to the service's BuildEntrySummary, so a rename on
            /// either side must keep this pairing.
            /// </summary>
            public string BuildSummary()
            {
                return _service.BuildEntrySummary();
            }

            public void ReturnToMainModules()
            {
                // The trailing space in "BRIBEVO " ends the command the way Enter would. Without
                // it the text would sit unsubmitted on the command line. The flags activate the
                // document, do not wrap up an inactive document, and echo the command. If no
                // document is active, the null-conditional skips the call and nothing is sent.
                GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("BRIBEVO ", true, false, true);
            }

            /// <summary>
            /// The name is a constant string, so it needs neither the service nor an open document.
            /// </summary>
            public string GetHostName()
            {
                return "浩辰CAD";
            }
        }
    }
}
