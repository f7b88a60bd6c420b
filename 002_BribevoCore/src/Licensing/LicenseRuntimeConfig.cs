/*
 * Holds the licensing constants and finds RSA public keys. GetPublicKeyXmls lazily yields
 * distinct, non-blank key texts in a fixed order: the key file beside the executing assembly, the
 * same file in the application base directory when that differs, then two embedded resources.
 * TryLoadPublicKeyXml takes the first of these. DescribeFeatureFlags turns a flag set into display
 * text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Bribevo.Core.Licensing
{
    public static class LicenseRuntimeConfig
    {
        public const string PublicKeyFileName = "license-public-key.xml";
        private const string EmbeddedPublicKeyResourceName = "Bribevo.Core.Licensing.license-public-key.xml";
        private const string EmbeddedLegacyAutoCadPublicKeyResourceName = "Bribevo.Core.Licensing.license-public-key-legacy-autocad.xml";
        public const string RegistryRootPath = @"Software\Classes\CLSID\{24AA1CB9-9BB5-4C37-9D8C-15FD716FC7C3}\License";
        /// <summary>
        /// ApplicationSalt feeds the machine code hash, the AES key derivation and the stored-blob
        /// integrity hash. Changing it changes every machine code and makes every existing stored
        /// blob fail its hash check.
        /// </summary>
        public const string ApplicationSalt = "REPLACE_WITH_APPLICATION_SALT";
        public const int TimeRollbackToleranceMinutes = 5;

        public static string GetPublicKeyFilePath()
        {
            // Falls back to the application base directory when the assembly location has no
            // directory part.
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(assemblyDirectory, PublicKeyFileName);
        }

        /// <summary>
        /// Only the first yielded key is taken, so enumeration stops early and later files or
        /// resources are never read. Returns an empty string when there are none, which
        /// TryParseAndVerifyLicenseCode reports as a missing key.
        /// </summary>
        public static string TryLoadPublicKeyXml()
        {
            foreach (string publicKeyXml in GetPublicKeyXmls())
            {
                return publicKeyXml;
            }

            return string.Empty;
        }

        /// <summary>
        /// Files come before embedded resources, so a key file on disk takes priority. Duplicates
        /// are skipped by exact ordinal text, so the same key with different whitespace is yielded
        /// twice. File read exceptions are not caught and surface to whoever enumerates.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> GetPublicKeyXmls()
        {
            System.Collections.Generic.HashSet<string> returnedKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (string path in GetCandidatePublicKeyPaths())
            {
                if (File.Exists(path))
                {
                    string xml = File.ReadAllText(path);
                    if (!string.IsNullOrWhiteSpace(xml) && returnedKeys.Add(xml))
                    {
                        yield return xml;
                    }
                }
            }

            foreach (string resourceName in GetEmbeddedPublicKeyResourceNames())
            {
                string xml = TryLoadEmbeddedPublicKeyXml(resourceName);
                if (!string.IsNullOrWhiteSpace(xml) && returnedKeys.Add(xml))
                {
                    yield return xml;
                }
            }
        }

        /// <summary>
        /// Returns one label for None and another when every bit of All is set, even if extra bits
        /// are present. Otherwise it joins labels for each fully set named flag. A value holding
        /// only unnamed bits yields an empty string.
        /// </summary>
        public static string DescribeFeatureFlags(LicenseFeatureFlags flags)
        {
            if (flags == LicenseFeatureFlags.None)
            {
                return "未授权";
            }

            if ((flags & LicenseFeatureFlags.All) == LicenseFeatureFlags.All)
            {
                return "全部模块";
            }

            var parts = new System.Collections.Generic.List<string>();
            AddIf(parts, flags, LicenseFeatureFlags.DrawingCore, "基础绘图");
            AddIf(parts, flags, LicenseFeatureFlags.SmartLayer, "智慧图层");
            AddIf(parts, flags, LicenseFeatureFlags.SmartCloud, "智慧云线");
            AddIf(parts, flags, LicenseFeatureFlags.SmartPrint, "智慧打印");
            AddIf(parts, flags, LicenseFeatureFlags.SmartReview, "智慧总图");
            AddIf(parts, flags, LicenseFeatureFlags.SmartWindow, "智慧门窗");
            AddIf(parts, flags, LicenseFeatureFlags.SmartStair, "智慧楼梯");
            AddIf(parts, flags, LicenseFeatureFlags.SmartIndustry, "智慧工业");
            return string.Join("、", parts.ToArray());
        }

        private static System.Collections.Generic.IEnumerable<string> GetCandidatePublicKeyPaths()
        {
            // BaseDirectory usually ends with a separator while GetDirectoryName does not. The two
            // may then compare unequal for the same folder, so the same file is read twice and the
            // HashSet drops the repeat.
            string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string appDirectory = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                yield return Path.Combine(assemblyDirectory, PublicKeyFileName);
            }

            if (!string.IsNullOrWhiteSpace(appDirectory) && !string.Equals(appDirectory, assemblyDirectory, StringComparison.OrdinalIgnoreCase))
            {
                yield return Path.Combine(appDirectory, PublicKeyFileName);
            }
        }

        private static System.Collections.Generic.IEnumerable<string> GetEmbeddedPublicKeyResourceNames()
        {
            // The primary resource comes before the second one, so it wins when both exist.
            yield return EmbeddedPublicKeyResourceName;
            yield return EmbeddedLegacyAutoCadPublicKeyResourceName;
        }

        private static string TryLoadEmbeddedPublicKeyXml(string resourceName)
        {
            using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // A missing resource gives an empty string, which GetPublicKeyXmls skips.
                if (stream == null)
                {
                    return string.Empty;
                }

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static void AddIf(System.Collections.Generic.List<string> parts, LicenseFeatureFlags value, LicenseFeatureFlags feature, string label)
        {
            // Requires every bit of the feature, so a multi-bit flag counts only when it is fully
            // set.
            if ((value & feature) == feature)
            {
                parts.Add(label);
            }
        }
    }

}
