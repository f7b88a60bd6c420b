using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Licensing;
using Bribevo.Core.Printing;
using Bribevo.Core.Toolbox;

namespace Bribevo.Core.PersonalCenter
{
    /// <summary>
    /// Serves the toolbox: the layout for the host's platform, and each button's command run
    /// through the host's command executor under the name that host registers. It also serves
    /// the personal-center dialogs: the legacy entry text, the operation manual and the licence.
    /// </summary>
    public sealed class PersonalCenterRuntimeService
    {
        private static readonly string[] ManualFileNames = { "操作手册.txt", "manual.txt" };

        private readonly ICadHostEnvironment _environment;
        private readonly LicenseValidationService _licenseValidationService;

        public PersonalCenterRuntimeService(ICadHostEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            _licenseValidationService = new LicenseValidationService(new RegistryLicenseStore());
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

        /// <summary>
        /// The host platform and version, then every product module with the command name the
        /// current host registers for it.
        /// </summary>
        public string BuildLegacyEntryText()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("奕辰建筑 - 旧版本入口");
            builder.AppendLine("宿主平台: " + _environment.Platform);
            builder.AppendLine("宿主版本: " + _environment.HostVersion);
            builder.AppendLine();
            builder.AppendLine("模块列表（在命令行输入命令名启动）:");
            foreach (PluginModuleDefinition module in CompatibilityModuleCatalog.GetModules())
            {
                builder.AppendLine("- " + module.DisplayName + "  命令: " + ToolboxHostCommandMapper.Resolve(_environment.Platform, module.CommandName));
                if (!string.IsNullOrWhiteSpace(module.Description))
                {
                    builder.AppendLine("  " + module.Description);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// The first existing file among the candidates from GetManualCandidatePaths, or an empty
        /// string when none exists.
        /// </summary>
        public string GetManualPath()
        {
            return GetManualCandidatePaths().FirstOrDefault(File.Exists) ?? string.Empty;
        }

        /// <summary>
        /// A missing manual yields a notice listing the paths searched.
        /// </summary>
        public string LoadManualText()
        {
            string path = GetManualPath();
            if (!string.IsNullOrWhiteSpace(path))
            {
                return File.ReadAllText(path, Encoding.UTF8);
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("未找到操作手册。");
            builder.AppendLine("已查找以下位置:");
            foreach (string candidate in GetManualCandidatePaths())
            {
                builder.AppendLine("- " + candidate);
            }

            return builder.ToString();
        }

        public string GetMachineCode()
        {
            return _licenseValidationService.GetMachineCode();
        }

        public string GetLicenseStatusSummary()
        {
            return _licenseValidationService.GetStatusSummary();
        }

        /// <summary>
        /// Verified against the configured RSA public key, this machine's code and the expiry; the
        /// stored licence changes only when every check passes.
        /// </summary>
        public bool ActivateLicense(string licenseCode, out string message)
        {
            string publicKeyXml = LicenseRuntimeConfig.TryLoadPublicKeyXml();
            return _licenseValidationService.ActivateLicense(licenseCode, publicKeyXml, out message);
        }

        /// <summary>
        /// The runtime-data folder first, then the folder of the Core assembly; in each, the file
        /// names in ManualFileNames order.
        /// </summary>
        private static IEnumerable<string> GetManualCandidatePaths()
        {
            return new[]
                {
                    SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
                    Path.GetDirectoryName(typeof(PersonalCenterRuntimeService).Assembly.Location)
                }
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(directory => ManualFileNames.Select(fileName => Path.Combine(directory, fileName)));
        }
    }
}
