/*
 * Copies resources embedded in this assembly out to files in a target folder. ExtractFiles walks a
 * list of EmbeddedAssetItem pairs and looks up each resource as the prefix, a dot and the item's
 * resource file name. It writes the resource under the item's target file name unless a file with
 * identical bytes is already there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Bribevo.Core.Printing
{
    internal static class SmartPrintEmbeddedAssetService
    {
        private static readonly Assembly AssetAssembly = typeof(SmartPrintEmbeddedAssetService).Assembly;

        public static void ExtractFiles(string resourcePrefix, string targetDirectory, IReadOnlyList<EmbeddedAssetItem> items)
        {
            // A blank prefix or folder, or a null or empty list, returns before the folder is
            // created.
            if (string.IsNullOrWhiteSpace(resourcePrefix) || string.IsNullOrWhiteSpace(targetDirectory) || items == null || items.Count == 0)
            {
                return;
            }

            Directory.CreateDirectory(targetDirectory);
            // Items are handled in order, and a missing resource throws, so files written before
            // the failing item stay on disk and later items are not extracted.
            foreach (var item in items)
            {
                ExtractSingleFile(resourcePrefix, targetDirectory, item);
            }
        }

        /// <summary>
        /// Null items and items with a blank resource or target name are skipped without error.
        /// </summary>
        private static void ExtractSingleFile(string resourcePrefix, string targetDirectory, EmbeddedAssetItem item)
        {
            var resourceFileName = item == null ? string.Empty : item.ResourceFileName;
            var targetFileName = item == null ? string.Empty : item.TargetFileName;
            if (string.IsNullOrWhiteSpace(resourceFileName) || string.IsNullOrWhiteSpace(targetFileName))
            {
                return;
            }

            var resourceName = resourcePrefix + "." + resourceFileName;
            using (var stream = AssetAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("未找到内嵌打印资源: " + resourceName);
                }

                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    var bytes = memory.ToArray();
                    var targetPath = Path.Combine(targetDirectory, targetFileName);
                    // Comparing bytes first leaves an unchanged file untouched, including its
                    // last-write time; any difference overwrites the whole file.
                    if (File.Exists(targetPath))
                    {
                        var current = File.ReadAllBytes(targetPath);
                        if (current.SequenceEqual(bytes))
                        {
                            return;
                        }
                    }

                    File.WriteAllBytes(targetPath, bytes);
                }
            }
        }
    }

    /// <summary>
    /// Pairs an embedded resource name with an output file name; null arguments become empty
    /// strings, which ExtractSingleFile then skips.
    /// </summary>
    internal sealed class EmbeddedAssetItem
    {
        public EmbeddedAssetItem(string resourceFileName, string targetFileName)
        {
            ResourceFileName = resourceFileName ?? string.Empty;
            TargetFileName = targetFileName ?? string.Empty;
        }

        public string ResourceFileName { get; }
        public string TargetFileName { get; }
    }
}
