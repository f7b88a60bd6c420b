using System;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Toolbox;

namespace Bribevo.Core.PersonalCenter
{
    /// <summary>
    /// Serves the toolbox: the layout for the host's platform, and each button's command run
    /// through the host's command executor under the name that host registers.
    /// </summary>
    public sealed class PersonalCenterRuntimeService
    {
        private readonly ICadHostEnvironment _environment;

        public PersonalCenterRuntimeService(ICadHostEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        public ToolboxLayoutDefinition GetToolboxLayout()
        {
            return ToolboxLayoutCatalog.GetCurrentLayout(_environment.Platform);
        }

        /// <summary>
        /// Blank names are ignored. Layout names are already mapped; resolving again leaves them
        /// unchanged.
        /// </summary>
        public void ExecuteCommand(string commandName)
        {
            if (string.IsNullOrWhiteSpace(commandName))
            {
                return;
            }

            _environment.CommandExecutor.Execute(ToolboxHostCommandMapper.Resolve(_environment.Platform, commandName));
        }
    }
}
