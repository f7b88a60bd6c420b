/*
 * Carries C and the room dimensions into the relief calculator, which rejects any of them not
 * above zero.
 */
namespace Bribevo.Core.Industry
{
    public sealed class IndustrialExplosionReliefInput
    {
        public double CValue { get; set; }

        public double Length { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public string HazardCategory { get; set; } = string.Empty;
    }
}
