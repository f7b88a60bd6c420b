using System.Collections.Generic;
using System.IO;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    /// <summary>
    /// The plot style tables each host is given, shipped as embedded resources. The user's style
    /// folder is %APPDATA%\Bribevo\&lt;host&gt;\Plotters\Plot Styles (the directory rule of
    /// <see cref="SmartPrintPlotterAssetService"/>). Overloads without a platform mean AutoCAD.
    /// </summary>
    public static class SmartPrintStyleAssetService
    {
        /// <summary>GstarCAD's user plot style folder, where its styles are installed.</summary>
        public static string GstarPrimaryPrintStylesDirectory => GetHostStyleDirectories(HostCadPlatform.GstarCad)[0];

        public static IReadOnlyList<string> GetHostStyleDirectories(HostCadPlatform platform)
        {
            return new[] { SmartPrintPlotterAssetService.GetUserHostDirectory(platform, "Plotters", SmartPrintPlotterAssetService.StyleFolderName) };
        }

        /// <summary>The runtime-data folder the host's embedded styles are extracted to first.</summary>
        public static string GetEmbeddedStyleDirectory(HostCadPlatform platform)
        {
            return Path.Combine(SmartPrintPlotterAssetService.GetAssetSourceDirectory(platform), SmartPrintPlotterAssetService.StyleFolderName);
        }

        /// <summary>Writes the host's ctb files into its style folders; unchanged files are left alone.</summary>
        public static void EnsureSynchronized(HostCadPlatform platform)
        {
            var items = GetStyleItems(platform);
            SmartPrintEmbeddedAssetService.ExtractFiles(SmartPrintPlotterAssetService.ResourcePrefix, GetEmbeddedStyleDirectory(platform), items);
            foreach (var directory in GetHostStyleDirectories(platform))
            {
                SmartPrintEmbeddedAssetService.ExtractFiles(SmartPrintPlotterAssetService.ResourcePrefix, directory, items);
            }
        }

        public static IReadOnlyList<string> GetAvailableStyleNames()
        {
            return GetAvailableStyleNames(HostCadPlatform.AutoCad);
        }

        /// <summary>File names of the *.ctb and *.stb files in the host's style folders, sorted.</summary>
        public static IReadOnlyList<string> GetAvailableStyleNames(HostCadPlatform platform)
        {
            return SmartPrintPlotterAssetService.ListFileNames(GetHostStyleDirectories(platform), ".ctb", ".stb");
        }

        /// <summary>
        /// The default styles of SmartPrintAssetCatalog per host. Each resource is stored once in
        /// lower case (names differing only in case cannot share a folder on Windows) and installed
        /// under the spelling the host expects.
        /// </summary>
        private static EmbeddedAssetItem[] GetStyleItems(HostCadPlatform platform)
        {
            switch (platform)
            {
                case HostCadPlatform.ZwCad:
                    return new[] { Item("zwcad.ctb"), Item("monochrome.ctb", "Monochrome.ctb") };
                case HostCadPlatform.DynamicTch:
                    return new[] { Item("monochrome.ctb"), Item("grayscale.ctb", "Grayscale.ctb") };
                default:
                    return new[] { Item("monochrome.ctb"), Item("acad.ctb"), Item("grayscale.ctb") };
            }
        }

        private static EmbeddedAssetItem Item(string resourceFileName, string targetFileName = null)
        {
            return new EmbeddedAssetItem(resourceFileName, targetFileName ?? resourceFileName);
        }
    }
}
