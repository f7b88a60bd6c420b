/*
 * Immutable pairing of a hazard display name with its C value, plus a flag that marks the custom
 * entry.
 */
namespace Bribevo.Core.Industry
{
    public sealed class IndustrialExplosionHazardOption
    {
        public IndustrialExplosionHazardOption(string displayName, double cValue, bool isCustom)
        {
            DisplayName = displayName;
            CValue = cValue;
            IsCustom = isCustom;
        }

        public string DisplayName { get; }

        public double CValue { get; }

        public bool IsCustom { get; }
    }
}
