/*
 * Data models for the smart colour plan: drawing points, parcels with holes, CAD layer lines and
 * texts, library materials, the request and result of one render export, the saved panel settings,
 * and the results of the drawing check, flattening and range pick. Several classes have a static
 * Normalize that removes nulls before the data is used. PlotRing, PlotPolygon and
 * SmartColorPlanCadLayerGeometry build new objects. MaterialConfig, SmartColorPlanRenderRequest
 * and SmartColorPlanConfig change the passed instance in place and return it.
 * SmartColorPlanConfig.Normalize uses PlotPolygon.Normalize and MaterialConfig.Normalize, and
 * SmartColorPlanRenderRequest.Normalize uses MaterialConfig.Normalize, so a config or request is
 * cleaned all the way down to its materials.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Bribevo.Core.SmartRender
{
    /// <summary>
    /// A drawing point in drawing units.
    /// </summary>
    public sealed class GeometryPoint
    {
        /// <summary>
        /// Leaves both coordinates at 0, the same as the point a SmartColorPlanTextLabel starts
        /// with.
        /// </summary>
        public GeometryPoint()
        {
        }

        public GeometryPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    /// <summary>
    /// A closed ring of points, such as a hole in a parcel.
    /// </summary>
    public sealed class PlotRing
    {
        public List<GeometryPoint> Points { get; set; } = new List<GeometryPoint>();

        public static PlotRing Normalize(PlotRing ring)
        {
            // A null ring gives an empty ring. The result has a new list, but it holds the same
            // point objects, so changing a point through the copy changes it in the source too.
            // Example: points [A, null, B] become [A, B].
            return new PlotRing { Points = (ring?.Points ?? new List<GeometryPoint>()).Where(point => point != null).ToList() };
        }
    }

    /// <summary>
    /// A parcel: its category (道路, 绿化, 建筑…; blank is ignored), source layer, outer ring and holes.
    /// </summary>
    public sealed class PlotPolygon
    {
        public string PlotType { get; set; } = string.Empty;

        public string LayerName { get; set; } = string.Empty;

        public List<GeometryPoint> OuterRing { get; set; } = new List<GeometryPoint>();

        public List<PlotRing> Holes { get; set; } = new List<PlotRing>();

        /// <summary>
        /// Returns a copy with no null text, list or point.
        /// </summary>
        public static PlotPolygon Normalize(PlotPolygon polygon)
        {
            // A null polygon gives one with blank type and layer and empty rings. Null holes are
            // dropped before PlotRing.Normalize runs, so each remaining hole is a fresh ring. A
            // hole whose points were all null is kept as an empty ring.
            return new PlotPolygon
            {
                PlotType = polygon?.PlotType ?? string.Empty,
                LayerName = polygon?.LayerName ?? string.Empty,
                OuterRing = (polygon?.OuterRing ?? new List<GeometryPoint>()).Where(point => point != null).ToList(),
                Holes = (polygon?.Holes ?? new List<PlotRing>()).Where(ring => ring != null).Select(PlotRing.Normalize).ToList()
            };
        }
    }

    /// <summary>
    /// A material of the resource library: a texture for a category (草皮, 路面, 乔木…), and how it is
    /// shown and laid.
    /// </summary>
    public sealed class MaterialConfig
    {
        public string Id { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public bool IsBuiltin { get; set; }

        /// <summary>
        /// Null counts as enabled.
        /// </summary>
        public bool? IsEnabled { get; set; }

        public string SourceKindText { get; set; } = string.Empty;

        public string TextureRelativePath { get; set; } = string.Empty;

        public string PreviewColorHex { get; set; } = string.Empty;

        public double TransparencyPercent { get; set; }

        public double TextureScale { get; set; } = 1d;

        public bool AllowRandomRotation { get; set; }

        public static MaterialConfig Normalize(MaterialConfig material)
        {
            // Unlike the geometry Normalize methods, this fixes the caller's own instance, and
            // anyone holding a reference to it sees the change. Only a null argument produces a
            // new object. IsEnabled and TransparencyPercent are not touched, so a null IsEnabled
            // stays null.
            var normalized = material ?? new MaterialConfig();
            normalized.Id = normalized.Id ?? string.Empty;
            normalized.Category = normalized.Category ?? string.Empty;
            normalized.DisplayName = normalized.DisplayName ?? string.Empty;
            normalized.SourceKindText = normalized.SourceKindText ?? string.Empty;
            normalized.TextureRelativePath = normalized.TextureRelativePath ?? string.Empty;
            normalized.PreviewColorHex = normalized.PreviewColorHex ?? string.Empty;
            // Any scale that is not greater than 0 becomes 1. That includes NaN, because NaN > 0
            // is false. Examples: 0 → 1, -2 → 1, 0.5 stays 0.5.
            normalized.TextureScale = normalized.TextureScale > 0 ? normalized.TextureScale : 1d;
            return normalized;
        }
    }

    /// <summary>
    /// A line or outline of a CAD layer exported as it is drawn.
    /// </summary>
    public sealed class SmartColorPlanCadLayerGeometry
    {
        public string LayerName { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public List<GeometryPoint> Points { get; set; } = new List<GeometryPoint>();

        public bool Closed { get; set; }

        public static SmartColorPlanCadLayerGeometry Normalize(SmartColorPlanCadLayerGeometry geometry)
        {
            // Copies the values into a new object with a new point list that shares the point
            // objects. A null geometry gives an open, empty one with blank names.
            return new SmartColorPlanCadLayerGeometry
            {
                LayerName = geometry?.LayerName ?? string.Empty,
                Category = geometry?.Category ?? string.Empty,
                Points = (geometry?.Points ?? new List<GeometryPoint>()).Where(point => point != null).ToList(),
                Closed = geometry?.Closed ?? false
            };
        }
    }

    public sealed class SmartColorPlanTextLabel
    {
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Starts at (0, 0) rather than null, so a label built without a position still has a point
        /// to read.
        /// </summary>
        public GeometryPoint Position { get; set; } = new GeometryPoint();

        public double Height { get; set; }
    }

    /// <summary>
    /// Everything one export draws: the canvas, the parcels, layer lines and texts, the materials,
    /// and the outline, shadow and vegetation settings.
    /// </summary>
    public sealed class SmartColorPlanRenderRequest
    {
        public string DrawingName { get; set; } = string.Empty;

        public string OutputDirectory { get; set; } = string.Empty;

        public int CanvasWidthPixels { get; set; }

        public int CanvasHeightPixels { get; set; }

        /// <summary>
        /// Null or fewer than three points: the extents of the parcels, or with no parcels those
        /// of the CAD layer geometries.
        /// </summary>
        public List<GeometryPoint> ExportBoundary { get; set; }

        public List<PlotPolygon> PlotPolygons { get; set; } = new List<PlotPolygon>();

        public List<SmartColorPlanCadLayerGeometry> LayerGeometries { get; set; } = new List<SmartColorPlanCadLayerGeometry>();

        public List<SmartColorPlanTextLabel> TextLabels { get; set; } = new List<SmartColorPlanTextLabel>();

        public List<MaterialConfig> Materials { get; set; } = new List<MaterialConfig>();

        public bool TransparentBackground { get; set; }

        public bool GenerateParcelOutline { get; set; }

        /// <summary>
        /// Normalize does not clamp this width, so a 0 or negative value reaches the renderer as
        /// given.
        /// </summary>
        public float OutlineWidthPixels { get; set; } = 1f;

        public Color OutlineColor { get; set; } = Color.Black;

        public bool ExportCadTextLayer { get; set; }

        public bool TextureFillEnabled { get; set; }

        public bool RandomVegetationEnabled { get; set; }

        public bool VegetationShadowEnabled { get; set; }

        public string ShadowLightDirection { get; set; } = string.Empty;

        public double ShadowStretchFactor { get; set; }

        /// <summary>
        /// Percent.
        /// </summary>
        public double ShadowOpacity { get; set; }

        /// <summary>
        /// Has no initializer, so it starts as Color.Empty (ARGB 0), unlike OutlineColor, which
        /// starts black. Normalize leaves it as is.
        /// </summary>
        public Color ShadowColor { get; set; }

        public double TreeLargeRatioPercent { get; set; }

        public double TreeSmallRatioPercent { get; set; }

        public double ShrubRatioPercent { get; set; }

        public double MinimumPlantSpacingMeters { get; set; }

        public double GreenBoundaryBufferMeters { get; set; }

        public double TreeSizeMinMeters { get; set; }

        public double TreeSizeMaxMeters { get; set; }

        /// <summary>
        /// Null lists become empty, the canvas is kept between 16 and 20000 pixels a side, and a
        /// blank output folder becomes the runtime-data folder's smart-color-plan-output.
        /// </summary>
        public static SmartColorPlanRenderRequest Normalize(SmartColorPlanRenderRequest request)
        {
            // A null request gives a new one with defaults. Otherwise the caller's request is
            // edited in place and the same instance is returned.
            var normalized = request ?? new SmartColorPlanRenderRequest();
            // Whitespace-only names count as blank, so "  " becomes 未命名图纸 as well.
            normalized.DrawingName = string.IsNullOrWhiteSpace(normalized.DrawingName) ? "未命名图纸" : normalized.DrawingName;
            normalized.OutputDirectory = string.IsNullOrWhiteSpace(normalized.OutputDirectory)
                ? Path.Combine(SmartColorPlanConfigurationCatalog.GetRuntimeDataDirectory(), "smart-color-plan-output")
                : normalized.OutputDirectory;
            // Min runs before Max, so each side ends within 16..20000. Examples: 0 → 16, 25000 →
            // 20000, 1920 stays 1920. The same happens for the height on the next line.
            normalized.CanvasWidthPixels = Math.Max(16, Math.Min(20000, normalized.CanvasWidthPixels));
            normalized.CanvasHeightPixels = Math.Max(16, Math.Min(20000, normalized.CanvasHeightPixels));
            // These three lists are only replaced when they are null. Their entries are not
            // normalized here, so a null polygon, geometry or label inside them is passed through
            // unchanged.
            normalized.PlotPolygons = normalized.PlotPolygons ?? new List<PlotPolygon>();
            normalized.LayerGeometries = normalized.LayerGeometries ?? new List<SmartColorPlanCadLayerGeometry>();
            normalized.TextLabels = normalized.TextLabels ?? new List<SmartColorPlanTextLabel>();
            // The result is a new list, but its entries are the original materials, fixed in
            // place. A null entry is not dropped here; it becomes a new default MaterialConfig.
            normalized.Materials = (normalized.Materials ?? new List<MaterialConfig>()).Select(MaterialConfig.Normalize).ToList();
            normalized.ShadowLightDirection = normalized.ShadowLightDirection ?? string.Empty;
            return normalized;
        }
    }

    public sealed class SmartColorPlanRenderResult
    {
        public bool Success { get; set; }

        public string OutputPath { get; set; } = string.Empty;

        public string OutputDirectory { get; set; } = string.Empty;

        public int LayerCount { get; set; }

        public int PolygonCount { get; set; }

        /// <summary>
        /// Get-only and created with the object, so it is never null. Code filling a result adds to
        /// this list rather than assigning it; Messages works the same way.
        /// </summary>
        public List<string> LayerOutputPaths { get; } = new List<string>();

        public List<string> Messages { get; } = new List<string>();
    }

    /// <summary>
    /// Where the export range comes from, and its boundary once picked.
    /// </summary>
    public sealed class SmartColorPlanExportSetting
    {
        public string ExportBoundarySourceMode { get; set; } = string.Empty;

        public string ExportBoundarySourceHandle { get; set; } = string.Empty;

        public List<GeometryPoint> ExportBoundaryPoints { get; set; } = new List<GeometryPoint>();
    }

    public sealed class SmartColorPlanLayerMapping
    {
        public string LayerName { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;
    }

    /// <summary>
    /// The colour plan's saved settings (smart-color-plan.xml): the recognised parcels, the export
    /// range, the panel's recognition, canvas, texture, shadow and vegetation settings, the layer
    /// classification and the material library. A setting left out of the file keeps the panel's
    /// default.
    /// </summary>
    public sealed class SmartColorPlanConfig
    {
        public List<PlotPolygon> PlotPolygons { get; set; } = new List<PlotPolygon>();

        public SmartColorPlanExportSetting ExportSetting { get; set; } = new SmartColorPlanExportSetting();

        public List<SmartColorPlanLayerMapping> LayerMappings { get; set; } = new List<SmartColorPlanLayerMapping>();

        public List<MaterialConfig> Materials { get; set; } = new List<MaterialConfig>();

        public string SelectedMaterialCategory { get; set; }

        public string SelectedMaterialId { get; set; }

        public string ExportRangeMode { get; set; }

        public bool? AutoCleanZeroLengthSegments { get; set; }

        public bool? IgnoreFrozenLayers { get; set; }

        public string RecognitionEngineMode { get; set; }

        public bool? AutoRoundRoadIntersections { get; set; }

        /// <summary>
        /// These numbers are decimal? here, while SmartColorPlanRenderRequest uses double. Outline
        /// width is in metres here (OutlineWidthMeters) but in pixels on the request
        /// (OutlineWidthPixels), so a request built from this config needs both a type conversion
        /// and a unit conversion.
        /// </summary>
        public decimal? RoadWidthMeters { get; set; }

        public decimal? CenterlineIntersectionToleranceMeters { get; set; }

        public decimal? MinimumParcelAreaSquareMeters { get; set; }

        public bool? PreferTextInsideParcel { get; set; }

        public string CanvasPreset { get; set; }

        public decimal? CanvasWidthPixels { get; set; }

        public decimal? CanvasHeightPixels { get; set; }

        public bool? LockCanvasAspectRatio { get; set; }

        public string CanvasBackgroundMode { get; set; }

        public bool? GenerateParcelOutline { get; set; }

        public decimal? OutlineWidthMeters { get; set; }

        /// <summary>
        /// Colours are kept as #RRGGBB.
        /// </summary>
        public string OutlineColor { get; set; }

        public bool? ExportCadTextLayer { get; set; }

        public bool? TextureFillEnabled { get; set; }

        /// <summary>
        /// This setting, GreenAllowSlightRandomTextureRotation and ShadowSoftness have no property
        /// of the same name on SmartColorPlanRenderRequest.
        /// </summary>
        public bool? SingleParcelTextureRandomStartOffsetEnabled { get; set; }

        public bool? GreenAllowSlightRandomTextureRotation { get; set; }

        public bool? RandomVegetationEnabled { get; set; }

        public bool? VegetationShadowEnabled { get; set; }

        public string ShadowLightDirection { get; set; }

        public decimal? ShadowStretchFactor { get; set; }

        public decimal? ShadowOpacity { get; set; }

        public string ShadowColor { get; set; }

        public decimal? ShadowSoftness { get; set; }

        public decimal? TreeLargeRatioPercent { get; set; }

        public decimal? TreeSmallRatioPercent { get; set; }

        public decimal? ShrubRatioPercent { get; set; }

        public decimal? MinimumPlantSpacingMeters { get; set; }

        public decimal? GreenBoundaryBufferMeters { get; set; }

        public decimal? TreeSizeMinMeters { get; set; }

        public decimal? TreeSizeMaxMeters { get; set; }

        public static SmartColorPlanConfig CreateDefault()
        {
            // Every list and ExportSetting start empty, and every nullable setting starts null.
            return new SmartColorPlanConfig();
        }

        /// <summary>
        /// Fills null lists and the export setting in place; the settings themselves stay as they
        /// are, null meaning the panel's default.
        /// </summary>
        public static SmartColorPlanConfig Normalize(SmartColorPlanConfig config)
        {
            // As with the request, a non-null config is edited in place and returned, so the
            // caller's object is changed.
            var normalized = config ?? CreateDefault();
            // Null polygons are not dropped. PlotPolygon.Normalize turns each one into an empty
            // polygon with a blank PlotType. Example: [null, P] gives two polygons, the first with
            // no rings.
            normalized.PlotPolygons = (normalized.PlotPolygons ?? new List<PlotPolygon>()).Select(PlotPolygon.Normalize).ToList();
            normalized.ExportSetting = normalized.ExportSetting ?? new SmartColorPlanExportSetting();
            normalized.ExportSetting.ExportBoundarySourceMode = normalized.ExportSetting.ExportBoundarySourceMode ?? string.Empty;
            normalized.ExportSetting.ExportBoundarySourceHandle = normalized.ExportSetting.ExportBoundarySourceHandle ?? string.Empty;
            normalized.ExportSetting.ExportBoundaryPoints = normalized.ExportSetting.ExportBoundaryPoints ?? new List<GeometryPoint>();
            // Unlike PlotPolygons, null mappings and null materials are removed here. The
            // remaining materials are then normalized in place.
            normalized.LayerMappings = (normalized.LayerMappings ?? new List<SmartColorPlanLayerMapping>()).Where(item => item != null).ToList();
            normalized.Materials = (normalized.Materials ?? new List<MaterialConfig>()).Where(item => item != null).Select(MaterialConfig.Normalize).ToList();
            return normalized;
        }
    }

    /// <summary>
    /// What the drawing check before recognition found.
    /// </summary>
    public sealed class SmartColorPlanPrecheckResult
    {
        public bool IsReadOnly { get; set; }

        public bool HasExternalReference { get; set; }

        public bool HasProxyGraphics { get; set; }

        public bool HasUnsavedChanges { get; set; }

        public List<string> Messages { get; set; } = new List<string>();
    }

    /// <summary>
    /// What flattening the drawing to Z = 0 changed.
    /// </summary>
    public sealed class SmartColorPlanFlattenResult
    {
        public int FlattenedCount { get; set; }

        public int ZeroLengthRemoved { get; set; }

        public int DuplicateRemoved { get; set; }

        public List<string> Messages { get; set; } = new List<string>();
    }

    /// <summary>
    /// The export range picked in the drawing: how, from which entity, and its boundary.
    /// </summary>
    public sealed class SmartColorPlanRangePreviewResult
    {
        public bool Success { get; set; }

        public string SourceMode { get; set; } = string.Empty;

        public string SourceHandle { get; set; } = string.Empty;

        public List<GeometryPoint> BoundaryPoints { get; set; } = new List<GeometryPoint>();

        public List<string> Messages { get; set; } = new List<string>();

        public static SmartColorPlanRangePreviewResult CreateFailure(string message)
        {
            // Success stays false because it is never set. A null message becomes one empty
            // string, so Messages holds exactly one entry.
            return new SmartColorPlanRangePreviewResult { Messages = new List<string> { message ?? string.Empty } };
        }
    }
}
