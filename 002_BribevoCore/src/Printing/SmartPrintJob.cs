/*
 * Mutable record of one frame to print: its sequence, drawing identity, matched frame, paper size
 * and scales, source entity handle and layer, status, output path and drawing-space bounds. Its
 * size and centre are derived from those bounds.
 */
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintJob
    {
        public int Sequence { get; set; }
        /// <summary>
        /// Pads to at least two digits: 3 gives 03, while 123 stays 123.
        /// </summary>
        public string SequenceText => Sequence.ToString("D2");
        public string DrawingName { get; set; } = string.Empty;
        public string DrawingNo { get; set; } = string.Empty;
        public string FrameName { get; set; } = string.Empty;
        public string DeclaredFrameName { get; set; } = string.Empty;
        public double PaperLongMm { get; set; }
        public double PaperShortMm { get; set; }
        public double PaperScaleDenominator { get; set; }
        public double DeclaredScaleDenominator { get; set; }
        /// <summary>
        /// Center, Width and Height are recomputed from MinPoint and MaxPoint on every read and
        /// assume MinPoint holds the smaller coordinates; swapped points give negative sizes.
        /// </summary>
        public CadPoint Center => new CadPoint((MinPoint.X + MaxPoint.X) / 2d, (MinPoint.Y + MaxPoint.Y) / 2d);
        public bool UsesFrameGeometryPaperSize { get; set; }
        public string Status { get; set; } = string.Empty;
        public string FrameHandle { get; set; } = string.Empty;
        public string FrameLayer { get; set; } = string.Empty;
        public string OutputFilePath { get; set; } = string.Empty;
        public CadPoint MinPoint { get; set; } = new CadPoint();
        public CadPoint MaxPoint { get; set; } = new CadPoint();
        public double Width => MaxPoint.X - MinPoint.X;
        public double Height => MaxPoint.Y - MinPoint.Y;
    }
}
