/*
 * Narrows legend items by primary key, secondary key, keyword and favorite flag, then sorts the
 * result by primary key, secondary key and name. Each filter is a lazy Where clause added in turn,
 * and all run once in ToList. Null items or null options act as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Bribevo.Core.Industry.Legend
{
    public sealed class IndustrialLegendQueryService
    {
        public IReadOnlyList<IndustrialLegendItem> Filter(IReadOnlyList<IndustrialLegendItem> items, IndustrialLegendQueryOptions options)
        {
            IEnumerable<IndustrialLegendItem> query = items ?? Array.Empty<IndustrialLegendItem>();
            var effectiveOptions = options ?? new IndustrialLegendQueryOptions();

            if (!string.IsNullOrWhiteSpace(effectiveOptions.PrimaryCategoryKey))
            {
                // Keys are compared exactly, ignoring case, with the stored values. Items loaded
                // through LoadItems already hold canonical keys from NormalizeItems.
                query = query.Where(item => string.Equals(
                    item.PrimaryCategoryKey,
                    effectiveOptions.PrimaryCategoryKey,
                    StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(effectiveOptions.SecondaryCategoryKey))
            {
                query = query.Where(item => string.Equals(
                    item.SecondaryCategoryKey,
                    effectiveOptions.SecondaryCategoryKey,
                    StringComparison.OrdinalIgnoreCase));
            }

            // The keyword is only trimmed, not normalized as in SuggestCategory, so "heat
            // exchanger" does not match "HeatExchanger".
            var keyword = (effectiveOptions.Keyword ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                query = query.Where(item =>
                    Contains(item.Name, keyword)
                    || Contains(item.StandardCode, keyword)
                    || Contains(item.Keywords, keyword)
                    || Contains(item.UsageNote, keyword)
                    || Contains(item.TagPrefix, keyword)
                    || Contains(item.LayerName, keyword));
            }

            if (effectiveOptions.FavoriteOnly)
            {
                query = query.Where(item => item.IsFavorite);
            }

            return query
                .OrderBy(item => item.PrimaryCategoryKey)
                .ThenBy(item => item.SecondaryCategoryKey)
                .ThenBy(item => item.Name)
                .ToList();
        }

        /// <summary>
        /// This is a case-insensitive ordinal substring test, and a null or blank field never
        /// matches.
        /// </summary>
        private static bool Contains(string source, string keyword)
        {
            return !string.IsNullOrWhiteSpace(source)
                && source.IndexOf(keyword ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
