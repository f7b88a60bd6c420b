/*
 * Immutable key and display name of one subcategory within a primary legend category.
 */
using System.Runtime.CompilerServices;

namespace Bribevo.Core.Industry.Legend
{
    public sealed class LegendSecondaryCategory
    {
        public LegendSecondaryCategory(string key, string name)
        {
            Key = key;
            Name = name;
        }

        public string Key { get; }

        public string Name { get; }
    }
}
