/*
 * Settable pipeline number, medium code and specification text plus center line length and box
 * width and height, each with preset defaults.
 */
namespace Bribevo.Core.Industry
{
    public sealed class IndustrialPipelineNumberInput
    {
        public string PipelineNumber { get; set; } = "P-101";

        public string MediumCode { get; set; } = "W";

        public string Specification { get; set; } = "DN100-PN16";

        public double CenterLineLength { get; set; } = 6000d;

        public double BoxWidth { get; set; } = 4200d;

        public double BoxHeight { get; set; } = 720d;
    }
}
