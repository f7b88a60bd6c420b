/*
 * Filter criteria for IndustrialLegendQueryService.Filter; a blank string or a false flag leaves
 * that criterion out.
 */
using System.Runtime.CompilerServices;

namespace Bribevo.Core.Industry.Legend
{
    public sealed class IndustrialLegendQueryOptions
    {
        public string PrimaryCategoryKey { get; set; } = string.Empty;

        public string SecondaryCategoryKey { get; set; } = string.Empty;

        public string Keyword { get; set; } = string.Empty;

        public bool FavoriteOnly { get; set; }
    }
}
