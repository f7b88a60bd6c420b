/*
 * Stores a display text and a command name, both set only by the constructor and never
 * null-checked.
 */
namespace Bribevo.Core.Toolbox
{
    public sealed class ToolboxActionDefinition
    {
        public ToolboxActionDefinition(string text, string commandName)
        {
            Text = text;
            CommandName = commandName;
        }

        public string Text { get; }

        public string CommandName { get; }
    }
}
