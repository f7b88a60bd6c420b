using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    /// <summary>
    /// The PDF plotter (pc3 + pmp) each host prints with, shipped as embedded resources of this
    /// assembly. Directory rule, shared with <see cref="SmartPrintStyleAssetService"/>: the user's
    /// plotters live in %APPDATA%\Bribevo\&lt;host&gt;\Plotters, pmp files in its "PMP Files"
    /// subfolder, plot styles in its "Plot Styles" subfolder; resources are first extracted to
    /// runtime-data\print-assets\&lt;host&gt;. Overloads without a platform mean AutoCAD.
    /// </summary>
    public static class SmartPrintPlotterAssetService
    {
        internal const string ResourcePrefix = "Bribevo.Core.Printing.Assets";
        internal const string PmpFolderName = "PMP Files";
        internal const string StyleFolderName = "Plot Styles";

        /// <summary>
        /// One profile per host; None and unknown values get AutoCAD's. DynamicTch runs inside
        /// AutoCAD and uses AutoCAD's plotter files in its own folder.
        /// </summary>
        public static PlotterAssetProfile GetProfile(HostCadPlatform platform)
        {
            switch (platform)
            {
                case HostCadPlatform.GstarCad:
                    return Create(platform, "HC_输出PDF", "YC_CAD_输出PDF.pmp", "GstarCAD");
                case HostCadPlatform.ZwCad:
                    return Create(platform, "YC_输出PDF", "输出PDF.pmp", "ZWCAD");
                case HostCadPlatform.DynamicTch:
                    return Create(platform, "YC_输出PDF", "YCT_输出PDF.pmp", "DynamicTch");
                default:
                    return Create(HostCadPlatform.AutoCad, "YC_输出PDF", "DWG To PDF.pmp", "AutoCAD");
            }
        }

        public static IReadOnlyList<string> GetPlottersDirectories(HostCadPlatform platform)
        {
            return new[] { GetUserHostDirectory(platform, "Plotters") };
        }

        /// <summary>The runtime-data folder the host's embedded plotter files are extracted to first.</summary>
        public static string GetAssetSourceDirectory(HostCadPlatform platform)
        {
            return Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "print-assets", GetProfile(platform).AssetDirectoryName);
        }

        /// <summary>Writes the host's pc3 into its plotter folder and its pmp into "PMP Files".</summary>
        public static void EnsureInstalledForCurrentUser(HostCadPlatform platform)
        {
            var profile = GetProfile(platform);
            var pc3 = new[] { new EmbeddedAssetItem(profile.SourcePc3FileName, profile.DeviceName) };
            var pmp = new[] { new EmbeddedAssetItem(profile.SourcePmpFileName, profile.PmpFileName) };
            SmartPrintEmbeddedAssetService.ExtractFiles(ResourcePrefix, GetAssetSourceDirectory(platform), pc3.Concat(pmp).ToArray());
            foreach (var directory in GetPlottersDirectories(platform))
            {
                SmartPrintEmbeddedAssetService.ExtractFiles(ResourcePrefix, directory, pc3);
                SmartPrintEmbeddedAssetService.ExtractFiles(ResourcePrefix, Path.Combine(directory, PmpFolderName), pmp);
            }
        }

        public static IReadOnlyList<string> GetInstalledDeviceNames()
        {
            return GetInstalledDeviceNames(HostCadPlatform.AutoCad);
        }

        /// <summary>File names of the *.pc3 files in the host's plotter folders, sorted.</summary>
        public static IReadOnlyList<string> GetInstalledDeviceNames(HostCadPlatform platform)
        {
            return ListFileNames(GetPlottersDirectories(platform), ".pc3");
        }

        /// <summary>
        /// Full path of the installed pc3 for a device name given with or without ".pc3"
        /// (case-insensitive); empty when absent.
        /// </summary>
        public static string FindInstalledDevicePath(string deviceName, HostCadPlatform platform)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return string.Empty;
            }

            var name = deviceName.Trim();
            var fileName = name.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase) ? name : name + ".pc3";
            return FindFiles(GetPlottersDirectories(platform), fileName).FirstOrDefault() ?? string.Empty;
        }

        /// <summary>Every copy of the pmp file in the plotter folders and their "PMP Files" subfolders.</summary>
        public static IReadOnlyList<string> FindInstalledPmpPaths(string pmpFileName, HostCadPlatform platform)
        {
            if (string.IsNullOrWhiteSpace(pmpFileName))
            {
                return new string[0];
            }

            var directories = GetPlottersDirectories(platform).SelectMany(item => new[] { item, Path.Combine(item, PmpFolderName) });
            return FindFiles(directories, pmpFileName.Trim()).ToList();
        }

        public static string BuildPlotterDiagnosticSummary(HostCadPlatform platform)
        {
            var profile = GetProfile(platform);
            return BuildSummary(profile, profile.DeviceName, profile.PmpFileName);
        }

        public static string BuildAutoCadPlotterBindingSummary(string deviceName, string pmpFileName)
        {
            return BuildSummary(GetProfile(HostCadPlatform.AutoCad), deviceName, pmpFileName);
        }

        /// <summary>%APPDATA%\Bribevo\&lt;host&gt;\&lt;parts&gt; — the one rule for user folders.</summary>
        internal static string GetUserHostDirectory(HostCadPlatform platform, params string[] parts)
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Bribevo",
                GetProfile(platform).AssetDirectoryName);
            return parts.Aggregate(root, (path, part) => Path.Combine(path, part));
        }

        /// <summary>Names of the files with the given extensions found in the folders, deduplicated and sorted.</summary>
        internal static IReadOnlyList<string> ListFileNames(IEnumerable<string> directories, params string[] extensions)
        {
            return directories
                .Where(Directory.Exists)
                .SelectMany(directory => Directory.EnumerateFiles(directory))
                .Select(path => Path.GetFileName(path))
                .Where(name => extensions.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static IEnumerable<string> FindFiles(IEnumerable<string> directories, string fileName)
        {
            return directories
                .Where(Directory.Exists)
                .SelectMany(directory => Directory.EnumerateFiles(directory))
                .Where(path => string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase));
        }

        private static PlotterAssetProfile Create(HostCadPlatform platform, string baseName, string fallbackPmpFileName, string hostName)
        {
            return new PlotterAssetProfile(platform, baseName + ".pc3", baseName + ".pmp", baseName + ".pc3", baseName + ".pmp", fallbackPmpFileName, hostName);
        }

        private static string BuildSummary(PlotterAssetProfile profile, string deviceName, string pmpFileName)
        {
            var devicePath = FindInstalledDevicePath(deviceName, profile.Platform);
            var pmpPaths = FindInstalledPmpPaths(pmpFileName, profile.Platform);
            var builder = new StringBuilder();
            builder.AppendLine("平台: " + profile.AssetDirectoryName);
            builder.AppendLine("绘图仪: " + deviceName + "，PMP: " + pmpFileName + "，备用 PMP: " + profile.FallbackPmpFileName);
            builder.AppendLine("绘图仪目录: " + string.Join("；", GetPlottersDirectories(profile.Platform)));
            builder.AppendLine("设备文件: " + (string.IsNullOrEmpty(devicePath) ? "未找到" : devicePath));
            builder.Append("PMP 文件: " + (pmpPaths.Count == 0 ? "未找到" : string.Join("；", pmpPaths)));
            return builder.ToString();
        }
    }
}
