/*
 * Immutable top-level legend category: its lookup key, display name, default layer name and tag
 * prefix for items that leave them blank, and its ordered secondary categories.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Bribevo.Core.Industry.Legend
{
    public sealed class LegendPrimaryCategory
    {
        /// <summary>
        /// Keeps the list reference as given; the order of the secondaries decides which one serves
        /// as the fallback.
        /// </summary>
        public LegendPrimaryCategory(
            string key,
            string name,
            string defaultLayerName,
            string defaultTagPrefix,
            IReadOnlyList<LegendSecondaryCategory> secondaryCategories)
        {
            Key = key;
            Name = name;
            DefaultLayerName = defaultLayerName;
            DefaultTagPrefix = defaultTagPrefix;
            SecondaryCategories = secondaryCategories;
        }

        public string Key { get; }

        public string Name { get; }

        public string DefaultLayerName { get; }

        public string DefaultTagPrefix { get; }

        public IReadOnlyList<LegendSecondaryCategory> SecondaryCategories { get; }
    }
}
