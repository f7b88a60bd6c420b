namespace Bribevo.Core
{
    /// <summary>
    /// One product module: its display name, shared command name and short description, fixed once
    /// constructed.
    /// </summary>
    public sealed class PluginModuleDefinition
    {
        public PluginModuleDefinition(string displayName, string commandName, string description)
        {
            DisplayName = displayName;
            CommandName = commandName;
            Description = description;
        }

        public string DisplayName { get; }

        public string CommandName { get; }

        public string Description { get; }
    }
}
