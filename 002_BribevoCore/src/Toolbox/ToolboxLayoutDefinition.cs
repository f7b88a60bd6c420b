/*
 * Holds one toolbox layout: its title, its version text and its ordered sections, all fixed at
 * construction.
 */
using System.Collections.Generic;

namespace Bribevo.Core.Toolbox
{
    public sealed class ToolboxLayoutDefinition
    {
        public ToolboxLayoutDefinition(string title, string layoutVersion, IReadOnlyList<ToolboxSectionDefinition> sections)
        {
            Title = title;
            LayoutVersion = layoutVersion;
            // A null section list becomes an empty one, so Sections is never null.
            Sections = sections ?? new List<ToolboxSectionDefinition>();
        }

        public string Title { get; }

        public string LayoutVersion { get; }

        public IReadOnlyList<ToolboxSectionDefinition> Sections { get; }
    }
}
