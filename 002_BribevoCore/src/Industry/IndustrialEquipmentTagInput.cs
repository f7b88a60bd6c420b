/*
 * Holds an equipment tag, display name and radius, with preset defaults.
 */
namespace Bribevo.Core.Industry
{
    public sealed class IndustrialEquipmentTagInput
    {
        public string Tag { get; set; } = "E-101";

        public string Name { get; set; } = "设备";

        public double Radius { get; set; } = 650d;
    }
}
