/*
 * Holds one row of a print plan: names identifying the drawing and its frame, where its PDF will
 * be written, its position and merge label, and the paper size and scale copied from its job.
 */
namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintPlanItem
    {
        public int Sequence { get; set; }

        public string SequenceText { get; set; }

        public string DrawingNo { get; set; }

        public string DrawingName { get; set; }

        public string FrameName { get; set; }

        public string OutputDirectory { get; set; }

        public string OutputFilePath { get; set; }

        public string MergeGroup { get; set; }

        /// <summary>
        /// Unlike Sequence, which is copied from the job, this is the one-based position in the
        /// built plan.
        /// </summary>
        public int OrderIndex { get; set; }

        public double PaperLongMm { get; set; }

        public double PaperShortMm { get; set; }

        public double ScaleDenominator { get; set; }

        public string FrameLayer { get; set; }

        public string Status { get; set; }

        public bool UsesFrameGeometryPaperSize { get; set; }
    }
}
