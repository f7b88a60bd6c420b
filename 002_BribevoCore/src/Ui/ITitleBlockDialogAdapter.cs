/*
 * Title-block dialog contract in which each step returns an int. The steps run from recognizing
 * frames and picking samples, regions and cells to filling numbers, text or blocks and outputting
 * a catalog. Fill and output calls take an orderIndex, and FillDrawingNumbers also takes a start
 * number. GetDialogState and BuildSummary let the dialog refresh what it displays.
 */
namespace Bribevo.Core.Ui
{
    public interface ITitleBlockDialogAdapter
    {
        int RecognizeFrames();

        int PickRecognitionReference();

        int PickExtractionFrame();

        int PickSingleName();

        int PickDrawingName();

        int PickDrawingNo();

        int ConfirmExtraction();

        int PickDrawingNoSample();

        int FillDrawingNumbers(int orderIndex, int startNumber);

        int PickFillRegion();

        int PickFillBlock();

        int FillCustomText(int orderIndex, string content);

        int FillCustomBlock(int orderIndex);

        int PickCatalogTextSample();

        int PickCatalogNumberSample();

        int PickCatalogSingleRegion();

        int PickCatalogDrawingNameRegion();

        int PickCatalogDrawingNameCell();

        int PickCatalogDrawingNoRegion();

        int PickCatalogDrawingNoCell();

        int OutputDirectoryCatalog(int orderIndex);

        TitleBlockDialogState GetDialogState();

        string BuildSummary();

        void ReturnToMainModules();

        string GetHostName();
    }
}
