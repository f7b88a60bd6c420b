/*
 * Resolves where smart-print files live: the settings file sits under a folder on the user's
 * desktop, and a runtime data directory holds the title block extraction file. The runtime
 * directory comes from an environment variable override if one is set. Otherwise it is the nearest
 * runtime-data folder found by walking up from the assembly's folder and then from the application
 * base folder, and failing that, a runtime-data folder created under the base folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace Bribevo.Core.Printing
{
    public static class SmartPrintConfigurationCatalog
    {
        private const string RuntimeDataDirectoryEnvName = "PRINORO_RUNTIME_DATA_DIR";

        /// <summary>
        /// Only builds the path; unlike GetRuntimeDataDirectory it creates neither the folder nor
        /// the file.
        /// </summary>
        public static string GetDefaultSettingsPath()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var folder = Path.Combine(desktop, "BRIBEVO_PrintConfig");
            return Path.Combine(folder, "smart-print-settings.json");
        }

        public static string GetTitleBlockExtractionPath()
        {
            return Path.Combine(GetRuntimeDataDirectory(), "titleblock-extractions.json");
        }

        /// <summary>
        /// Every branch creates the directory it returns before returning it, so callers can write
        /// into it right away.
        /// </summary>
        public static string GetRuntimeDataDirectory()
        {
            var overrideDir = Environment.GetEnvironmentVariable(RuntimeDataDirectoryEnvName) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(overrideDir)) {
                Directory.CreateDirectory(overrideDir);
                return overrideDir;
            }

            var candidateRoots = new[] {
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                AppDomain.CurrentDomain.BaseDirectory ?? string.Empty
            };

            foreach (var root in candidateRoots) {
                var detected = DiscoverRuntimeDataDirectory(root);
                if (!string.IsNullOrWhiteSpace(detected)) {
                    Directory.CreateDirectory(detected);
                    return detected;
                }
            }

            var defaultDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory, "runtime-data");
            Directory.CreateDirectory(defaultDir);
            return defaultDir;
        }

        /// <summary>
        /// Checks startDirectory and each parent up to the root for a runtime-data child, for
        /// example from X\bin\plugins it tries X\bin\plugins\runtime-data, then X\bin\runtime-data,
        /// then X\runtime-data; returns empty when none exists or startDirectory is blank or
        /// missing.
        /// </summary>
        private static string DiscoverRuntimeDataDirectory(string startDirectory)
        {
            if (string.IsNullOrWhiteSpace(startDirectory) || !Directory.Exists(startDirectory)) {
                return string.Empty;
            }

            var current = new DirectoryInfo(startDirectory);

            while (current != null) {
                var candidate = Path.Combine(current.FullName, "runtime-data");
                if (Directory.Exists(candidate) || File.Exists(Path.Combine(candidate, "titleblock-extractions.json"))) {
                    return candidate;
                }

                current = current.Parent;
            }

            return string.Empty;
        }
    }
}
