/*
 * Builds the preset hazard categories, each pairing a display label with its C value, and ends
 * with one custom entry whose starting C value is 0.11. A new list is built on every call.
 */
using System.Collections.Generic;

namespace Bribevo.Core.Industry
{
    public static class IndustrialExplosionReliefCatalog
    {
        public static IReadOnlyList<IndustrialExplosionHazardOption> GetDefaultHazardOptions()
        {
            return new List<IndustrialExplosionHazardOption>
            {
                new IndustrialExplosionHazardOption("粉尘 K<=10MPa·m·s^-1", 0.03d, false),
                new IndustrialExplosionHazardOption("粉尘 10<K<=30MPa·m·s^-1", 0.055d, false),
                new IndustrialExplosionHazardOption("可燃气体/蒸汽或粉尘 K<=30MPa·m·s^-1", 0.11d, false),
                new IndustrialExplosionHazardOption("乙炔", 0.16d, false),
                new IndustrialExplosionHazardOption("乙烯", 0.20d, false),
                new IndustrialExplosionHazardOption("氢气", 0.25d, false),
                new IndustrialExplosionHazardOption("自定义", 0.11d, true)
            };
        }
    }
}
