/*
 * Result of IndustrialLegendCatalogService.SuggestCategory: the chosen primary and secondary with
 * their display names, the primary's default layer and tag prefix, and whether a keyword actually
 * matched.
 */
using System.Runtime.CompilerServices;

namespace Bribevo.Core.Industry.Legend
{
    public sealed class LegendCategorySuggestion
    {
        public string PrimaryKey { get; set; } = string.Empty;

        public string PrimaryName { get; set; } = string.Empty;

        public string SecondaryKey { get; set; } = string.Empty;

        public string SecondaryName { get; set; } = string.Empty;

        public string LayerName { get; set; } = string.Empty;

        public string TagPrefix { get; set; } = string.Empty;

        public bool MatchedByKeyword { get; set; }
    }
}
