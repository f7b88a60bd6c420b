namespace Bribevo.Core.Printing
{
    /// <summary>
    /// Numeric values are explicit; keep them stable if they are persisted.
    /// </summary>
    public enum SmartPrintRangeMode
    {
        AllRecognizedFrames = 0,
        WindowSelection = 1,
        Window = WindowSelection
    }

    /// <summary>
    /// Geometric names give the primary sweep first, then the secondary one. The ...To... names
    /// are aliases with the same numbers. ByFrameName orders by frame name, BusinessRule by
    /// drawing number; PageArrangement and CadOrder keep the order the frames were found in.
    /// </summary>
    public enum SmartPrintOrderMode
    {
        TopBottomLeftRight = 0,
        LeftRightTopBottom = 1,
        BottomTopRightLeft = 2,
        RightLeftBottomTop = 3,
        RightToLeftTopToBottom = 4,
        ByFrameName = 5,
        BusinessRule = 6,
        PageArrangement = 7,
        CadOrder = 8,
        TopToBottomLeftToRight = TopBottomLeftRight,
        BottomToTopRightToLeft = BottomTopRightLeft
    }

    public enum SmartPrintSingleFileNameMode
    {
        SequenceDrawingNoNameFrame = 0,
        DrawingNoNameFrame = 1,
        DrawingNoName = 2,
        SequenceOnly = 3
    }
}
