/*
 * Output of the relief calculator: the inputs echoed back with derived plan area, volume, section
 * perimeter, aspect ratio, segmentation flag, suggested segment count and relief area, which the
 * report builder formats into text.
 */
namespace Bribevo.Core.Industry
{
    public sealed class IndustrialExplosionReliefResult
    {
        public double CValue { get; set; }

        public double Length { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public string HazardCategory { get; set; } = string.Empty;

        public double PlanArea { get; set; }

        public double Volume { get; set; }

        public double VolumePowerTwoThirds { get; set; }

        public double AspectRatio { get; set; }

        public double SectionPerimeterEquivalent { get; set; }

        public bool RequiresSegmentation { get; set; }

        public int SuggestedSegmentCount { get; set; }

        public double ReliefArea { get; set; }
    }
}
