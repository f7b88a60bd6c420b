/*
 * Holds an equipment tag, nozzle number, orientation angle in degrees and radius, each with a
 * default.
 */
namespace Bribevo.Core.Industry
{
    public sealed class IndustrialNozzleOrientationInput
    {
        public string EquipmentTag { get; set; } = "E-101";

        public string NozzleNumber { get; set; } = "N1";

        public double AngleDegrees { get; set; } = 90d;

        public double Radius { get; set; } = 900d;
    }
}
