/*
 * Converts between Core's SmartColorPlanConfig and the host's ColorPlanModelState and
 * MaterialResourceManagerState. Each direction normalizes its inputs first. Loading starts from
 * State.CreateDefault and lets each non-null config value replace the default; saving writes every
 * listed state value over the config. Colours travel as HTML strings, and mappings and materials
 * are copied item by item with renamed fields. An empty mapping or material list in the file means
 * defaults on load, so saving an empty list and loading it again gives the built-in values rather
 * than an empty list.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Bribevo.Core.SmartRender;
using State = Bribevo.Host.AutoCAD.AutoCadSmartColorPlanModelService.ColorPlanModelState;
using MaterialState = Bribevo.Host.AutoCAD.AutoCadSmartColorPlanModelService.MaterialResourceManagerState;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// Maps the saved colour-plan settings (Core's SmartColorPlanConfig) to the panel's state and
    /// material library, and back. A setting the file does not hold keeps the panel's default; the
    /// run progress, logs and parcel rows are not saved.
    /// </summary>
    internal static class AutoCadSmartColorPlanModelStateMapper
    {
        /// <summary>
        /// Each ?? line keeps the default when the file leaves that setting null. For example,
        /// RoadWidthMeters null keeps the default width, while 12 sets 12.
        /// </summary>
        public static State ToLegacyState(SmartColorPlanConfig config)
        {
            var c = SmartColorPlanConfig.Normalize(config);
            var state = State.CreateDefault();
            state.ExportRangeMode = c.ExportRangeMode ?? state.ExportRangeMode;
            state.AutoCleanZeroLengthSegments = c.AutoCleanZeroLengthSegments ?? state.AutoCleanZeroLengthSegments;
            state.IgnoreFrozenLayers = c.IgnoreFrozenLayers ?? state.IgnoreFrozenLayers;
            state.RecognitionEngineMode = c.RecognitionEngineMode ?? state.RecognitionEngineMode;
            state.AutoRoundRoadIntersections = c.AutoRoundRoadIntersections ?? state.AutoRoundRoadIntersections;
            state.RoadWidthMeters = c.RoadWidthMeters ?? state.RoadWidthMeters;
            state.CenterlineIntersectionToleranceMeters = c.CenterlineIntersectionToleranceMeters ?? state.CenterlineIntersectionToleranceMeters;
            state.MinimumParcelAreaSquareMeters = c.MinimumParcelAreaSquareMeters ?? state.MinimumParcelAreaSquareMeters;
            // An empty mapping list keeps the default rows instead of clearing them; a non-empty
            // list replaces the defaults entirely.
            if (c.LayerMappings.Count > 0)
            {
                state.LayerMappings = c.LayerMappings.Select(item => new AutoCadSmartColorPlanModelService.LayerMappingRow(item.LayerName, item.Category)).ToList();
            }

            state.PreferTextInsideParcel = c.PreferTextInsideParcel ?? state.PreferTextInsideParcel;
            state.CanvasPreset = c.CanvasPreset ?? state.CanvasPreset;
            state.CanvasWidthPixels = c.CanvasWidthPixels ?? state.CanvasWidthPixels;
            state.CanvasHeightPixels = c.CanvasHeightPixels ?? state.CanvasHeightPixels;
            state.LockCanvasAspectRatio = c.LockCanvasAspectRatio ?? state.LockCanvasAspectRatio;
            state.CanvasBackgroundMode = c.CanvasBackgroundMode ?? state.CanvasBackgroundMode;
            state.GenerateParcelOutline = c.GenerateParcelOutline ?? state.GenerateParcelOutline;
            state.OutlineWidthMeters = c.OutlineWidthMeters ?? state.OutlineWidthMeters;
            // Colours go through ToColor, so a blank string keeps the default colour.
            state.OutlineColor = ToColor(c.OutlineColor, state.OutlineColor);
            state.ExportCadTextLayer = c.ExportCadTextLayer ?? state.ExportCadTextLayer;
            state.TextureFillEnabled = c.TextureFillEnabled ?? state.TextureFillEnabled;
            state.SingleParcelTextureRandomStartOffsetEnabled = c.SingleParcelTextureRandomStartOffsetEnabled ?? state.SingleParcelTextureRandomStartOffsetEnabled;
            state.GreenAllowSlightRandomTextureRotation = c.GreenAllowSlightRandomTextureRotation ?? state.GreenAllowSlightRandomTextureRotation;
            state.RandomVegetationEnabled = c.RandomVegetationEnabled ?? state.RandomVegetationEnabled;
            state.VegetationShadowEnabled = c.VegetationShadowEnabled ?? state.VegetationShadowEnabled;
            state.ShadowLightDirection = c.ShadowLightDirection ?? state.ShadowLightDirection;
            state.ShadowStretchFactor = c.ShadowStretchFactor ?? state.ShadowStretchFactor;
            state.ShadowOpacity = c.ShadowOpacity ?? state.ShadowOpacity;
            state.ShadowColor = ToColor(c.ShadowColor, state.ShadowColor);
            state.ShadowSoftness = c.ShadowSoftness ?? state.ShadowSoftness;
            state.TreeLargeRatioPercent = c.TreeLargeRatioPercent ?? state.TreeLargeRatioPercent;
            state.TreeSmallRatioPercent = c.TreeSmallRatioPercent ?? state.TreeSmallRatioPercent;
            state.ShrubRatioPercent = c.ShrubRatioPercent ?? state.ShrubRatioPercent;
            state.MinimumPlantSpacingMeters = c.MinimumPlantSpacingMeters ?? state.MinimumPlantSpacingMeters;
            state.GreenBoundaryBufferMeters = c.GreenBoundaryBufferMeters ?? state.GreenBoundaryBufferMeters;
            state.TreeSizeMinMeters = c.TreeSizeMinMeters ?? state.TreeSizeMinMeters;
            state.TreeSizeMaxMeters = c.TreeSizeMaxMeters ?? state.TreeSizeMaxMeters;
            // The assembled state goes through State.Normalize before it is returned, so values
            // taken from the file pass the same normalization as any other state.
            return State.Normalize(state);
        }

        /// <summary>
        /// A file with no materials gives the built-in library.
        /// </summary>
        public static MaterialState ToLegacyMaterialState(SmartColorPlanConfig config)
        {
            var c = SmartColorPlanConfig.Normalize(config);
            // With no materials in the file, the default library is returned and the saved
            // selected category and item are not used.
            if (c.Materials.Count == 0)
            {
                return MaterialState.CreateDefault();
            }

            // Each saved material becomes one item, with TextureRelativePath read into SourcePath.
            return MaterialState.Normalize(new MaterialState
            {
                SelectedCategory = c.SelectedMaterialCategory,
                SelectedItemId = c.SelectedMaterialId,
                Items = c.Materials.Select(item => new AutoCadSmartColorPlanModelService.MaterialResourceItem
                {
                    Id = item.Id,
                    Category = item.Category,
                    DisplayName = item.DisplayName,
                    IsBuiltin = item.IsBuiltin,
                    IsEnabled = item.IsEnabled,
                    SourceKindText = item.SourceKindText,
                    SourcePath = item.TextureRelativePath,
                    PreviewColorHex = item.PreviewColorHex
                }).ToList()
            });
        }

        /// <summary>
        /// Writes the panel's settings and material library into the config, keeping its parcels
        /// and export range.
        /// </summary>
        public static SmartColorPlanConfig ToPersistedConfig(State state, MaterialState materialState, SmartColorPlanConfig config)
        {
            // Both inputs are normalized. Settings are then assigned onto the normalized config c,
            // and any member not assigned below keeps the config's value.
            var c = SmartColorPlanConfig.Normalize(config);
            var s = State.Normalize(state);
            // The export range mode is written from the panel like the other settings.
            c.ExportRangeMode = s.ExportRangeMode;
            c.AutoCleanZeroLengthSegments = s.AutoCleanZeroLengthSegments;
            c.IgnoreFrozenLayers = s.IgnoreFrozenLayers;
            c.RecognitionEngineMode = s.RecognitionEngineMode;
            c.AutoRoundRoadIntersections = s.AutoRoundRoadIntersections;
            c.RoadWidthMeters = s.RoadWidthMeters;
            c.CenterlineIntersectionToleranceMeters = s.CenterlineIntersectionToleranceMeters;
            c.MinimumParcelAreaSquareMeters = s.MinimumParcelAreaSquareMeters;
            // Null rows are dropped, and each remaining row's ParcelCategory is stored as
            // Category. An empty result is written as an empty list, which ToLegacyState then
            // replaces with default mappings.
            c.LayerMappings = s.LayerMappings.Where(item => item != null).Select(item => new SmartColorPlanLayerMapping { LayerName = item.LayerName, Category = item.ParcelCategory }).ToList();
            c.PreferTextInsideParcel = s.PreferTextInsideParcel;
            c.CanvasPreset = s.CanvasPreset;
            c.CanvasWidthPixels = s.CanvasWidthPixels;
            c.CanvasHeightPixels = s.CanvasHeightPixels;
            c.LockCanvasAspectRatio = s.LockCanvasAspectRatio;
            c.CanvasBackgroundMode = s.CanvasBackgroundMode;
            c.GenerateParcelOutline = s.GenerateParcelOutline;
            c.OutlineWidthMeters = s.OutlineWidthMeters;
            // ColorTranslator.ToHtml keeps no alpha channel, so a translucent outline colour comes
            // back fully opaque after a load; the shadow colour below is handled the same way.
            c.OutlineColor = ColorTranslator.ToHtml(s.OutlineColor);
            c.ExportCadTextLayer = s.ExportCadTextLayer;
            c.TextureFillEnabled = s.TextureFillEnabled;
            c.SingleParcelTextureRandomStartOffsetEnabled = s.SingleParcelTextureRandomStartOffsetEnabled;
            c.GreenAllowSlightRandomTextureRotation = s.GreenAllowSlightRandomTextureRotation;
            c.RandomVegetationEnabled = s.RandomVegetationEnabled;
            c.VegetationShadowEnabled = s.VegetationShadowEnabled;
            c.ShadowLightDirection = s.ShadowLightDirection;
            c.ShadowStretchFactor = s.ShadowStretchFactor;
            c.ShadowOpacity = s.ShadowOpacity;
            c.ShadowColor = ColorTranslator.ToHtml(s.ShadowColor);
            c.ShadowSoftness = s.ShadowSoftness;
            c.TreeLargeRatioPercent = s.TreeLargeRatioPercent;
            c.TreeSmallRatioPercent = s.TreeSmallRatioPercent;
            c.ShrubRatioPercent = s.ShrubRatioPercent;
            c.MinimumPlantSpacingMeters = s.MinimumPlantSpacingMeters;
            c.GreenBoundaryBufferMeters = s.GreenBoundaryBufferMeters;
            c.TreeSizeMinMeters = s.TreeSizeMinMeters;
            c.TreeSizeMaxMeters = s.TreeSizeMaxMeters;
            // The material state is normalized separately. A null Items list is saved as empty and
            // null items are skipped, so reloading that config gives the default library.
            var materials = MaterialState.Normalize(materialState);
            c.SelectedMaterialCategory = materials.SelectedCategory;
            c.SelectedMaterialId = materials.SelectedItemId;
            c.Materials = (materials.Items ?? new List<AutoCadSmartColorPlanModelService.MaterialResourceItem>()).Where(item => item != null).Select(item => new MaterialConfig
            {
                Id = item.Id,
                Category = item.Category,
                DisplayName = item.DisplayName,
                IsBuiltin = item.IsBuiltin,
                IsEnabled = item.IsEnabled,
                SourceKindText = item.SourceKindText,
                TextureRelativePath = item.SourcePath,
                PreviewColorHex = item.PreviewColorHex
            }).ToList();
            // Returns c; whether it is the same object as the config argument depends on
            // SmartColorPlanConfig.Normalize.
            return c;
        }

        private static Color ToColor(string html, Color fallback)
        {
            // Blank or whitespace text gives the fallback. Any other text is parsed by
            // ColorTranslator.FromHtml: "#FF8000" gives R 255, G 128, B 0, and text it cannot
            // parse makes it throw.
            return string.IsNullOrWhiteSpace(html) ? fallback : ColorTranslator.FromHtml(html);
        }
    }
}
