namespace Bribevo.Core.Printing
{
    /// <summary>
    /// Numeric values are explicit; keep them stable if they are persisted.
    /// </summary>
    public enum SmartPrintRangeMode
    {
        AllRecognizedFrames = 0,
        WindowSelection = 1
    }

    /// <summary>
    /// Each name gives the primary sweep first, then the secondary one.
    /// </summary>
    public enum SmartPrintOrderMode
    {
        TopBottomLeftRight = 0,
        LeftRightTopBottom = 1,
        BottomTopRightLeft = 2,
        RightLeftBottomTop = 3
    }

    public enum SmartPrintSingleFileNameMode
    {
        SequenceDrawingNoNameFrame = 0,
        DrawingNoNameFrame = 1,
        DrawingNoName = 2,
        SequenceOnly = 3
    }
}
