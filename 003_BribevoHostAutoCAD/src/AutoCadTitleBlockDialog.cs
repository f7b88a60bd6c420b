/*
 * Hosts the shared title-block dialog inside AutoCAD by handing the base dialog an adapter built
 * around an AutoCadTitleBlockService. The base class talks only to the adapter interface. Most
 * adapter members forward straight to the matching service method, so picks, fills, catalog output
 * and state queries all run through that one service instance. The adapter itself supplies the
 * return-to-main-module command and the host name.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Bribevo.Core.Ui;

namespace Bribevo.Host.AutoCAD;

internal sealed class AutoCadTitleBlockDialog : TitleBlockDialogBase
{
    /// <summary>
    /// The service is wrapped before the base constructor runs, so the base dialog has its adapter
    /// from construction onward.
    /// </summary>
    public AutoCadTitleBlockDialog(AutoCadTitleBlockService service)
        : base(new Adapter(service))
    {
    }

    private sealed class Adapter : ITitleBlockDialogAdapter
    {
        private readonly AutoCadTitleBlockService _service;

        public Adapter(AutoCadTitleBlockService service)
        {
            _service = service;
        }

        public int RecognizeFrames() => _service.RecognizeFrames();

        public int PickRecognitionReference() => _service.PickRecognitionReference();

        public int PickExtractionFrame() => _service.PickExtractionFrame();

        public int PickSingleName() => _service.PickSingleName();

        public int PickDrawingName() => _service.PickDrawingName();

        public int PickDrawingNo() => _service.PickDrawingNo();

        public int ConfirmExtraction() => _service.ConfirmExtraction();

        public int PickDrawingNoSample() => _service.PickDrawingNoSample();

        /// <summary>
        /// Arguments pass through unchanged, and any checks on orderIndex or startNumber are left
        /// to the service.
        /// </summary>
        public int FillDrawingNumbers(int orderIndex, int startNumber) => _service.FillDrawingNumbers(orderIndex, startNumber);

        public int PickFillRegion() => _service.PickFillRegion();

        public int PickFillBlock() => _service.PickFillBlock();

        public int FillCustomText(int orderIndex, string content) => _service.FillCustomText(orderIndex, content);

        public int FillCustomBlock(int orderIndex) => _service.FillCustomBlock(orderIndex);

        public int PickCatalogTextSample() => _service.PickCatalogTextSample();

        public int PickCatalogNumberSample() => _service.PickCatalogNumberSample();

        public int PickCatalogSingleRegion() => _service.PickCatalogSingleRegion();

        public int PickCatalogDrawingNameRegion() => _service.PickCatalogDrawingNameRegion();

        public int PickCatalogDrawingNameCell() => _service.PickCatalogDrawingNameCell();

        public int PickCatalogDrawingNoRegion() => _service.PickCatalogDrawingNoRegion();

        public int PickCatalogDrawingNoCell() => _service.PickCatalogDrawingNoCell();

        public int OutputDirectoryCatalog(int orderIndex) => _service.OutputDirectoryCatalog(orderIndex);

        public TitleBlockDialogState GetDialogState() => _service.GetDialogState();

        /// <summary>
        /// The interface member and the service method have different names, and this line maps
        /// BuildSummary to BuildEntrySummary.
        /// </summary>
        public string BuildSummary() => _service.BuildEntrySummary();

        public void ReturnToMainModules()
        {
            // Queues the BRIBEVO command on the active document, where the trailing space acts as
            // Enter. With no active document, the null-conditional skips the call.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("BRIBEVO ", true, false, true);
        }

        public string GetHostName() => "AutoCAD";
    }
}
