/*
 * Describes one toolbox section: its title, primary command, accent colour text, placement and the
 * sub-actions listed under it, all read-only after construction.
 */
using System.Collections.Generic;

namespace Bribevo.Core.Toolbox
{
    public sealed class ToolboxSectionDefinition
    {
        public ToolboxSectionDefinition(string title, string primaryCommand, string accentColorHex, ToolboxPlacement placement, IReadOnlyList<ToolboxActionDefinition> subActions)
        {
            Title = title;
            PrimaryCommand = primaryCommand;
            AccentColorHex = accentColorHex;
            Placement = placement;
            // A null list is replaced by an empty one, so callers can enumerate SubActions without
            // a null check.
            SubActions = subActions ?? new List<ToolboxActionDefinition>();
        }

        public string Title { get; }

        public string PrimaryCommand { get; }

        public string AccentColorHex { get; }

        public ToolboxPlacement Placement { get; }

        public IReadOnlyList<ToolboxActionDefinition> SubActions { get; }
    }
}
