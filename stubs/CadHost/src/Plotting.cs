// Stand-in for the CAD host's plotting: plot settings and their validator, the model layout, and a
// plot engine that writes each page as a PDF page of the medium's size with the window's line
// work drawn plainly (PDFsharp).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

#if AUTOCAD
namespace Autodesk.AutoCAD.DatabaseServices
#elif GSTARCAD
namespace GrxCAD.DatabaseServices
#elif ZWCAD
namespace ZwSoft.ZwCAD.DatabaseServices
#endif
{
    public enum PlotType
    {
        Display = 0,
        Extents = 1,
        Limits = 2,
        View = 3,
        Window = 4,
        Layout = 5
    }

    public enum PlotRotation
    {
        Degrees000 = 0,
        Degrees090 = 1,
        Degrees180 = 2,
        Degrees270 = 3
    }

    public enum PlotPaperUnit
    {
        Inches = 0,
        Millimeters = 1,
        Pixels = 2
    }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Extents2d(double minX, double minY, double maxX, double maxY)
            : this(new Point2d(minX, minY), new Point2d(maxX, maxY))
        {
        }

        public Point2d MinPoint { get; }

        public Point2d MaxPoint { get; }
    }

    /// <summary>
    /// Paper units per drawing units.
    /// </summary>
    public sealed class CustomScale
    {
        public CustomScale(double numerator, double denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public double Numerator { get; }

        public double Denominator { get; }

        public double ScaleFactor => Denominator == 0 ? 1d : Numerator / Denominator;
    }

    public class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType)
        {
            ModelType = modelType;
        }

        public bool ModelType { get; }

        public string PlotConfigurationName { get; internal set; } = "None";

        public string CanonicalMediaName { get; internal set; } = string.Empty;

        public string CurrentStyleSheet { get; internal set; } = string.Empty;

        public Extents2d PlotWindowArea { get; internal set; }

        public PlotType PlotType { get; internal set; } = PlotType.Extents;

        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;

        public PlotRotation PlotRotation { get; internal set; }

        public bool UseStandardScale { get; internal set; } = true;

        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);

        public bool PlotCentered { get; internal set; }

        public bool ShowPlotStyles { get; set; }

        public bool PrintLineweights { get; set; }

        public bool PlotPlotStyles { get; set; } = true;

        /// <summary>
        /// Width and height of the medium in millimetres, as its name gives them.
        /// </summary>
        public Point2d PlotPaperSize => PlotSettingsValidator.TryParseMediaSize(CanonicalMediaName, out var width, out var height)
            ? new Point2d(width, height)
            : new Point2d(0, 0);

        public void CopyFrom(DBObject source)
        {
            if (source is PlotSettings other)
            {
                PlotConfigurationName = other.PlotConfigurationName;
                CanonicalMediaName = other.CanonicalMediaName;
                CurrentStyleSheet = other.CurrentStyleSheet;
                PlotWindowArea = other.PlotWindowArea;
                PlotType = other.PlotType;
                PlotRotation = other.PlotRotation;
                UseStandardScale = other.UseStandardScale;
                CustomPrintScale = other.CustomPrintScale;
                PlotCentered = other.PlotCentered;
            }
        }
    }

    /// <summary>
    /// A layout; the stand-in has only the model layout, one per drawing.
    /// </summary>
    public sealed class Layout : PlotSettings
    {
        public Layout()
            : base(true)
        {
        }

        public string LayoutName { get; set; } = "Model";

        public ObjectId BlockTableRecordId => Database.CurrentSpaceId;

        internal override void WriteFields(DrawingFields fields)
        {
            fields.Set("name", LayoutName);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            LayoutName = fields.Get("name", "Model");
        }
    }

    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        public string CurrentLayout { get; set; } = "Model";

        /// <summary>
        /// The active drawing's model layout, added to the drawing the first time it is asked for.
        /// </summary>
        public ObjectId GetLayoutId(string name)
        {
            var database = HostApplicationServices.WorkingDatabase;
            var layout = database.Objects.OfType<Layout>().FirstOrDefault(item => !item.IsErased && string.Equals(item.LayoutName, name, StringComparison.OrdinalIgnoreCase));
            return layout != null ? layout.ObjectId : database.AddObject(new Layout { LayoutName = name }, ObjectId.Null);
        }
    }

    /// <summary>
    /// Devices are the host's own PDF device and the *.pc3 files in the user's plotter folder
    /// (README); every device is a PDF writer that takes the ISO media or any "W x H" medium.
    /// </summary>
    public sealed class PlotSettingsValidator
    {
        private static readonly string[] IsoMedia =
        {
            "ISO_full_bleed_A0_(841.00_x_1189.00_MM)", "ISO_full_bleed_A0_(1189.00_x_841.00_MM)",
            "ISO_full_bleed_A1_(594.00_x_841.00_MM)", "ISO_full_bleed_A1_(841.00_x_594.00_MM)",
            "ISO_full_bleed_A2_(420.00_x_594.00_MM)", "ISO_full_bleed_A2_(594.00_x_420.00_MM)",
            "ISO_full_bleed_A3_(297.00_x_420.00_MM)", "ISO_full_bleed_A3_(420.00_x_297.00_MM)",
            "ISO_full_bleed_A4_(210.00_x_297.00_MM)", "ISO_full_bleed_A4_(297.00_x_210.00_MM)"
        };

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        /// <summary>
        /// The user's plotter folder of this host: ApplicationData/Bribevo/HOST/Plotters.
        /// </summary>
        public static string PlottersDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bribevo", CadHost.CadHostSession.HostName, "Plotters");

        public void RefreshLists(PlotSettings plotSettings)
        {
        }

        public StringCollection GetPlotDeviceList()
        {
            var devices = new StringCollection { "None", "DWG To PDF.pc3" };
            if (Directory.Exists(PlottersDirectory))
            {
                devices.AddRange(Directory.GetFiles(PlottersDirectory, "*.pc3").Select(Path.GetFileName).ToArray());
            }

            return devices;
        }

        public StringCollection GetPlotStyleSheetList()
        {
            var styles = new StringCollection();
            var directory = Path.Combine(PlottersDirectory, "Plot Styles");
            if (Directory.Exists(directory))
            {
                styles.AddRange(Directory.GetFiles(directory).Where(path => path.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".stb", StringComparison.OrdinalIgnoreCase)).Select(Path.GetFileName).ToArray());
            }

            return styles;
        }

        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSettings)
        {
            var media = new StringCollection();
            if (!string.Equals(plotSettings.PlotConfigurationName, "None", StringComparison.OrdinalIgnoreCase))
            {
                media.AddRange(IsoMedia);
            }

            return media;
        }

        public string GetLocaleMediaName(PlotSettings plotSettings, string canonicalMediaName)
        {
            return (canonicalMediaName ?? string.Empty).Replace("_x_", " x ").Replace('_', ' ');
        }

        public void SetPlotConfigurationName(PlotSettings plotSettings, string plotDeviceName, string mediaName)
        {
            if (!GetPlotDeviceList().Cast<string>().Contains(plotDeviceName, StringComparer.OrdinalIgnoreCase))
            {
                throw new HostException(ErrorStatus.InvalidInput, "Unknown plot device: " + plotDeviceName);
            }

            plotSettings.PlotConfigurationName = plotDeviceName;
            if (!string.IsNullOrWhiteSpace(mediaName))
            {
                SetCanonicalMediaName(plotSettings, mediaName);
            }
        }

        public void SetCanonicalMediaName(PlotSettings plotSettings, string mediaName)
        {
            if (!TryParseMediaSize(mediaName, out _, out _))
            {
                throw new HostException(ErrorStatus.InvalidInput, "Unknown media: " + mediaName);
            }

            plotSettings.CanonicalMediaName = mediaName;
        }

        public void SetCurrentStyleSheet(PlotSettings plotSettings, string styleSheetName)
        {
            plotSettings.CurrentStyleSheet = styleSheetName ?? string.Empty;
        }

        public void SetPlotWindowArea(PlotSettings plotSettings, Extents2d window)
        {
            plotSettings.PlotWindowArea = window;
        }

        public void SetPlotType(PlotSettings plotSettings, PlotType plotType)
        {
            plotSettings.PlotType = plotType;
        }

        public void SetPlotPaperUnits(PlotSettings plotSettings, PlotPaperUnit units)
        {
            plotSettings.PlotPaperUnits = units;
        }

        public void SetPlotRotation(PlotSettings plotSettings, PlotRotation rotation)
        {
            plotSettings.PlotRotation = rotation;
        }

        public void SetUseStandardScale(PlotSettings plotSettings, bool useStandard)
        {
            plotSettings.UseStandardScale = useStandard;
        }

        public void SetCustomPrintScale(PlotSettings plotSettings, CustomScale scale)
        {
            plotSettings.CustomPrintScale = scale;
        }

        public void SetPlotCentered(PlotSettings plotSettings, bool isCentered)
        {
            plotSettings.PlotCentered = isCentered;
        }

        /// <summary>
        /// The first "W x H", "WxH" or "W_x_H" pair in millimetres.
        /// </summary>
        internal static bool TryParseMediaSize(string mediaName, out double width, out double height)
        {
            width = height = 0;
            var match = Regex.Match(mediaName ?? string.Empty, @"(\d+(?:\.\d+)?)\s*(?:_x_|x|X)\s*(\d+(?:\.\d+)?)");
            return match.Success
                && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                && double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out height)
                && width > 0 && height > 0;
        }
    }
}

#if AUTOCAD
namespace Autodesk.AutoCAD.PlottingServices
#elif GSTARCAD
namespace GrxCAD.PlottingServices
#elif ZWCAD
namespace ZwSoft.ZwCAD.PlottingServices
#endif
{
    public enum ProcessPlotState
    {
        NotPlotting = 0,
        ForegroundPlotting = 1,
        BackgroundPlotting = 2
    }

    public enum MatchingPolicy
    {
        MatchDisabled = 1,
        MatchEnabled = 2,
        MatchEnabledCustom = 3,
        MatchEnabledTmpCustom = 4
    }

    public enum RefreshCode
    {
        All = 0
    }

    public static class PlotConfigManager
    {
        public static void RefreshList(RefreshCode code)
        {
        }
    }

    public sealed class PlotInfo : IDisposable
    {
        public ObjectId Layout { get; set; }

        public PlotSettings OverrideSettings { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class PlotInfoValidator : IDisposable
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        public void Validate(PlotInfo info)
        {
            if (info?.OverrideSettings == null || string.IsNullOrEmpty(info.OverrideSettings.CanonicalMediaName))
            {
                throw new HostException(ErrorStatus.InvalidInput, "Plot settings have no medium.");
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class PlotPageInfo
    {
    }

    public sealed class PlotProgressDialog : IDisposable
    {
        public PlotProgressDialog(bool isPreview, int sheetCount, bool showCancelSheetButton)
        {
        }

        public bool IsVisible { get; set; }

        public bool IsPlotCancelled => false;

        public void OnBeginPlot()
        {
        }

        public void OnEndPlot()
        {
        }

        public void Destroy()
        {
        }

        public void Dispose()
        {
        }
    }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState => ProcessPlotState.NotPlotting;

        public static PlotEngine CreatePublishEngine()
        {
            return new PlotEngine();
        }
    }

    /// <summary>
    /// Plots synchronously. A document is one PDF file; each page is the medium's size (turned by
    /// the rotation) with the window's lines, polylines, circles and arcs drawn at the plot scale,
    /// centred when asked.
    /// </summary>
    public sealed class PlotEngine : IDisposable
    {
        private PdfSharp.Pdf.PdfDocument _pdf;
        private string _fileName;
        private PlotInfo _pageInfo;

        public void BeginPlot(PlotProgressDialog dialog, object parameters)
        {
        }

        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            _pdf = new PdfSharp.Pdf.PdfDocument();
            _fileName = plotToFile ? fileName : Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(documentName ?? "plot") + ".pdf");
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            _pageInfo = plotInfo;
        }

        public void BeginGenerateGraphics(object parameters)
        {
        }

        public void EndGenerateGraphics(object parameters)
        {
            CadHost.PlotRenderer.AddPage(_pdf, _pageInfo.OverrideSettings, HostApplicationServices.WorkingDatabase);
        }

        public void EndPage(object parameters)
        {
        }

        public void EndDocument(object parameters)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_fileName));
            Directory.CreateDirectory(directory);
            _pdf.Save(_fileName);
            _pdf.Dispose();
            _pdf = null;
        }

        public void EndPlot(object parameters)
        {
        }

        public void Dispose()
        {
        }
    }
}

#if GSTARCAD
namespace GrxCAD.Internal
{
    /// <summary>
    /// The GstarCAD print files import this namespace; the stand-in has nothing in it that they
    /// call.
    /// </summary>
    public static class Utils
    {
    }
}
#endif
