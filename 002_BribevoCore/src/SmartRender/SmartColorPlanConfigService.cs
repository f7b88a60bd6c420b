/*
 * Locates the runtime data folder, unpacks embedded material images into it, loads and saves the
 * color plan settings as XML, and converts paths to and from a form relative to the program
 * folder. GetRuntimeDataDirectory is the shared anchor: the default settings path, the material
 * folder and relative material paths are all resolved against it, and it creates the folder it
 * returns. The config service writes a default file whenever the settings are missing or cannot be
 * read. The path utility stores paths under the program folder as relative text and resolves them
 * back to full paths.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Bribevo.Core.SmartRender
{
    public static class SmartColorPlanConfigurationCatalog
    {
        private const string RuntimeDataDirectoryEnvName = "PRINORO_RUNTIME_DATA_DIR";

        public static string GetDefaultSettingsPath()
        {
            return System.IO.Path.Combine(GetRuntimeDataDirectory(), "smart-color-plan.xml");
        }

        public static string GetRuntimeDataDirectory()
        {
            // Resolution order is the environment variable, then the print configuration's runtime
            // folder, then a runtime-data folder beside the program. The first non-blank candidate
            // wins and is created if absent, so callers can write into it straight away.
            var runtimeDir = Environment.GetEnvironmentVariable(RuntimeDataDirectoryEnvName) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(runtimeDir))
            {
                Directory.CreateDirectory(runtimeDir);
                return runtimeDir;
            }

            var printDir = Printing.SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            if (!string.IsNullOrWhiteSpace(printDir))
            {
                Directory.CreateDirectory(printDir);
                return printDir;
            }

            var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory;
            var fallback = System.IO.Path.Combine(baseDir, "runtime-data");
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }

    public static class SmartColorPlanBuiltinAssetCatalog
    {
        private const string ResourcePrefix = "Bribevo.Core.Assets.SmartColorPlan.Materials.";

        private static readonly string[] MaterialFileNames =
        {
            "grass_texture_01.png",
            "road_asphalt_01.png",
            "water_texture_01.png",
            "tree_large_01.png",
            "tree_small_01.png",
            "shrub_01.png"
        };

        /// <summary>
        /// Copies each listed embedded resource into a materials subfolder of the runtime data
        /// directory and returns that folder.
        /// </summary>
        public static string EnsureMaterialAssets()
        {
            var targetDir = System.IO.Path.Combine(SmartColorPlanConfigurationCatalog.GetRuntimeDataDirectory(), "smart-color-plan-materials");
            Directory.CreateDirectory(targetDir);

            var assembly = typeof(SmartColorPlanBuiltinAssetCatalog).Assembly;
            foreach (var fileName in MaterialFileNames)
            {
                var targetPath = System.IO.Path.Combine(targetDir, fileName);
                // An existing non-empty file is left as it is, so a replaced material survives
                // later calls. A zero-length file is treated as missing and extracted again.
                if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0)
                {
                    continue;
                }

                using (var stream = assembly.GetManifestResourceStream(ResourcePrefix + fileName))
                {
                    // A name with no matching embedded resource is skipped silently, and that file
                    // stays absent.
                    if (stream == null)
                    {
                        continue;
                    }

                    using (var output = File.Create(targetPath))
                    {
                        stream.CopyTo(output);
                    }
                }
            }

            return targetDir;
        }

        /// <summary>
        /// Blank input gives an empty string, and rooted paths are returned untouched. A relative
        /// path is combined with the runtime data directory itself, not the materials subfolder, so
        /// it needs to include that folder name, e.g. smart-color-plan-materials/shrub_01.png.
        /// </summary>
        public static string ResolveMaterialPath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            if (System.IO.Path.IsPathRooted(relativePath))
            {
                return relativePath;
            }

            EnsureMaterialAssets();
            return System.IO.Path.Combine(SmartColorPlanConfigurationCatalog.GetRuntimeDataDirectory(), relativePath);
        }
    }

    public sealed class SmartColorPlanXmlConfigService
    {
        private readonly string _settingsPath;

        public SmartColorPlanXmlConfigService(string settingsPath)
        {
            _settingsPath = settingsPath;
        }

        public SmartColorPlanConfig LoadOrCreateDefault()
        {
            // Without a settings path, the default is returned and nothing is written.
            if (string.IsNullOrWhiteSpace(_settingsPath))
            {
                return SmartColorPlanConfig.CreateDefault();
            }

            if (!File.Exists(_settingsPath))
            {
                var config = SmartColorPlanConfig.CreateDefault();
                Save(config);
                return config;
            }

            try
            {
                using (var stream = File.OpenRead(_settingsPath))
                {
                    var serializer = new XmlSerializer(typeof(SmartColorPlanConfig));
                    // The "as" cast yields null when the XML holds another type, and that null is
                    // passed to Normalize.
                    return SmartColorPlanConfig.Normalize(serializer.Deserialize(stream) as SmartColorPlanConfig);
                }
            }
            catch
            {
                // Any failure reading or parsing the file, such as a corrupt file, replaces it on
                // disk with the default settings, so the previous contents are lost. An exception
                // thrown by Save here propagates to the caller.
                var config = SmartColorPlanConfig.CreateDefault();
                Save(config);
                return config;
            }
        }

        public void Save(SmartColorPlanConfig config)
        {
            // A blank path or a null config is ignored without error.
            if (string.IsNullOrWhiteSpace(_settingsPath) || config == null)
            {
                return;
            }

            var directory = System.IO.Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // File.Create truncates an existing file. The config is normalized before serializing,
            // so the file holds the normalized form.
            using (var stream = File.Create(_settingsPath))
            {
                var serializer = new XmlSerializer(typeof(SmartColorPlanConfig));
                serializer.Serialize(stream, SmartColorPlanConfig.Normalize(config));
            }
        }
    }

    public static class SmartColorPlanPathUtility
    {
        public static string GetProgramDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory;
        }

        /// <summary>
        /// Returns a path relative to the program folder when the target lies inside it, and the
        /// full path otherwise. Relative input is returned as given, with separators normalized.
        /// </summary>
        public static string ToProgramRelativePath(string absolutePath)
        {
            if (string.IsNullOrWhiteSpace(absolutePath))
            {
                return string.Empty;
            }

            var normalizedAbsolutePath = System.IO.Path.GetFullPath(absolutePath);
            // The trailing separator is required: without it, Uri treats the last folder as a
            // file, and MakeRelativeUri would produce a path relative to that folder's parent.
            var baseDirectory = EnsureDirectorySeparator(System.IO.Path.GetFullPath(EnsureDirectorySeparator(GetProgramDirectory())));

            if (!System.IO.Path.IsPathRooted(absolutePath))
            {
                return NormalizeSeparators(absolutePath);
            }

            try
            {
                var baseUri = new Uri(baseDirectory);
                var pathUri = new Uri(normalizedAbsolutePath);
                var relativeUri = baseUri.MakeRelativeUri(pathUri);
                // MakeRelativeUri percent-escapes characters such as spaces, so the result is
                // unescaped and its forward slashes are turned back into platform separators.
                var relativePath = Uri.UnescapeDataString(relativeUri.ToString().Replace('/', System.IO.Path.DirectorySeparatorChar));
                // A result starting with ".." lies outside the program folder, and an absolute
                // result means another drive or root; both fall through to the full path. Example:
                // with program folder C:\App\, C:\App\data\a.png gives data\a.png, while
                // C:\Other\a.png gives ..\Other\a.png and is returned in full.
                if (!relativeUri.IsAbsoluteUri && !relativePath.StartsWith("..", StringComparison.Ordinal))
                {
                    return NormalizeSeparators(relativePath);
                }
            }
            catch
            {
            }

            // Any Uri failure also ends here, returning the full path.
            return NormalizeSeparators(normalizedAbsolutePath);
        }

        /// <summary>
        /// Inverse of ToProgramRelativePath: relative text is combined with the program folder, and
        /// both branches return a full path.
        /// </summary>
        public static string ResolveProgramRelativePath(string storedPath)
        {
            if (string.IsNullOrWhiteSpace(storedPath))
            {
                return string.Empty;
            }

            if (System.IO.Path.IsPathRooted(storedPath))
            {
                return System.IO.Path.GetFullPath(storedPath);
            }

            return System.IO.Path.GetFullPath(System.IO.Path.Combine(GetProgramDirectory(), storedPath));
        }

        private static string EnsureDirectorySeparator(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            return path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                || path.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? path
                : path + System.IO.Path.DirectorySeparatorChar;
        }

        private static string NormalizeSeparators(string path)
        {
            return string.IsNullOrWhiteSpace(path)
                ? string.Empty
                : path.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
        }
    }
}
