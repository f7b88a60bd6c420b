/*
 * Builds the device (.pc3) and plot style (.ctb) name lists offered for printing on a given CAD
 * platform. Each list starts from a hard-coded default set for that platform and adds the names
 * SmartPrintPlotterAssetService or SmartPrintStyleAssetService report as installed. Duplicates
 * that differ only in case are removed, and the result is sorted without regard to case. The
 * parameterless overloads act for AutoCad, and for AutoCad the installed names come from the
 * services' platform-less methods rather than their platform overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Printing
{
    public static class SmartPrintAssetCatalog
    {
        /// <summary>
        /// Fallback device names for AutoCad and for any platform value without its own case in
        /// GetDefaultDevices.
        /// </summary>
        private static readonly string[] DefaultDevices = new[]
        {
            "YC_CAD_输出PDF.pc3",
            "YC_输出PDF.pc3",
            "DWG To PDF.pc3",
            "AutoCAD PDF (General Documentation).pc3",
            "AutoCAD PDF (High Quality Print).pc3",
            "DWF6 ePlot.pc3"
        };

        /// <summary>
        /// Fallback plot style names returned by the default branch of GetDefaultPlotStyles, which
        /// covers AutoCad.
        /// </summary>
        private static readonly string[] DefaultPlotStyles = new[]
        {
            "monochrome.ctb",
            "acad.ctb",
            "grayscale.ctb"
        };

        public static IReadOnlyList<string> GetAvailableDevices()
        {
            return GetAvailableDevices(HostCadPlatform.AutoCad);
        }

        public static IReadOnlyList<string> GetAvailableDevices(HostCadPlatform platform)
        {
            // Defaults go in first, so when an installed name differs only in case, the default's
            // spelling is the one kept and returned: with ZwCad's default Monochrome.ctb present,
            // an installed monochrome.ctb adds nothing.
            var map = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in GetDefaultDevices(platform))
            {
                // Blank defaults are dropped here, which matters for the profile device name that
                // some platforms insert; installed names below are added without this check.
                if (!string.IsNullOrWhiteSpace(item))
                {
                    map.Add(item);
                }
            }

            var installed = platform == HostCadPlatform.AutoCad
                ? SmartPrintPlotterAssetService.GetInstalledDeviceNames()
                : SmartPrintPlotterAssetService.GetInstalledDeviceNames(platform);

            foreach (var item in installed)
            {
                map.Add(item);
            }

            // ToList copies the set into a new list, so each call returns its own list.
            return map.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static IReadOnlyList<string> GetAvailablePlotStyles()
        {
            return GetAvailablePlotStyles(HostCadPlatform.AutoCad);
        }

        public static IReadOnlyList<string> GetAvailablePlotStyles(HostCadPlatform platform)
        {
            var map = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in GetDefaultPlotStyles(platform))
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    map.Add(item);
                }
            }

            var installed = platform == HostCadPlatform.AutoCad
                ? SmartPrintStyleAssetService.GetAvailableStyleNames()
                : SmartPrintStyleAssetService.GetAvailableStyleNames(platform);

            foreach (var item in installed)
            {
                map.Add(item);
            }

            return map.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static IEnumerable<string> GetDefaultDevices(HostCadPlatform platform)
        {
            switch (platform)
            {
                // Gcad's list matches the AutoCad defaults except that the platform profile's
                // device name takes the second place; the profile is looked up on every call.
                case HostCadPlatform.Gcad:
                    return new[]
                    {
                        "YC_CAD_输出PDF.pc3",
                        SmartPrintPlotterAssetService.GetProfile(platform).DeviceName,
                        "DWG To PDF.pc3",
                        "AutoCAD PDF (General Documentation).pc3",
                        "AutoCAD PDF (High Quality Print).pc3",
                        "DWF6 ePlot.pc3"
                    };
                // DynamicTch and ZwCad lead with their profile device name; the callers drop it
                // when it is blank.
                case HostCadPlatform.DynamicTch:
                    return new[]
                    {
                        SmartPrintPlotterAssetService.GetProfile(platform).DeviceName,
                        "输出PDF.pc3",
                        "YCT_输出PDF.pc3",
                        "DWF6 ePlot.pc3"
                    };
                case HostCadPlatform.ZwCad:
                    return new[]
                    {
                        SmartPrintPlotterAssetService.GetProfile(platform).DeviceName,
                        "输出PDF.pc3",
                        "DWG To PDF.pc3",
                        "DWF6 ePlot.pc3"
                    };
                default:
                    return DefaultDevices;
            }
        }

        private static IEnumerable<string> GetDefaultPlotStyles(HostCadPlatform platform)
        {
            switch (platform)
            {
                // Gcad's plot styles equal the AutoCad defaults but are returned as a separate
                // array.
                case HostCadPlatform.Gcad:
                    return new[]
                    {
                        "monochrome.ctb",
                        "acad.ctb",
                        "grayscale.ctb"
                    };
                case HostCadPlatform.DynamicTch:
                    return new[]
                    {
                        "gcad.ctb",
                        "Grayscale.ctb",
                        "monochrome.ctb",
                        "A1.ctb"
                    };
                case HostCadPlatform.ZwCad:
                    return new[]
                    {
                        "zwcad.ctb",
                        "Monochrome.ctb"
                    };
                default:
                    return DefaultPlotStyles;
            }
        }
    }
}
