/*
 * Renders plot polygons and CAD layer geometry from a SmartColorPlanRenderRequest into full-canvas
 * transparent bitmaps. It writes them as one combined PSD plus one PSD per layer, inside a new
 * timestamped folder. Export drives the whole flow: it fits all coordinates to the canvas through
 * a single RenderBounds and routes each plot or geometry to a LayerRenderBucket picked by layer
 * name or category. The fill, shadow, outline, vegetation and text helpers then paint into those
 * bucket bitmaps. Buckets that stay fully transparent are dropped, and the rest are sorted by
 * category rank before writing. Bucket bitmaps and decoded textures live for one Export call and
 * are disposed in its finally block, after both PSD passes have used them.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Bribevo.Core.SmartRender
{
    public sealed class SmartColorPlanPsdRenderService
    {
        /// <summary>
        /// Category names are matched trimmed and case-insensitively by IsCategory. CategoryIgnore
        /// is also the category given to CAD buckets whose geometry has no category, and it ranks
        /// 8000 when sorting because it is not in LayerOrder.
        /// </summary>
        private const string CategoryIgnore = "忽略";
        private const string CategoryBuilding = "建筑";
        private const string CategoryRoadCenterLine = "道路中心线";
        private const string CategoryRoad = "道路";
        private const string CategoryGreen = "绿化";
        private const string CategoryWater = "水体";
        private const string CategoryPaving = "铺装";
        private const string CategorySquare = "广场";
        private const string CategoryParking = "停车位";
        private const string CategorySlope = "边坡";
        /// <summary>
        /// CategoryUnannotated and BuildingShadowCategory are internal keys, not user categories.
        /// Plots in the ignore category are gathered under the first, and both building and
        /// vegetation shadows sort by the second.
        /// </summary>
        private const string CategoryUnannotated = "__UNANNOTATED__";
        private const string BuildingShadowCategory = "__BUILDING_SHADOW__";
        /// <summary>
        /// An entry's position in this array is its sort rank in GetLayerSortIndex.
        /// ComposeComposite draws layers in that order, so later entries cover earlier ones and
        /// buildings end up above everything listed here. BuildingShadowCategory is listed, but
        /// GetLayerSortIndex returns -10 for it before this array is searched.
        /// </summary>
        private static readonly string[] LayerOrder =
        {
            CategoryRoad,
            CategoryGreen,
            CategoryWater,
            CategoryPaving,
            CategorySquare,
            CategoryParking,
            CategorySlope,
            CategoryUnannotated,
            BuildingShadowCategory,
            CategoryBuilding
        };

        /// <summary>
        /// Returns a result with Success left false and only a message when there is nothing to
        /// draw or every layer stays empty. Otherwise it writes the files and fills in the paths
        /// and counts.
        /// </summary>
        public SmartColorPlanRenderResult Export(SmartColorPlanRenderRequest request)
        {
            request = SmartColorPlanRenderRequest.Normalize(request);
            var result = new SmartColorPlanRenderResult();
            // Plots and CAD geometry both count as input; export stops before creating any
            // directory only when both lists are empty.
            if (request.PlotPolygons.Count == 0 && request.LayerGeometries.Count == 0)
            {
                result.Messages.Add("没有可导出的地块。");
                return result;
            }

            Directory.CreateDirectory(request.OutputDirectory);
            string outputDirectory = request.OutputDirectory;
            string rootFileBaseName = BuildSafeFileName(request.DrawingName);
            // Each export gets its own folder, named from the sanitized drawing name and the local
            // time to the second, so each run normally writes into a fresh folder.
            string deliveryDirectoryName = rootFileBaseName + "_彩平_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string deliveryDirectory = Path.Combine(outputDirectory, deliveryDirectoryName);
            Directory.CreateDirectory(deliveryDirectory);
            // The combined PSD is written before the per-layer files. A layer whose sanitized name
            // equals this file name therefore gets a numbered suffix instead of overwriting it.
            string outputPath = Path.Combine(deliveryDirectory, BuildSafeFileName(request.DrawingName) + "_彩平_合并.psd");
            // The extent normally comes from the export boundary or the plot outer rings. All CAD
            // geometry points are used instead only when there are no plots and the boundary has
            // fewer than three points, so CAD-only drawings still get a fitted extent. When plots
            // are present, CAD geometry never widens the extent.
            IReadOnlyList<GeometryPoint> boundsSource = request.ExportBoundary;
            if ((boundsSource == null || boundsSource.Count < 3) && request.PlotPolygons.Count == 0)
                boundsSource = request.LayerGeometries
                    .Where(item => item != null)
                    .SelectMany(item => item.Points ?? new List<GeometryPoint>())
                    .Where(point => point != null)
                    .ToList();
            RenderBounds bounds = RenderBounds.FromBoundary(boundsSource, request.PlotPolygons);
            // layerBuckets collects every bitmap drawn in this call, and textureCache every
            // decoded texture, keyed case-insensitively by path. Both are disposed in the finally
            // block, so no bitmap from them may be used after Export returns.
            var layerBuckets = new List<LayerRenderBucket>();
            var textureCache = new Dictionary<string, SKBitmap>(StringComparer.OrdinalIgnoreCase);
            // This unseeded Random only drives material choice for fills, so textured fills can
            // pick a different material on each export. Vegetation placement uses its own seeded
            // generator per polygon.
            var random = new Random();

            try
            {
                var normalizedPolygons = request.PlotPolygons
                    .Select(PlotPolygon.Normalize)
                    .ToList();

                // Each plot is filled into its bucket and then optionally outlined on the same
                // bitmap, so the stroke sits over the fill. Building shadows and vegetation go to
                // shared special buckets, whose stacking is set later by sorting, not by drawing
                // order.
                foreach (PlotPolygon polygon in normalizedPolygons)
                {
                    var layerBucket = GetOrCreateLayerBucket(layerBuckets, polygon, request);
                    if (layerBucket == null)
                        continue;

                    // Only buildings cast a drawn shadow here: an offset copy of the building's
                    // own path, placed in the shared building-shadow bucket.
                    if (IsBuildingCategory(polygon.PlotType))
                        DrawBuildingShadow(layerBuckets, polygon, request, bounds);

                    // Canvas, path and paint are disposed after each plot. The paint may hold a
                    // texture shader over a cached bitmap, and that bitmap stays alive in the
                    // cache.
                    using (var canvas = new SKCanvas(layerBucket.Bitmap))
                    using (var path = BuildPath(polygon, bounds, request.CanvasWidthPixels, request.CanvasHeightPixels))
                    using (var paint = CreateFillPaint(polygon.PlotType, request, textureCache, random))
                    {
                        canvas.DrawPath(path, paint);
                    }

                    if (request.GenerateParcelOutline)
                        DrawPolygonOutline(layerBucket.Bitmap, polygon, request, bounds);

                    if (IsGreenCategory(polygon.PlotType) && request.RandomVegetationEnabled)
                        DrawVegetation(layerBuckets, polygon, request, bounds, textureCache, random);
                }

                // CAD geometry is drawn after all plots. When a CAD layer name matches a plot
                // bucket's display name, both use the same "CAD|" key, so its strokes land on that
                // plot bitmap above the fills.
                var normalizedGeometries = request.LayerGeometries
                    .Select(SmartColorPlanCadLayerGeometry.Normalize)
                    .ToList();

                foreach (SmartColorPlanCadLayerGeometry geometry in normalizedGeometries)
                    DrawCadLayerGeometry(layerBuckets, geometry, request, bounds);

                // The text bucket uses the category "__TEXT__", which GetLayerSortIndex ranks
                // 9010, so labels sort above every other layer.
                if (request.ExportCadTextLayer)
                {
                    var textLayerBucket = GetOrCreateSpecialLayerBucket(layerBuckets, "__TEXT__", "文字标注", "__TEXT__", request);
                    DrawTextLayer(textLayerBucket.Bitmap, request, bounds);
                }

                // Buckets whose bitmap has no pixel with non-zero alpha are left out here. A
                // category with no material fill and no outline therefore produces no layer.
                var layers = BuildPsdLayers(layerBuckets);
                // Reached when there was input but every bucket stayed transparent; the delivery
                // folder has already been created and is left empty.
                if (layers.Count == 0)
                {
                    result.Messages.Add("识别到地块，但没有可渲染的有效图层。");
                    return result;
                }

                // The combined PSD carries all layers plus a flattened composite on a white or
                // transparent background, as the request sets. The composite is disposed right
                // after writing, while the layer bitmaps stay alive for the per-layer pass below.
                using (var composite = ComposeComposite(layers, request))
                {
                    SimplePsdWriter.Write(outputPath, request.CanvasWidthPixels, request.CanvasHeightPixels, layers, composite);
                }

                // Each layer is also written on its own, with a composite of just that layer.
                // BuildUniqueLayerOutputPath appends _2, _3 and so on when two layer names
                // sanitize to the same file name.
                foreach (var layer in layers)
                {
                    string layerOutputPath = BuildUniqueLayerOutputPath(deliveryDirectory, layer.Name);
                    using (var layerComposite = ComposeSingleLayerComposite(layer.Bitmap, request))
                    {
                        SimplePsdWriter.Write(layerOutputPath, request.CanvasWidthPixels, request.CanvasHeightPixels, new List<SimplePsdLayer> { layer }, layerComposite);
                    }
                    result.LayerOutputPaths.Add(layerOutputPath);
                }

                result.Success = true;
                result.OutputPath = outputPath;
                result.OutputDirectory = deliveryDirectory;
                result.LayerCount = layers.Count;
                // PolygonCount counts plots and CAD geometries together, while the message further
                // down reports plots only.
                result.PolygonCount = request.PlotPolygons.Count + request.LayerGeometries.Count;
                result.Messages.Add("PSD 导出完成。");
                result.Messages.Add("输出文件夹: " + deliveryDirectory);
                result.Messages.Add("合并 PSD: " + outputPath);
                result.Messages.Add("独立图层 PSD 数: " + result.LayerOutputPaths.Count.ToString(CultureInfo.InvariantCulture));
                result.Messages.Add("导出图层数: " + layers.Count.ToString(CultureInfo.InvariantCulture));
                result.Messages.Add("导出地块数: " + request.PlotPolygons.Count.ToString(CultureInfo.InvariantCulture));
                // Width is widened to long before multiplying so very large canvases cannot
                // overflow int. The threshold is 36,000,000 pixels: exactly 9000 by 4000 does not
                // warn, but 9001 by 4000 does.
                long pixelCount = (long)request.CanvasWidthPixels * request.CanvasHeightPixels;
                if (pixelCount > 9000L * 4000L)
                    result.Messages.Add("警告: 当前画布较大，独立图层 PSD 会明显增加导出时间和磁盘占用。");
            }
            finally
            {
                // The SimplePsdLayer entries were built from these bucket bitmaps, so this loop
                // releases the layer images as well.
                foreach (var item in layerBuckets.Select(item => item.Bitmap))
                    item.Dispose();
                foreach (var item in textureCache.Values)
                    item.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Builds the paint for a plot fill. Buildings get a fixed opaque colour. Road, green and
        /// water get a repeating texture from a randomly chosen material when texture fill is on.
        /// Every other case returns a fully transparent paint that leaves no pixels.
        /// </summary>
        private static SKPaint CreateFillPaint(
            string category,
            SmartColorPlanRenderRequest request,
            IDictionary<string, SKBitmap> textureCache,
            Random random)
        {
            // Buildings and categories other than road, green and water have no material category.
            // For them material is null, texturePath is empty, and no random number is drawn.
            MaterialConfig material = PickMaterialForCategory(category, request.Materials, random);
            string texturePath = GetTexturePathForMaterial(material);

            var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Color = SKColors.Transparent
            };

            // Buildings have no material; they are filled opaque in the panel's building colour,
            // so they cover their own shadow.
            if (IsBuildingCategory(category))
            {
                paint.Color = new SKColor(0xD9, 0xB0, 0x8C);
                return paint;
            }

            // Texture fill turned off, a missing path, a missing file or an undecodable image each
            // fall back to the transparent paint rather than failing the export.
            if (!request.TextureFillEnabled || string.IsNullOrWhiteSpace(texturePath))
                return paint;

            if (!File.Exists(texturePath))
                return paint;

            // Decoded textures are shared through this cache with the vegetation bitmaps. The
            // cache owns them, so the paint's shader must not outlive Export.
            if (!textureCache.TryGetValue(texturePath, out var bitmap))
            {
                bitmap = SKBitmap.Decode(texturePath);
                if (bitmap == null)
                    return paint;
                textureCache[texturePath] = bitmap;
            }

            paint.Shader = SKShader.CreateBitmap(bitmap, SKShaderTileMode.Repeat, SKShaderTileMode.Repeat);
            // The paint's alpha scales the shader, so it is made opaque for the texture to show.
            paint.Color = SKColors.White;
            return paint;
        }

        /// <summary>
        /// Built-in materials resolve through the asset catalog, and others resolve relative to the
        /// program. An empty string tells both callers there is no texture.
        /// </summary>
        private static string GetTexturePathForMaterial(MaterialConfig material)
        {
            if (material == null || string.IsNullOrWhiteSpace(material.TextureRelativePath))
                return string.Empty;
            return material.IsBuiltin
                ? SmartColorPlanBuiltinAssetCatalog.ResolveMaterialPath(material.TextureRelativePath)
                : SmartColorPlanPathUtility.ResolveProgramRelativePath(material.TextureRelativePath);
        }

        /// <summary>
        /// Plots are bucketed by display name: the trimmed layer name or, failing that, a name
        /// derived from the category. All plots on one CAD layer therefore share one bitmap even
        /// when their categories differ, and the bucket keeps the category of the plot that created
        /// it.
        /// </summary>
        private static LayerRenderBucket GetOrCreateLayerBucket(
            List<LayerRenderBucket> buckets,
            PlotPolygon polygon,
            SmartColorPlanRenderRequest request)
        {
            // Road-centre-line categories are folded into road here, so their buckets sort with
            // roads.
            string category = NormalizeLayerKey(polygon.PlotType);
            // Plots in the ignore category, including those with a blank category, all go into the
            // single unannotated bucket whatever their layer name.
            if (IsIgnoreCategory(category))
                return GetOrCreateSpecialLayerBucket(buckets, CategoryUnannotated, "未注明区域", CategoryUnannotated, request);

            string displayName = BuildLayerDisplayName(polygon);
            // CAD geometry buckets are keyed the same way in GetOrCreateCadLayerBucket, which is
            // what lets plots and CAD strokes of one layer name share a bitmap.
            string key = "CAD|" + displayName;
            var existing = buckets.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            // New buckets start fully transparent at full canvas size. Their bitmap belongs to the
            // bucket list and is disposed by Export.
            var bitmap = new SKBitmap(request.CanvasWidthPixels, request.CanvasHeightPixels, isOpaque: false);
            using (var canvas = new SKCanvas(bitmap))
                canvas.Clear(SKColors.Transparent);

            var bucket = new LayerRenderBucket
            {
                Key = key,
                DisplayName = displayName,
                Category = category,
                Bitmap = bitmap
            };
            buckets.Add(bucket);
            return bucket;
        }

        /// <summary>
        /// Returns the bucket whose key matches case-insensitively, or creates one. An existing
        /// bucket keeps its original display name and category even if a later caller passes
        /// different ones.
        /// </summary>
        private static LayerRenderBucket GetOrCreateSpecialLayerBucket(
            List<LayerRenderBucket> buckets,
            string key,
            string displayName,
            string category,
            SmartColorPlanRenderRequest request)
        {
            var existing = buckets.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            var bitmap = new SKBitmap(request.CanvasWidthPixels, request.CanvasHeightPixels, isOpaque: false);
            using (var canvas = new SKCanvas(bitmap))
                canvas.Clear(SKColors.Transparent);

            var bucket = new LayerRenderBucket
            {
                Key = key,
                DisplayName = displayName,
                Category = category,
                Bitmap = bitmap
            };
            buckets.Add(bucket);
            return bucket;
        }

        /// <summary>
        /// Draws a building footprint, shifted diagonally, into the shared shadow bucket. That
        /// bucket ranks -10, so shadows sort beneath every other layer.
        /// </summary>
        private static void DrawBuildingShadow(
            List<LayerRenderBucket> buckets,
            PlotPolygon polygon,
            SmartColorPlanRenderRequest request,
            RenderBounds bounds)
        {
            LayerRenderBucket shadowBucket = GetOrCreateSpecialLayerBucket(
                buckets,
                BuildingShadowCategory,
                "建筑阴影",
                BuildingShadowCategory,
                request);

            // The offset scales with the shorter canvas side but is at least 8 pixels. A 4000 by
            // 3000 canvas gives 3000 × 0.006 = 18 pixels, and a stretch factor of 1.5 makes that
            // 27. Stretch factors below 0.2 are raised to 0.2.
            float baseOffset = Math.Max(8f, Math.Min(request.CanvasWidthPixels, request.CanvasHeightPixels) * 0.006f);
            SKPoint shadowOffset = ResolveShadowOffset(request.ShadowLightDirection, baseOffset * (float)Math.Max(0.2, request.ShadowStretchFactor));
            // Opacity is a percentage mapped onto an alpha from 0 to 180. 50 gives 90, 100 gives
            // 180, anything above 100 is capped at 180, and zero or negative uses 70.
            byte alpha = (byte)Math.Max(0, Math.Min(180, request.ShadowOpacity <= 0 ? 70 : (request.ShadowOpacity / 100d * 180d)));
            // An empty colour falls back to mid grey. Only the RGB channels come from the setting;
            // alpha always comes from the value above.
            Color shadowColor = request.ShadowColor.IsEmpty ? Color.FromArgb(120, 120, 120) : request.ShadowColor;

            using (var canvas = new SKCanvas(shadowBucket.Bitmap))
            using (var path = BuildPath(polygon, bounds, request.CanvasWidthPixels, request.CanvasHeightPixels))
            using (var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Color = new SKColor(shadowColor.R, shadowColor.G, shadowColor.B, alpha)
            })
            {
                // Offsetting the whole path moves the outer ring and the holes together, so the
                // shadow keeps the footprint's holes.
                path.Offset(shadowOffset.X, shadowOffset.Y);
                canvas.DrawPath(path, paint);
            }
        }

        /// <summary>
        /// Maps light-direction text to a pixel offset. Canvas Y grows downward, so the default
        /// (length, length) pushes the shadow right and down. The first keyword found wins, in the
        /// order checked: "右上" gives left and down, "左下" right and up, "右下" left and up. Null or
        /// any other text uses the default.
        /// </summary>
        private static SKPoint ResolveShadowOffset(string direction, float length)
        {
            string value = direction ?? string.Empty;
            if (value.IndexOf("右上", StringComparison.OrdinalIgnoreCase) >= 0)
                return new SKPoint(-length, length);
            if (value.IndexOf("左下", StringComparison.OrdinalIgnoreCase) >= 0)
                return new SKPoint(length, -length);
            if (value.IndexOf("右下", StringComparison.OrdinalIgnoreCase) >= 0)
                return new SKPoint(-length, -length);
            return new SKPoint(length, length);
        }

        /// <summary>
        /// Strokes the plot outline onto the plot's own bucket bitmap in the request's outline
        /// colour and width. Because it reuses BuildPath, the holes are stroked too.
        /// </summary>
        private static void DrawPolygonOutline(
            SKBitmap bitmap,
            PlotPolygon polygon,
            SmartColorPlanRenderRequest request,
            RenderBounds bounds)
        {
            using (var canvas = new SKCanvas(bitmap))
            using (var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = request.OutlineWidthPixels,
                Color = ToSkColor(request.OutlineColor)
            })
            using (var path = BuildPath(PlotPolygon.Normalize(polygon), bounds, request.CanvasWidthPixels, request.CanvasHeightPixels))
            {
                canvas.DrawPath(path, paint);
            }
        }

        /// <summary>
        /// Scatters plant images inside a green plot by rejection sampling. Random points in the
        /// ring's bounding box are kept only if they fall inside the ring and at least the minimum
        /// spacing away from earlier plants. This repeats until the target count is reached or the
        /// attempts run out.
        /// </summary>
        private static void DrawVegetation(
            List<LayerRenderBucket> buckets,
            PlotPolygon polygon,
            SmartColorPlanRenderRequest request,
            RenderBounds bounds,
            IDictionary<string, SKBitmap> textureCache,
            Random random)
        {
            // Placement tests only this outer ring; the polygon's holes are not consulted.
            var ring = (polygon.OuterRing ?? new List<GeometryPoint>())
                .Where(point => point != null)
                .ToList();
            if (ring.Count < 3)
                return;

            // The vegetation and vegetation-shadow buckets are created before the material check
            // below, so a plot with no plant materials leaves them empty and BuildPsdLayers drops
            // them. Vegetation sorts with green at rank 1, and its shadow with building shadows at
            // rank -10.
            LayerRenderBucket vegetationBucket = GetOrCreateSpecialLayerBucket(
                buckets,
                "__VEGETATION__",
                "绿地_乔灌木",
                CategoryGreen,
                request);
            LayerRenderBucket shadowBucket = request.VegetationShadowEnabled
                ? GetOrCreateSpecialLayerBucket(
                    buckets,
                    "__VEGETATION_SHADOW__",
                    "绿地_植被阴影",
                    BuildingShadowCategory,
                    request)
                : null;

            // Uses the enabled "乔木" and "灌木" materials, falling back to all of a category when
            // none in it is enabled. When neither pool has any material, no plants are placed.
            var treeMaterials = GetEnabledMaterials(request.Materials, "乔木");
            var shrubMaterials = GetEnabledMaterials(request.Materials, "灌木");
            if (treeMaterials.Count == 0 && shrubMaterials.Count == 0)
                return;

            double minX = ring.Min(point => point.X);
            double maxX = ring.Max(point => point.X);
            double minY = ring.Min(point => point.Y);
            double maxY = ring.Max(point => point.Y);
            double area = Math.Abs(ComputePolygonArea(ring));
            // The target count is the area divided by a per-plant footprint of spacing² × 2.5 (at
            // least 8), clamped to 1..120. For example, area 1000 with spacing 3 gives 3 × 3 × 2.5
            // = 22.5, and round(44.4) = 44 plants. That allows max(80, 44 × 80) = 3520 attempts.
            int estimatedPlantCount = Math.Max(1, Math.Min(120, (int)Math.Round(area / Math.Max(8d, request.MinimumPlantSpacingMeters * request.MinimumPlantSpacingMeters * 2.5))));
            // The distance check uses a spacing of at least 0.2, while the count estimate above
            // uses the raw setting.
            double minSpacingMeters = Math.Max(0.2, request.MinimumPlantSpacingMeters);
            // Seeding from the layer name and ring coordinates, rather than using the shared
            // random, makes placement for a polygon independent of how many draws other plots
            // consumed.
            var polygonRandom = new Random(BuildStableSeed(polygon.LayerName, ring));
            var placed = new List<GeometryPoint>();
            int maxAttempts = Math.Max(80, estimatedPlantCount * 80);
            using (var vegetationCanvas = new SKCanvas(vegetationBucket.Bitmap))
            using (var shadowCanvas = shadowBucket == null ? null : new SKCanvas(shadowBucket.Bitmap))
            using (var shadowPaint = new SKPaint
            {
                IsAntialias = true,
                Color = new SKColor(0, 0, 0, 45)
            })
            {
                int attempts = 0;
                // Every pass counts as an attempt, including points rejected as outside, too
                // close, or lacking a loadable plant image, so the loop is bounded by maxAttempts.
                while (attempts < maxAttempts && placed.Count < estimatedPlantCount)
                {
                    attempts++;
                    // The 0.000001 floor gives a degenerate bounding box a tiny nonzero sampling
                    // range.
                    var point = new GeometryPoint(
                        minX + (polygonRandom.NextDouble() * Math.Max(0.000001, maxX - minX)),
                        minY + (polygonRandom.NextDouble() * Math.Max(0.000001, maxY - minY)));

                    if (!IsPointInsideRing(point, ring))
                        continue;
                    if (IsTooClose(point, placed, minSpacingMeters))
                        continue;

                    SKBitmap plantBitmap = PickPlantBitmap(polygonRandom, request, treeMaterials, shrubMaterials, textureCache);
                    if (plantBitmap == null)
                        continue;

                    // Plant size is drawn uniformly between the min and max settings. When max is
                    // not above min, the range is treated as 0.01.
                    float sizeMeters = (float)(request.TreeSizeMinMeters + polygonRandom.NextDouble() * Math.Max(0.01, request.TreeSizeMaxMeters - request.TreeSizeMinMeters));
                    SKPoint pixel = bounds.ToPixel(point, request.CanvasWidthPixels, request.CanvasHeightPixels);
                    // Each plant is at least 8 pixels across. At a Scale of 9.84 pixels per unit,
                    // a 4-unit plant is about 39.4 pixels, and its shadow below is offset by 39.4
                    // × 0.22 ≈ 8.7 pixels times the stretch factor.
                    float sizePixels = Math.Max(8f, sizeMeters * bounds.Scale);
                    var rect = new SKRect(
                        pixel.X - sizePixels / 2f,
                        pixel.Y - sizePixels / 2f,
                        pixel.X + sizePixels / 2f,
                        pixel.Y + sizePixels / 2f);

                    // Shadows are translucent black ovals the size of the plant, shifted in the
                    // same direction as building shadows.
                    if (shadowCanvas != null)
                    {
                        SKPoint shadowOffset = ResolveShadowOffset(request.ShadowLightDirection, sizePixels * 0.22f * (float)Math.Max(0.2, request.ShadowStretchFactor));
                        var shadowRect = rect;
                        shadowRect.Offset(shadowOffset.X, shadowOffset.Y);
                        shadowCanvas.DrawOval(shadowRect, shadowPaint);
                    }

                    vegetationCanvas.DrawBitmap(plantBitmap, rect);
                    // Only placed plants enter the spacing list, so rejected points never block
                    // later ones.
                    placed.Add(point);
                }
            }
        }

        /// <summary>
        /// Returns the cached bitmap for a path, decoding and caching it on first use. Blank paths,
        /// missing files and undecodable images return null and are not cached, so they are tried
        /// again on each call.
        /// </summary>
        private static SKBitmap LoadCachedBitmap(IDictionary<string, SKBitmap> cache, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            if (!cache.TryGetValue(path, out var bitmap))
            {
                bitmap = SKBitmap.Decode(path);
                if (bitmap != null)
                    cache[path] = bitmap;
            }

            return bitmap;
        }

        /// <summary>
        /// Chooses a plant image weighted by the three ratio percentages: the large and small tree
        /// shares both draw from the tree pool, and the shrub share from the shrub pool. With 40,
        /// 40 and 20, a value of 85 out of 100 falls past 80 and picks a shrub. An empty pool, or a
        /// material without a texture, yields null, which the caller counts as a failed attempt.
        /// </summary>
        private static SKBitmap PickPlantBitmap(
            Random random,
            SmartColorPlanRenderRequest request,
            IReadOnlyList<MaterialConfig> treeMaterials,
            IReadOnlyList<MaterialConfig> shrubMaterials,
            IDictionary<string, SKBitmap> textureCache)
        {
            // With all three ratios at zero, the total becomes 1 and any nonzero draw falls
            // through to the shrub branch.
            double total = Math.Max(1, request.TreeLargeRatioPercent + request.TreeSmallRatioPercent + request.ShrubRatioPercent);
            double value = random.NextDouble() * total;
            MaterialConfig material;
            if (value <= request.TreeLargeRatioPercent)
                material = PickRandomMaterial(treeMaterials, random);
            else if (value <= request.TreeLargeRatioPercent + request.TreeSmallRatioPercent)
                material = PickRandomMaterial(treeMaterials, random);
            else
                material = PickRandomMaterial(shrubMaterials, random);

            string texturePath = GetTexturePathForMaterial(material);
            if (string.IsNullOrWhiteSpace(texturePath))
                return null;
            return LoadCachedBitmap(textureCache, texturePath);
        }

        /// <summary>
        /// Normalizes each entry, then filters to one material category. Entries with IsEnabled
        /// null count as enabled. If none in the category is enabled, the whole category is
        /// returned, disabled entries included.
        /// </summary>
        private static List<MaterialConfig> GetEnabledMaterials(IReadOnlyList<MaterialConfig> materials, string category)
        {
            var normalizedMaterials = (materials ?? new List<MaterialConfig>())
                .Select(MaterialConfig.Normalize)
                .Where(item => string.Equals(item.Category, category, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var enabled = normalizedMaterials.Where(item => item.IsEnabled ?? true).ToList();
            return enabled.Count > 0 ? enabled : normalizedMaterials;
        }

        private static MaterialConfig PickMaterialForCategory(string plotCategory, IReadOnlyList<MaterialConfig> materials, Random random)
        {
            string materialCategory = MapPlotCategoryToMaterialCategory(plotCategory);
            if (string.IsNullOrWhiteSpace(materialCategory))
                return null;
            var pool = GetEnabledMaterials(materials, materialCategory);
            return PickRandomMaterial(pool, random);
        }

        /// <summary>
        /// Only road, green and water plots map to a material category; every other category,
        /// buildings included, returns empty and so gets no texture.
        /// </summary>
        private static string MapPlotCategoryToMaterialCategory(string plotCategory)
        {
            if (IsRoadCategory(plotCategory)) return "路面";
            if (IsGreenCategory(plotCategory)) return "草皮";
            if (IsWaterCategory(plotCategory)) return "水面";
            if (IsBuildingCategory(plotCategory)) return string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// A null pool and null entries are ignored, and an empty pool yields null rather than
        /// throwing.
        /// </summary>
        private static MaterialConfig PickRandomMaterial(IReadOnlyList<MaterialConfig> pool, Random random)
        {
            var valid = (pool ?? new List<MaterialConfig>()).Where(item => item != null).ToList();
            if (valid.Count == 0)
                return null;
            return valid[random.Next(valid.Count)];
        }

        /// <summary>
        /// Parses an HTML colour string, returning the fallback for blank input or for any
        /// exception from the parser.
        /// </summary>
        private static Color ParseColor(string html, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(html))
                return fallback;

            try
            {
                return ColorTranslator.FromHtml(html);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed. A point exactly at the spacing
        /// distance is accepted, since only strictly closer points count.
        /// </summary>
        private static bool IsTooClose(GeometryPoint point, IEnumerable<GeometryPoint> placed, double minSpacing)
        {
            double minSpacingSquared = minSpacing * minSpacing;
            foreach (var item in placed)
            {
                double dx = point.X - item.X;
                double dy = point.Y - item.Y;
                if ((dx * dx) + (dy * dy) < minSpacingSquared)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Draws each non-blank label in white, with its position as the text baseline. Font size
        /// is the label height times Scale, at least 12 pixels; for example, height 2.5 at Scale
        /// 9.84 gives about 24.6.
        /// </summary>
        private static void DrawTextLayer(SKBitmap textBitmap, SmartColorPlanRenderRequest request, RenderBounds bounds)
        {
            using (var canvas = new SKCanvas(textBitmap))
            using (var paint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColors.White
            })
            using (var typeface = SKTypeface.FromFamilyName("Microsoft YaHei"))
            foreach (var item in request.TextLabels.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Text)))
            {
                using (var font = new SKFont(typeface, Math.Max(12f, (float)(item.Height * bounds.Scale)), 1f, 0f))
                {
                    SKPoint point = bounds.ToPixel(item.Position, request.CanvasWidthPixels, request.CanvasHeightPixels);
                    canvas.DrawText(item.Text, point.X, point.Y, font, paint);
                }
            }
        }

        /// <summary>
        /// Strokes a CAD polyline onto its layer bucket. Geometry with fewer than two points is
        /// skipped, and the stroke is at least 1 pixel wide even when the outline width is smaller.
        /// </summary>
        private static void DrawCadLayerGeometry(
            List<LayerRenderBucket> layerBuckets,
            SmartColorPlanCadLayerGeometry geometry,
            SmartColorPlanRenderRequest request,
            RenderBounds bounds)
        {
            if (geometry == null || geometry.Points == null || geometry.Points.Count < 2)
                return;

            var bucket = GetOrCreateCadLayerBucket(layerBuckets, geometry, request);

            using (var canvas = new SKCanvas(bucket.Bitmap))
            using (var path = BuildGeometryPath(geometry, bounds, request.CanvasWidthPixels, request.CanvasHeightPixels))
            using (var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, request.OutlineWidthPixels),
                Color = GetGeometryStrokeColor(geometry)
            })
            {
                canvas.DrawPath(path, paint);
            }
        }

        /// <summary>
        /// Buckets CAD geometry by trimmed layer name, and blank names share "CAD图层". A missing
        /// category becomes CategoryIgnore, which ranks 8000 when sorting.
        /// </summary>
        private static LayerRenderBucket GetOrCreateCadLayerBucket(
            List<LayerRenderBucket> buckets,
            SmartColorPlanCadLayerGeometry geometry,
            SmartColorPlanRenderRequest request)
        {
            string displayName = string.IsNullOrWhiteSpace(geometry.LayerName) ? "CAD图层" : geometry.LayerName.Trim();
            string key = "CAD|" + displayName;
            var existing = buckets.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;

            var bitmap = new SKBitmap(request.CanvasWidthPixels, request.CanvasHeightPixels, isOpaque: false);
            using (var canvas = new SKCanvas(bitmap))
                canvas.Clear(SKColors.Transparent);

            var bucket = new LayerRenderBucket
            {
                Key = key,
                DisplayName = displayName,
                Category = string.IsNullOrWhiteSpace(geometry.Category) ? CategoryIgnore : geometry.Category,
                Bitmap = bitmap
            };
            buckets.Add(bucket);
            return bucket;
        }

        /// <summary>
        /// Builds a polyline in pixel space, skipping null points; with none left, the path is
        /// empty. The path is closed only when the geometry is marked closed and has at least three
        /// usable points.
        /// </summary>
        private static SKPath BuildGeometryPath(
            SmartColorPlanCadLayerGeometry geometry,
            RenderBounds bounds,
            int canvasWidth,
            int canvasHeight)
        {
            var path = new SKPath();
            var points = (geometry.Points ?? new List<GeometryPoint>()).Where(point => point != null).ToList();
            if (points.Count == 0)
                return path;

            path.MoveTo(bounds.ToPixel(points[0], canvasWidth, canvasHeight));
            for (int index = 1; index < points.Count; index++)
                path.LineTo(bounds.ToPixel(points[index], canvasWidth, canvasHeight));

            if (geometry.Closed && points.Count >= 3)
                path.Close();

            return path;
        }

        /// <summary>
        /// Picks a stroke colour from keywords in the layer name. The checks run in order, so a
        /// name containing both "红线" and "道路" gets red.
        /// </summary>
        private static SKColor GetGeometryStrokeColor(SmartColorPlanCadLayerGeometry geometry)
        {
            string layerName = geometry?.LayerName ?? string.Empty;
            if (ContainsLayerKeyword(layerName, "红线", "用地边界", "边界"))
                return new SKColor(220, 0, 0, 255);
            if (ContainsLayerKeyword(layerName, CategoryRoad))
                return new SKColor(70, 70, 70, 255);
            if (ContainsLayerKeyword(layerName, "绿", "草皮"))
                return new SKColor(80, 150, 80, 255);
            return SKColors.Black;
        }

        /// <summary>
        /// Does a case-insensitive substring match against each non-blank keyword. Blank text or a
        /// null keyword list never matches.
        /// </summary>
        private static bool ContainsLayerKeyword(string text, params string[] keywords)
        {
            if (string.IsNullOrWhiteSpace(text) || keywords == null)
                return false;

            foreach (string keyword in keywords)
            {
                if (!string.IsNullOrWhiteSpace(keyword) && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Flattens the layers in list order, so later layers paint over earlier ones. The caller
        /// owns and disposes the returned bitmap.
        /// </summary>
        private static SKBitmap ComposeComposite(IReadOnlyList<SimplePsdLayer> layers, SmartColorPlanRenderRequest request)
        {
            var composite = new SKBitmap(request.CanvasWidthPixels, request.CanvasHeightPixels, isOpaque: false);
            using (var canvas = new SKCanvas(composite))
            {
                canvas.Clear(request.TransparentBackground ? SKColors.Transparent : SKColors.White);
                foreach (var layer in layers)
                    canvas.DrawBitmap(layer.Bitmap, 0, 0);
            }

            return composite;
        }

        /// <summary>
        /// Uses the same background rule as the combined composite, but for one layer, giving each
        /// per-layer PSD its own flattened image.
        /// </summary>
        private static SKBitmap ComposeSingleLayerComposite(SKBitmap layerBitmap, SmartColorPlanRenderRequest request)
        {
            var composite = new SKBitmap(request.CanvasWidthPixels, request.CanvasHeightPixels, isOpaque: false);
            using (var canvas = new SKCanvas(composite))
            {
                canvas.Clear(request.TransparentBackground ? SKColors.Transparent : SKColors.White);
                canvas.DrawBitmap(layerBitmap, 0, 0);
            }

            return composite;
        }

        /// <summary>
        /// Sorts by category rank, then breaks ties by display name, case-insensitively in the
        /// current culture. Fully transparent buckets are skipped.
        /// </summary>
        private static List<SimplePsdLayer> BuildPsdLayers(IReadOnlyList<LayerRenderBucket> buckets)
        {
            var layers = new List<SimplePsdLayer>();
            foreach (var bucket in buckets.OrderBy(item => GetLayerSortIndex(item.Category)).ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                if (IsBitmapEmpty(bucket.Bitmap))
                    continue;

                layers.Add(new SimplePsdLayer(bucket.DisplayName, bucket.Bitmap));
            }

            return layers;
        }

        /// <summary>
        /// Scans pixels until one has non-zero alpha, so a layer with any visible pixel, however
        /// faint, counts as non-empty.
        /// </summary>
        private static bool IsBitmapEmpty(SKBitmap bitmap)
        {
            foreach (var color in bitmap.Pixels)
            {
                if (color.Alpha != 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '_' and trims the result.
        /// Null or blank input becomes "smart-color-plan".
        /// </summary>
        private static string BuildSafeFileName(string fileName)
        {
            string safeName = string.IsNullOrWhiteSpace(fileName) ? "smart-color-plan" : fileName;
            foreach (char invalid in Path.GetInvalidFileNameChars())
                safeName = safeName.Replace(invalid, '_');
            return safeName.Trim();
        }

        /// <summary>
        /// Tries name.psd, then name_2.psd, name_3.psd and so on until no such file exists. A blank
        /// sanitized name becomes "layer".
        /// </summary>
        private static string BuildUniqueLayerOutputPath(string directory, string layerName)
        {
            string safeName = BuildSafeFileName(layerName);
            if (string.IsNullOrWhiteSpace(safeName))
                safeName = "layer";

            string fullPath = Path.Combine(directory, safeName + ".psd");
            int index = 2;
            while (File.Exists(fullPath))
            {
                fullPath = Path.Combine(directory, safeName + "_" + index.ToString(CultureInfo.InvariantCulture) + ".psd");
                index++;
            }

            return fullPath;
        }

        /// <summary>
        /// The trimmed CAD layer name wins; only plots without one are named by category.
        /// </summary>
        private static string BuildLayerDisplayName(PlotPolygon polygon)
        {
            string layerName = (polygon.LayerName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(layerName))
                return layerName;

            return GetLayerDisplayName(polygon.PlotType);
        }

        /// <summary>
        /// Combines a plot's outer ring and its holes into one path. With even-odd filling, a point
        /// inside the outer ring and one hole is left unfilled.
        /// </summary>
        private static SKPath BuildPath(
            PlotPolygon polygon,
            RenderBounds bounds,
            int canvasWidth,
            int canvasHeight)
        {
            var path = new SKPath();
            path.FillType = SKPathFillType.EvenOdd;
            AddRing(path, polygon.OuterRing, bounds, canvasWidth, canvasHeight);
            foreach (var hole in polygon.Holes.Select(PlotRing.Normalize))
                AddRing(path, hole.Points, bounds, canvasWidth, canvasHeight);
            return path;
        }

        /// <summary>
        /// Adds a closed subpath. Rings with fewer than three non-null points are skipped, so they
        /// cannot produce a degenerate figure.
        /// </summary>
        private static void AddRing(
            SKPath path,
            IEnumerable<GeometryPoint> points,
            RenderBounds bounds,
            int canvasWidth,
            int canvasHeight)
        {
            var list = (points ?? Enumerable.Empty<GeometryPoint>())
                .Where(point => point != null)
                .ToList();
            if (list.Count < 3)
                return;

            SKPoint first = bounds.ToPixel(list[0], canvasWidth, canvasHeight);
            path.MoveTo(first);
            for (int index = 1; index < list.Count; index++)
            {
                SKPoint point = bounds.ToPixel(list[index], canvasWidth, canvasHeight);
                path.LineTo(point);
            }

            path.Close();
        }

        /// <summary>
        /// Blank categories become CategoryIgnore and road centre lines become road; other values
        /// are only trimmed.
        /// </summary>
        private static string NormalizeLayerKey(string category)
        {
            string normalized = string.IsNullOrWhiteSpace(category) ? CategoryIgnore : category.Trim();
            return IsRoadCenterLineCategory(normalized) ? CategoryRoad : normalized;
        }

        /// <summary>
        /// Returns the sort rank: building shadows -10, "__OUTLINE__" 9000 and "__TEXT__" 9010.
        /// Categories in LayerOrder get their index, and anything else gets 8000, which sorts
        /// unknown categories above buildings but below text.
        /// </summary>
        private static int GetLayerSortIndex(string category)
        {
            if (string.Equals(category, BuildingShadowCategory, StringComparison.OrdinalIgnoreCase))
                return -10;
            if (string.Equals(category, "__OUTLINE__", StringComparison.OrdinalIgnoreCase))
                return 9000;
            if (string.Equals(category, "__TEXT__", StringComparison.OrdinalIgnoreCase))
                return 9010;

            string normalized = NormalizeLayerKey(category);
            for (int i = 0; i < LayerOrder.Length; i++)
            {
                if (string.Equals(LayerOrder[i], normalized, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return 8000;
        }

        /// <summary>
        /// Returns Color.Transparent for every category.
        /// </summary>
        private static Color GetCategoryColor(string category)
        {
            return Color.Transparent;
        }

        /// <summary>
        /// Maps a category to a display name. Green shows as "绿地", blank and ignored categories as
        /// "未注明区域", and road centre lines as road. Any unrecognised category is returned as given.
        /// </summary>
        private static string GetLayerDisplayName(string category)
        {
            string normalized = NormalizeLayerKey(category);
            if (string.Equals(normalized, CategoryUnannotated, StringComparison.OrdinalIgnoreCase) || IsIgnoreCategory(normalized))
                return "未注明区域";
            if (IsBuildingCategory(normalized)) return CategoryBuilding;
            if (IsRoadCategory(normalized)) return CategoryRoad;
            if (IsGreenCategory(normalized)) return "绿地";
            if (IsWaterCategory(normalized)) return CategoryWater;
            if (IsPavingCategory(normalized)) return CategoryPaving;
            if (IsSquareCategory(normalized)) return CategorySquare;
            if (IsParkingCategory(normalized)) return CategoryParking;
            if (IsSlopeCategory(normalized)) return CategorySlope;
            return normalized switch
            {
                CategoryBuilding => CategoryBuilding,
                CategoryRoad => CategoryRoad,
                CategoryGreen => "绿地",
                CategoryWater => CategoryWater,
                CategoryPaving => CategoryPaving,
                CategorySquare => CategorySquare,
                CategoryParking => CategoryParking,
                CategorySlope => CategorySlope,
                _ => category ?? "地块"
            };
        }

        /// <summary>
        /// Trims the input and compares it case-insensitively against both values. Null is treated
        /// as the empty string, so it matches neither non-empty value.
        /// </summary>
        private static bool IsCategory(string category, string normalValue, string legacyValue)
        {
            string normalized = (category ?? string.Empty).Trim();
            return string.Equals(normalized, normalValue, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, legacyValue, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsIgnoreCategory(string category)
        {
            return IsCategory(category, CategoryIgnore, CategoryIgnore);
        }

        private static bool IsBuildingCategory(string category)
        {
            return IsCategory(category, CategoryBuilding, CategoryBuilding);
        }

        private static bool IsRoadCenterLineCategory(string category)
        {
            return IsCategory(category, CategoryRoadCenterLine, CategoryRoadCenterLine);
        }

        private static bool IsRoadCategory(string category)
        {
            return IsCategory(category, CategoryRoad, CategoryRoad);
        }

        /// <summary>
        /// Also accepts "绿地", the display name used for green, so a value that is already a display
        /// name still counts as green.
        /// </summary>
        private static bool IsGreenCategory(string category)
        {
            string normalized = (category ?? string.Empty).Trim();
            return IsCategory(normalized, CategoryGreen, CategoryGreen)
                   || string.Equals(normalized, "绿地", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWaterCategory(string category)
        {
            return IsCategory(category, CategoryWater, CategoryWater);
        }

        private static bool IsPavingCategory(string category)
        {
            return IsCategory(category, CategoryPaving, CategoryPaving);
        }

        private static bool IsSquareCategory(string category)
        {
            return IsCategory(category, CategorySquare, CategorySquare);
        }

        private static bool IsParkingCategory(string category)
        {
            return IsCategory(category, CategoryParking, CategoryParking);
        }

        private static bool IsSlopeCategory(string category)
        {
            return IsCategory(category, CategorySlope, CategorySlope);
        }

        /// <summary>
        /// Copies all four channels, so the outline colour's alpha is kept.
        /// </summary>
        private static SKColor ToSkColor(Color color)
        {
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        /// <summary>
        /// Computes the signed shoelace area, whose sign depends on winding, so callers take the
        /// absolute value. The square (0,0), (2,0), (2,2), (0,2) gives terms 0, 4, 4 and 0, and an
        /// area of 8 / 2 = 4.
        /// </summary>
        private static double ComputePolygonArea(IReadOnlyList<GeometryPoint> points)
        {
            if (points == null || points.Count < 3)
                return 0d;

            double sum = 0d;
            for (int index = 0; index < points.Count; index++)
            {
                GeometryPoint current = points[index];
                GeometryPoint next = points[(index + 1) % points.Count];
                sum += (current.X * next.Y) - (next.X * current.Y);
            }

            return sum / 2d;
        }

        /// <summary>
        /// Folds the name's case-insensitive hash and each coordinate's hash together with
        /// multiply-by-31 and XOR. unchecked lets the products wrap instead of throwing.
        /// </summary>
        private static int BuildStableSeed(string layerName, IReadOnlyList<GeometryPoint> ring)
        {
            unchecked
            {
                int seed = StringComparer.OrdinalIgnoreCase.GetHashCode(layerName ?? string.Empty);
                var normalizedRing = ring ?? Enumerable.Empty<GeometryPoint>();
                foreach (var point in normalizedRing)
                {
                    seed = (seed * 31) ^ point.X.GetHashCode();
                    seed = (seed * 31) ^ point.Y.GetHashCode();
                }

                return seed;
            }
        }

        /// <summary>
        /// Returns false for null input or fewer than three vertices. Points lying exactly on an
        /// edge may be counted either way.
        /// </summary>
        private static bool IsPointInsideRing(GeometryPoint point, IReadOnlyList<GeometryPoint> polygon)
        {
            if (point == null || polygon == null || polygon.Count < 3)
                return false;

            bool inside = false;
            int j = polygon.Count - 1;
            for (int i = 0; i < polygon.Count; i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                // Standard even-odd ray casting; the Y test already excludes horizontal edges, so
                // the denominator is never zero.
                bool intersects = ((pi.Y > point.Y) != (pj.Y > point.Y)) &&
                                  (point.X < (((pj.X - pi.X) * (point.Y - pi.Y)) / (pj.Y - pi.Y)) + pi.X);
                if (intersects)
                    inside = !inside;
                j = i;
            }

            return inside;
        }

        /// <summary>
        /// One output layer in progress. Key deduplicates buckets, DisplayName becomes the PSD
        /// layer and file name, Category sets the sort rank, and Bitmap is the full-canvas drawing
        /// surface disposed by Export.
        /// </summary>
        private sealed class LayerRenderBucket
        {
            public string Key { get; set; }

            public string DisplayName { get; set; }

            public string Category { get; set; }

            public SKBitmap Bitmap { get; set; }
        }

        /// <summary>
        /// Holds the drawing-space extent plus a uniform scale and centring offsets, computed
        /// lazily. Together they map the extent into the canvas with a margin and flip Y.
        /// </summary>
        private sealed class RenderBounds
        {
            public double MinX { get; private set; }

            public double MinY { get; private set; }

            public double MaxX { get; private set; }

            public double MaxY { get; private set; }

            public float Scale { get; private set; }

            public float OffsetX { get; private set; }

            public float OffsetY { get; private set; }

            public static RenderBounds FromBoundary(IReadOnlyList<GeometryPoint> boundary, IReadOnlyList<PlotPolygon> polygons)
            {
                // An export boundary with fewer than three points is ignored and the extent falls
                // back to the outer rings of all plots; with no plots, any boundary points given
                // are used. Holes never widen it.
                IEnumerable<GeometryPoint> sourcePoints = boundary != null && (boundary.Count >= 3 || (polygons.Count == 0 && boundary.Count > 0))
                    ? boundary
                    : polygons.SelectMany(item => PlotPolygon.Normalize(item).OuterRing ?? new List<GeometryPoint>());

                var points = sourcePoints
                    .Where(point => point != null)
                    .ToList();
                // With no usable points the extent defaults to the unit square, so the transform
                // still has a nonzero size.
                if (points.Count == 0)
                {
                    points.Add(new GeometryPoint(0, 0));
                    points.Add(new GeometryPoint(1, 1));
                }

                return new RenderBounds
                {
                    MinX = points.Min(point => point.X),
                    MinY = points.Min(point => point.Y),
                    MaxX = points.Max(point => point.X),
                    MaxY = points.Max(point => point.Y)
                };
            }

            /// <summary>
            /// Maps a drawing point to canvas pixels, treating a null point as (0,0). Y is flipped,
            /// so larger drawing Y appears higher on the canvas.
            /// </summary>
            public SKPoint ToPixel(GeometryPoint point, int canvasWidth, int canvasHeight)
            {
                EnsureTransform(canvasWidth, canvasHeight);
                float x = OffsetX + ((float)((point?.X ?? 0d) - MinX) * Scale);
                float y = canvasHeight - (OffsetY + ((float)((point?.Y ?? 0d) - MinY) * Scale));
                return new SKPoint(x, y);
            }

            /// <summary>
            /// Computes the transform once, on the first ToPixel call, from the canvas size given
            /// then; later calls reuse it. Example: an extent of 100 × 50 on a 1000 × 600 canvas
            /// uses an 8-pixel margin, since the shorter side is not above 800. Then scaleX = 984 /
            /// 100 = 9.84 and scaleY = 584 / 50 = 11.68, so Scale is 9.84 and the offsets 8 and 54
            /// centre the 984 × 492 pixel result.
            /// </summary>
            private void EnsureTransform(int canvasWidth, int canvasHeight)
            {
                if (Scale > 0)
                    return;

                // The 0.000001 floor keeps a zero-width or zero-height extent, such as a single
                // point, from dividing by zero.
                double width = Math.Max(0.000001, MaxX - MinX);
                double height = Math.Max(0.000001, MaxY - MinY);
                float margin = Math.Min(canvasWidth, canvasHeight) > 800 ? 20f : 8f;
                float scaleX = (float)((canvasWidth - (margin * 2f)) / width);
                float scaleY = (float)((canvasHeight - (margin * 2f)) / height);
                Scale = Math.Max(0.0001f, Math.Min(scaleX, scaleY));
                OffsetX = ((canvasWidth - (float)(width * Scale)) / 2f);
                OffsetY = ((canvasHeight - (float)(height * Scale)) / 2f);
            }
        }
    }
}
