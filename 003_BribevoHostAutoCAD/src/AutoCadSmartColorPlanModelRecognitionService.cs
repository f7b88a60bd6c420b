/*
 * Reads the active AutoCAD drawing under one document lock and one transaction. It scans the
 * current space several times and turns entities near a user-picked boundary into parcel polygons,
 * text labels and raw line-layer geometry for a color-plan model. Recognize collects text first,
 * then geometry on line-only layers, then closed area candidates with open road paths stitched
 * into rings, and in centerline mode road polygons offset from centerlines. It then cuts building
 * outlines out of road polygons and numbers every polygon as a parcel row. A category comes from
 * the user's layer mapping or from keyword matches on the layer name, and in one engine mode from
 * text inside the area. LocateParcels does the reverse and turns stored hex handles back into a
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.SmartRender;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// 使用 .NET 扫描和提取 AutoCAD 图纸中的封闭区域、道路线和文字，
    /// 并输出插件确认模型所需的地块多边形、文本、标签和图层数据。
    /// </summary>
    internal sealed class AutoCadSmartColorPlanModelRecognitionService
    {
        /// <summary>
        /// One closed ring found in the drawing before it becomes a PlotPolygonRecord. Area holds
        /// the signed shoelace value, so its sign follows the ring's winding and callers compare
        /// Math.Abs(Area). Handle holds a single entity handle for closed entities, or several
        /// handles joined by commas when AddRoadAreaIfValid built the ring from open road paths.
        /// Holes is always created empty by the builders shown here.
        /// </summary>
        private sealed class CandidateArea
        {
            public string Handle { get; set; }
            public string LayerName { get; set; }
            public string Category { get; set; }
            public List<GeometryPoint> OuterRing { get; set; }
            public List<PlotRing> Holes { get; set; }
            public double Area { get; set; }
            public bool AssignedToOuter { get; set; }
        }

        /// <summary>
        /// Immutable snapshot of one DBText or MText taken during CollectTextTokens; a null text
        /// becomes an empty string so later IndexOf checks never see null.
        /// </summary>
        private sealed class CadTextToken
        {
            public CadTextToken(string text, GeometryPoint position, double height)
            {
                Text = text ?? string.Empty;
                Position = position;
                Height = height;
            }

            public string Text { get; }
            public GeometryPoint Position { get; }
            public double Height { get; }
        }

        /// <summary>
        /// Centerline geometry as plain 2D vertices. The list is mutable because
        /// SnapCenterlineEndpoints writes merged endpoints straight into it before the road outline
        /// is offset.
        /// </summary>
        private sealed class CenterlineCandidate
        {
            public string Handle { get; set; }
            public string LayerName { get; set; }
            public List<Point2d> Vertices { get; set; }
        }

        /// <summary>
        /// Handle to the first or last vertex of a centerline. Reads and writes go through the
        /// owner's shared Vertices list, so moving an endpoint here changes the geometry that
        /// BuildRoadPolygon later offsets. Needs a non-empty vertex list, which holds because only
        /// lines with two or more vertices are collected.
        /// </summary>
        private sealed class CenterlineEndpointRef
        {
            public CenterlineEndpointRef(CenterlineCandidate owner, bool isStart)
            {
                Owner = owner;
                IsStart = isStart;
            }

            public CenterlineCandidate Owner { get; }
            public bool IsStart { get; }
            public Point2d Point => IsStart ? Owner.Vertices[0] : Owner.Vertices[Owner.Vertices.Count - 1];

            public void SetPoint(Point2d point)
            {
                if (IsStart)
                {
                    Owner.Vertices[0] = point;
                }
                else
                {
                    Owner.Vertices[Owner.Vertices.Count - 1] = point;
                }
            }
        }

        /// <summary>
        /// An open road polyline or line waiting to be chained into a closed ring. Points is
        /// mutable because endpoint snapping rewrites its first and last entries in place.
        /// </summary>
        private sealed class OpenPathCandidate
        {
            public string Handle { get; set; }
            public string LayerName { get; set; }
            public string Category { get; set; }
            public List<GeometryPoint> Points { get; set; }
        }

        /// <summary>
        /// Same endpoint handle as CenterlineEndpointRef, but over GeometryPoint lists of open road
        /// paths; SetPoint replaces the list entry, so every later reader of Owner.Points sees the
        /// snapped point.
        /// </summary>
        private sealed class OpenPathEndpointRef
        {
            public OpenPathEndpointRef(OpenPathCandidate owner, bool isStart)
            {
                Owner = owner;
                IsStart = isStart;
            }

            public OpenPathCandidate Owner { get; }
            public bool IsStart { get; }
            public GeometryPoint Point => IsStart ? Owner.Points[0] : Owner.Points[Owner.Points.Count - 1];

            public void SetPoint(GeometryPoint point)
            {
                if (IsStart)
                {
                    Owner.Points[0] = point;
                }
                else
                {
                    Owner.Points[Owner.Points.Count - 1] = point;
                }
            }
        }

        /// <summary>
        /// The user-picked selection boundary held as a closed ring plus its bounding box. Every
        /// collector uses it to keep entities that touch or lie inside the area.
        /// </summary>
        private sealed class BoundaryFrame
        {
            public List<GeometryPoint> Points { get; private set; }
            public Extents2d Extents { get; private set; }

            public static BoundaryFrame Create(IReadOnlyList<GeometryPoint> points)
            {
                // Null points are dropped first, so the three-point minimum below counts only
                // usable vertices.
                var frame = (points ?? new List<GeometryPoint>()).Where(point => point != null).ToList();
                // With fewer than three usable points the frame falls back to the unit square from
                // (0,0) to (1,1), so only entities that reach that tiny area pass the filters.
                if (frame.Count < 3)
                {
                    frame = new List<GeometryPoint>
                    {
                        new GeometryPoint(0, 0),
                        new GeometryPoint(1, 0),
                        new GeometryPoint(1, 1),
                        new GeometryPoint(0, 1)
                    };
                }
                else if (!SamePoint(frame[0], frame[frame.Count - 1]))
                {
                    frame.Add(new GeometryPoint(frame[0].X, frame[0].Y));
                }

                // Extents are computed once here so that Contains can reject far points with four
                // comparisons before running the polygon ray cast.
                return new BoundaryFrame
                {
                    Points = frame,
                    Extents = new Extents2d(
                        new Point2d(frame.Min(item => item.X), frame.Min(item => item.Y)),
                        new Point2d(frame.Max(item => item.X), frame.Max(item => item.Y)))
                };
            }

            /// <summary>
            /// 判断点是否落在选定边界框内，用于过滤边界外的实体。
            /// </summary>
            public bool Contains(GeometryPoint point)
            {
                // The box test is a cheap pre-filter. The even-odd ray cast then decides
                // containment for concave frames, where a point can sit inside the box but outside
                // the ring.
                return point != null
                       && point.X >= Extents.MinPoint.X
                       && point.X <= Extents.MaxPoint.X
                       && point.Y >= Extents.MinPoint.Y
                       && point.Y <= Extents.MaxPoint.Y
                       && IsPointInPolygon(point, Points);
            }

            /// <summary>
            /// 判断实体折线是否有点落在边界内，或与边界环发生相交。
            /// </summary>
            public bool Intersects(IEnumerable<GeometryPoint> points)
            {
                // A path with no non-null points never intersects.
                var source = (points ?? Enumerable.Empty<GeometryPoint>()).Where(point => point != null).ToList();
                if (source.Count == 0)
                {
                    return false;
                }

                // If any vertex lies inside the frame, the whole path counts as intersecting and
                // no segment tests are run.
                if (source.Any(Contains))
                {
                    return true;
                }

                // A single point outside the frame cannot cross it, and a frame of fewer than two
                // points has no edges to test.
                if (source.Count < 2 || Points == null || Points.Count < 2)
                {
                    return false;
                }

                // Every path segment is tested against every frame edge, so the cost is segments
                // times edges. This catches paths whose vertices all lie outside, for example a
                // line from (-5,0.5) to (5,0.5) across the unit square fallback frame.
                for (var index = 1; index < source.Count; index++)
                {
                    var first = source[index - 1];
                    var second = source[index];
                    for (var boundaryIndex = 1; boundaryIndex < Points.Count; boundaryIndex++)
                    {
                        if (SegmentsIntersect(first, second, Points[boundaryIndex - 1], Points[boundaryIndex]))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// Overload for centerline vertices; it converts Point2d to GeometryPoint and reuses
            /// the same inside-or-crossing rules.
            /// </summary>
            public bool Intersects(IEnumerable<Point2d> points)
            {
                var source = (points ?? Enumerable.Empty<Point2d>())
                    .Select(point => new GeometryPoint(point.X, point.Y))
                    .ToList();
                return Intersects(source);
            }
        }

        /// <summary>
        /// 锁定当前图纸后执行识别，并将全部 AutoCAD 数据访问集中在同一事务中。
        /// </summary>
        public AutoCadSmartColorPlanRecognitionResult Recognize(
            AutoCadSmartColorPlanModelService.ColorPlanModelState state,
            IReadOnlyList<GeometryPoint> boundaryPoints)
        {
            // The state is normalized before any setting is read, so every later use of the mode
            // strings, tolerances and mapping rows sees the normalized values.
            var normalizedState = AutoCadSmartColorPlanModelService.ColorPlanModelState.Normalize(state);
            var result = new AutoCadSmartColorPlanRecognitionResult();
            // Without an active document nothing is scanned, and the caller receives an empty
            // result that carries only this message.
            var document = AcadApp.DocumentManager.MdiActiveDocument;
            if (document == null || document.Database == null)
            {
                result.Messages.Add("未找到活动图纸。");
                return result;
            }

            // The frame is built before the lock; missing or degenerate boundary points fall back
            // to the unit square inside BoundaryFrame.Create.
            var boundary = BoundaryFrame.Create(boundaryPoints);
            // The layer-to-category map is built once and shared by every scan below, so all
            // collectors classify a given layer the same way.
            var categoryByLayer = BuildLayerCategoryMap(normalizedState.LayerMappings);

            // The lock and the one transaction cover every scan, so all collectors read the same
            // database state and open objects through the same transaction.
            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // CurrentSpaceId is whichever space is current, so recognition works on the
                    // space the user is viewing; if it cannot be read as a BlockTableRecord the
                    // method stops with a message.
                    var currentSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                    if (currentSpace == null)
                    {
                        result.Messages.Add("未能读取当前空间。");
                        return result;
                    }

                    // Text is collected first because CollectAreaCandidates needs the tokens to
                    // guess categories for unmapped areas in the BPOLY mode.
                    var textTokens = CollectTextTokens(currentSpace, transaction, boundary, normalizedState.IgnoreFrozenLayers);
                    result.TextLabels = textTokens.Select(item => new SmartColorPlanTextLabel
                    {
                        Text = item.Text,
                        Position = item.Position,
                        Height = item.Height
                    }).ToList();

                    // Entities on layers whose names match IsLineOnlyLayerName are returned as raw
                    // line geometry in LayerGeometries and do not become parcels here.
                    var cadLayerGeometries = CollectCadLayerGeometries(currentSpace, transaction, boundary, normalizedState, categoryByLayer, result.Messages);
                    var candidates = CollectAreaCandidates(currentSpace, transaction, boundary, normalizedState, categoryByLayer, textTokens, result.Messages);
                    // In centerline mode the offset road polygons are added before the area
                    // polygons, so they take the first indices and the lowest "地块-" numbers in
                    // BuildParcelRows.
                    if (string.Equals(normalizedState.RecognitionEngineMode, "道路中心线模式", StringComparison.OrdinalIgnoreCase))
                    {
                        var roadPolygons = CollectRoadPolygonsFromCenterlines(currentSpace, transaction, boundary, normalizedState, categoryByLayer, result.Messages);
                        result.PlotPolygons.AddRange(roadPolygons);
                    }
                    // Area polygons come back sorted by descending absolute area and are appended
                    // in that order after any road polygons.
                    var areaPolygons = BuildAreaPolygons(candidates);
                    foreach (var item in areaPolygons)
                    {
                        result.PlotPolygons.Add(item);
                    }
                    // Cutting runs after both sources are merged, so building outlines from area
                    // candidates become holes in road polygons from either the centerline or the
                    // area path.
                    CutRoadPolygonsByBuildings(result.PlotPolygons);

                    result.LayerGeometries = cadLayerGeometries;
                    // Nothing is written, but committing ends the transaction normally rather than
                    // aborting it.
                    transaction.Commit();
                }
            }

            // Parcel rows are built after the lock is released because they only read the
            // in-memory result; each row's PolygonIndex matches the polygon's position in
            // PlotPolygons.
            BuildParcelRows(result);
            result.Messages.Add("识别完成，地块数量: " + result.PlotPolygons.Count.ToString(CultureInfo.InvariantCulture));
            // UnrecognizedCount is only incremented inside BuildParcelRows, so this message
            // reflects the rows just built.
            if (result.UnrecognizedCount > 0)
            {
                result.Messages.Add("未识别地块: " + result.UnrecognizedCount.ToString(CultureInfo.InvariantCulture));
            }

            return result;
        }

        /// <summary>
        /// 将模型中保存的图纸句柄转换为当前图纸对象 ID，并选中这些地块在图纸中对应的实体。
        /// </summary>
        public void LocateParcels(IReadOnlyList<AutoCadSmartColorPlanModelService.ParcelResultRow> rows)
        {
            var document = AcadApp.DocumentManager.MdiActiveDocument;
            if (document == null || document.Editor == null || document.Database == null)
            {
                return;
            }

            // Object ids are collected inside the transaction, but the selection is made after it
            // ends.
            var ids = new List<ObjectId>();
            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // A null rows list or a null SourceHandles list is treated as empty, so the
                    // method does nothing rather than throw.
                    foreach (var row in rows ?? Enumerable.Empty<AutoCadSmartColorPlanModelService.ParcelResultRow>())
                    {
                        foreach (var handleText in row.SourceHandles ?? new List<string>())
                        {
                            if (string.IsNullOrWhiteSpace(handleText))
                            {
                                continue;
                            }

                            try
                            {
                                // Handles are parsed as base-16 text, the form Handle.ToString
                                // produces; for example "2F" becomes handle 47. Any exception from
                                // parsing or lookup is swallowed, so a bad handle skips only
                                // itself and the remaining handles are still resolved.
                                var handle = new Handle(Convert.ToInt64(handleText, 16));
                                var id = document.Database.GetObjectId(false, handle, 0);
                                // Null and erased ids are excluded so the selection only contains
                                // live entities.
                                if (!id.IsNull && !id.IsErased)
                                {
                                    ids.Add(id);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    transaction.Commit();
                }
            }

            if (ids.Count > 0)
            {
                // Distinct removes ids listed by more than one row. The implied (pick-first)
                // selection highlights the entities and Regen redraws the view.
                document.Editor.SetImpliedSelection(ids.Distinct().ToArray());
                document.Editor.Regen();
            }
        }

        /// <summary>
        /// Turns each road-centerline entity into a road outline of fixed width. It collects
        /// qualifying Line and Polyline centerlines, snaps nearby endpoints of different
        /// centerlines together, then offsets each one by half the road width on both sides. It
        /// returns one record per centerline that produced a valid ring and reports each failure by
        /// handle in messages.
        /// </summary>
        private static List<PlotPolygonRecord> CollectRoadPolygonsFromCenterlines(
            BlockTableRecord currentSpace,
            Transaction transaction,
            BoundaryFrame boundary,
            AutoCadSmartColorPlanModelService.ColorPlanModelState state,
            Dictionary<string, string> categoryByLayer,
            List<string> messages)
        {
            var centerlines = new List<CenterlineCandidate>();
            foreach (ObjectId id in currentSpace)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                // Frozen or off layers are skipped only when IgnoreFrozenLayers is set.
                if (entity == null || entity.IsErased || IsHiddenByLayer(entity, transaction, state.IgnoreFrozenLayers))
                {
                    continue;
                }

                // Line-only layers are excluded even when their mapping says centerline, so
                // boundary-type layers never produce roads.
                if (IsLineOnlyLayerName(entity.Layer))
                {
                    continue;
                }

                // Only entities whose resolved category is exactly "道路中心线" are used; other road
                // categories go through the area and open-path scans instead.
                var category = GetCategoryForEntity(entity, categoryByLayer);
                if (!string.Equals(category, "道路中心线", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // GetCenterlineVertices returns points only for Line and Polyline; arcs, splines
                // and other curves come back empty and are dropped by the count check.
                var vertices = GetCenterlineVertices(entity);
                if (vertices.Count < 2 || !boundary.Intersects(vertices))
                {
                    continue;
                }

                centerlines.Add(new CenterlineCandidate
                {
                    Handle = entity.Handle.ToString(),
                    LayerName = entity.Layer,
                    Vertices = vertices
                });
            }

            // Snapping happens before offsetting so that centerlines meeting at a junction share
            // an exact endpoint and their outlines start and end at the same spot.
            SnapCenterlineEndpoints(centerlines, (double)state.CenterlineIntersectionToleranceMeters);
            // Half the road width, never below 0.01; for example RoadWidthMeters 7 gives 3.5, and
            // a width of 0 gives 0.01 so the offset never degenerates to zero.
            var halfWidth = Math.Max(0.01, (double)state.RoadWidthMeters / 2.0);
            var result = new List<PlotPolygonRecord>();
            foreach (var centerline in centerlines)
            {
                // A null polygon or a ring of fewer than three points counts as a failure, and the
                // centerline's handle is reported.
                var polygon = BuildRoadPolygon(centerline, halfWidth, messages);
                if (polygon == null || polygon.OuterRing == null || polygon.OuterRing.Count < 3)
                {
                    messages.Add("道路中心线生成失败: " + centerline.Handle);
                    continue;
                }

                result.Add(new PlotPolygonRecord
                {
                    Polygon = polygon,
                    SourceHandles = new List<string> { centerline.Handle },
                    LayerName = centerline.LayerName
                });
            }

            messages.Add("道路中心线识别完成，生成道路数量: " + result.Count.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        /// <summary>
        /// Builds a temporary, database-free polyline from the centerline vertices with zero
        /// bulges, so any arcs in the source are flattened to straight segments. It offsets the
        /// polyline by plus and minus halfWidth and joins the two offset curves into one outline.
        /// It returns null when an offset is missing, too short or encloses almost no area, and
        /// turns an offset exception into a message.
        /// </summary>
        private static PlotPolygon BuildRoadPolygon(CenterlineCandidate candidate, double halfWidth, List<string> messages)
        {
            using (var polyline = new Polyline())
            {
                for (var i = 0; i < candidate.Vertices.Count; i++)
                {
                    polyline.AddVertexAt(i, candidate.Vertices[i], 0, 0, 0);
                }

                // The polyline is kept open so each offset is a single side curve, not a closed
                // loop around the path.
                polyline.Closed = false;
                try
                {
                    // The positive and negative distances put the two curves on opposite sides of
                    // the path; which side each lands on depends on the vertex direction, and the
                    // ring below works either way.
                    var leftOffset = polyline.GetOffsetCurves(halfWidth);
                    var rightOffset = polyline.GetOffsetCurves(-halfWidth);
                    using (leftOffset)
                    using (rightOffset)
                    {
                        // When an offset splits into several curves only the first one is used.
                        var left = leftOffset.OfType<Curve>().FirstOrDefault();
                        var right = rightOffset.OfType<Curve>().FirstOrDefault();
                        if (left == null || right == null)
                        {
                            return null;
                        }

                        using (left)
                        using (right)
                        {
                            // The offsets come back as Polylines or other curves; SampleCurve
                            // turns Polyline, Line and Arc into points and returns nothing for
                            // other curve types, which fails the count check.
                            var leftLine = SampleCurve(left, false);
                            var rightLine = SampleCurve(right, false);
                            if (leftLine.Count < 2 || rightLine.Count < 2)
                            {
                                return null;
                            }

                            // Walking one side forward and the other side backward makes a single
                            // loop. For centerline (0,0)-(10,0) with halfWidth 2 the ring is
                            // (0,2),(10,2),(10,-2),(0,-2) or its mirror, area magnitude 40. The
                            // first point is not repeated at the end; ComputeArea wraps with a
                            // modulo, so the area is still correct.
                            var ring = leftLine
                                .Concat(rightLine.AsEnumerable().Reverse())
                                .ToList();
                            // At least two points per side are required, and an area below 1e-6 in
                            // magnitude rejects outlines that collapsed onto the path.
                            if (ring.Count < 4 || Math.Abs(ComputeArea(ring)) < 0.000001)
                            {
                                return null;
                            }

                            return new PlotPolygon
                            {
                                PlotType = "道路",
                                LayerName = candidate.LayerName,
                                OuterRing = ring,
                                Holes = new List<PlotRing>()
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    messages.Add("道路偏移失败 " + candidate.Handle + ": " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Pulls nearby ends of different centerlines onto a shared midpoint. Each endpoint, in
        /// list order, finds the closest endpoint of another centerline within tolerance, and both
        /// are moved to their average. Endpoints already moved are read at their new positions, so
        /// the result depends on list order. For example, ends at (0,0) and (0.4,0) with tolerance
        /// 0.5 both become (0.2,0).
        /// </summary>
        private static void SnapCenterlineEndpoints(List<CenterlineCandidate> centerlines, double tolerance)
        {
            // With fewer than two centerlines, or a tolerance of zero or less, nothing is snapped.
            if (centerlines.Count < 2 || tolerance <= 0)
            {
                return;
            }

            var endpoints = new List<CenterlineEndpointRef>();
            foreach (var centerline in centerlines)
            {
                endpoints.Add(new CenterlineEndpointRef(centerline, true));
                endpoints.Add(new CenterlineEndpointRef(centerline, false));
            }

            foreach (var endpoint in endpoints)
            {
                CenterlineEndpointRef best = null;
                // Starting the best distance at the tolerance caps the search, and the <= test
                // below makes the cap inclusive; on equal distances the later candidate wins.
                var bestDistance = tolerance;
                foreach (var candidate in endpoints)
                {
                    // The two ends of the same centerline are never snapped together, which keeps
                    // a short line from collapsing to a point.
                    if (ReferenceEquals(endpoint, candidate) || ReferenceEquals(endpoint.Owner, candidate.Owner))
                    {
                        continue;
                    }

                    var distance = endpoint.Point.GetDistanceTo(candidate.Point);
                    if (distance <= bestDistance)
                    {
                        bestDistance = distance;
                        best = candidate;
                    }
                }

                if (best != null)
                {
                    var merged = new Point2d(
                        (endpoint.Point.X + best.Point.X) / 2.0,
                        (endpoint.Point.Y + best.Point.Y) / 2.0);
                    endpoint.SetPoint(merged);
                    best.SetPoint(merged);
                }
            }
        }

        /// <summary>
        /// Collects closed parcel candidates from every visible entity that is not a temporary
        /// preview and not a centerline. Each one must touch the boundary and meet the minimum
        /// area. It then appends rings stitched from open road paths, so the result is closed
        /// candidates first and stitched roads after them.
        /// </summary>
        private static List<CandidateArea> CollectAreaCandidates(
            BlockTableRecord currentSpace,
            Transaction transaction,
            BoundaryFrame boundary,
            AutoCadSmartColorPlanModelService.ColorPlanModelState state,
            Dictionary<string, string> categoryByLayer,
            List<CadTextToken> textTokens,
            List<string> messages)
        {
            var result = new List<CandidateArea>();
            foreach (ObjectId id in currentSpace)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                // Temporary preview entities drawn by the interaction service are skipped so
                // earlier previews are not recognized as parcels.
                if (entity == null || entity.IsErased || IsHiddenByLayer(entity, transaction, state.IgnoreFrozenLayers)
                    || AutoCadSmartColorPlanModelCadInteractionService.IsTemporaryPreview(entity))
                {
                    continue;
                }

                var category = GetCategoryForEntity(entity, categoryByLayer);
                // Centerline-category entities are left to the centerline pass and never become
                // area candidates.
                if (!string.Equals(category, "道路中心线", StringComparison.OrdinalIgnoreCase))
                {
                    // The closure tolerance is at least 1 drawing unit; for example a tolerance
                    // setting of 0.3 becomes 1.0, while 2.5 stays 2.5.
                    var candidate = TryBuildCandidateArea(
                        entity,
                        category,
                        Math.Max(1.0, (double)state.CenterlineIntersectionToleranceMeters));
                    if (candidate != null)
                    {
                        // A candidate is kept when its ring touches the boundary and its absolute
                        // area is not below the minimum; an area exactly equal to
                        // MinimumParcelAreaSquareMeters passes.
                        if (boundary.Intersects(candidate.OuterRing)
                            && !(Math.Abs(candidate.Area) < (double)state.MinimumParcelAreaSquareMeters))
                        {
                            // Only in "全域 BPOLY 自动构面模式" with PreferTextInsideParcel does an area
                            // categorized "忽略" take a category from text inside it; in other modes
                            // it stays "忽略" and is counted as unrecognized later.
                            if (string.Equals(state.RecognitionEngineMode, "全域 BPOLY 自动构面模式", StringComparison.OrdinalIgnoreCase)
                                && string.Equals(candidate.Category, "忽略", StringComparison.OrdinalIgnoreCase)
                                && state.PreferTextInsideParcel)
                            {
                                candidate.Category = GuessCategoryFromTexts(candidate, textTokens);
                            }

                            result.Add(candidate);
                        }
                    }
                }
            }

            messages.Add("闭合地块候选数量: " + result.Count.ToString(CultureInfo.InvariantCulture));
            // Open road paths are handled in a separate scan and appended after the closed
            // candidates, so their areas come after the closed ones in the list given to
            // BuildAreaPolygons.
            result.AddRange(BuildOpenRoadAreas(currentSpace, transaction, boundary, state, categoryByLayer, messages));
            return result;
        }

        /// <summary>
        /// Finds open road-category entities that cannot be closed on their own, snaps their
        /// endpoints per layer, and chains or pairs them into closed road rings. Only paths on the
        /// same layer are ever combined, and the method reports how many rings it built.
        /// </summary>
        private static List<CandidateArea> BuildOpenRoadAreas(
            BlockTableRecord currentSpace,
            Transaction transaction,
            BoundaryFrame boundary,
            AutoCadSmartColorPlanModelService.ColorPlanModelState state,
            Dictionary<string, string> categoryByLayer,
            List<string> messages)
        {
            var openPaths = new List<OpenPathCandidate>();
            foreach (ObjectId id in currentSpace)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (entity == null || entity.IsErased || IsHiddenByLayer(entity, transaction, state.IgnoreFrozenLayers))
                {
                    continue;
                }

                var category = GetCategoryForEntity(entity, categoryByLayer);
                // Skipped when the category is not exactly "道路", when the entity is already
                // closed, or when TryBuildCandidateArea can close it by itself; this leaves only
                // open paths that need stitching.
                if (!string.Equals(category, "道路", StringComparison.OrdinalIgnoreCase) || IsClosedEntity(entity)
                    || TryBuildCandidateArea(entity, category, Math.Max(1.0, (double)state.CenterlineIntersectionToleranceMeters)) != null)
                {
                    continue;
                }

                // GetEntityGeometryPoints yields points for Polyline, Line, Arc and Circle only,
                // so other open curves never take part in stitching.
                var points = GetEntityGeometryPoints(entity);
                if (points.Count < 2 || !boundary.Intersects(points))
                {
                    continue;
                }

                openPaths.Add(new OpenPathCandidate
                {
                    Handle = entity.Handle.ToString(),
                    LayerName = entity.Layer,
                    Category = category,
                    Points = points
                });
            }

            // The stitching tolerance is the largest of 1, the centerline tolerance, and 35% of
            // the road width. For example, tolerance 0.5 and road width 8 give max(1, 0.5, 2.8) =
            // 2.8.
            var tolerance = Math.Max(1.0, (double)state.CenterlineIntersectionToleranceMeters);
            tolerance = Math.Max(tolerance, Math.Max(1.0, (double)state.RoadWidthMeters * 0.35));
            var result = new List<CandidateArea>();
            // Grouping uses case-insensitive layer names, so "Road" and "ROAD" form one group, and
            // paths on different layers are never joined.
            foreach (var group in openPaths.GroupBy(item => item.LayerName ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                var layerPaths = group.ToList();
                // Endpoints are snapped within the layer group before chaining, so TryAppendPath
                // then sees near-coincident ends as shared points.
                SnapOpenRoadPathEndpoints(layerPaths, tolerance);
                result.AddRange(BuildOpenRoadAreasForLayer(
                    layerPaths,
                    tolerance,
                    (double)state.MinimumParcelAreaSquareMeters,
                    (double)state.RoadWidthMeters));
            }

            if (result.Count > 0)
            {
                messages.Add("开放道路线自动闭合面数量: " + result.Count.ToString(CultureInfo.InvariantCulture));
            }

            return result;
        }

        /// <summary>
        /// Greedily turns a layer's open road paths into closed rings. Each seed path is extended
        /// from its end by any path whose end touches, and if the ring still is not closed it is
        /// paired with a roughly parallel path or closed across a small gap. A seed for which none
        /// of these works is dropped together with every path chained onto it.
        /// </summary>
        private static List<CandidateArea> BuildOpenRoadAreasForLayer(
            List<OpenPathCandidate> paths,
            double tolerance,
            double minimumArea,
            double roadWidthMeters)
        {
            var result = new List<CandidateArea>();
            // A copy is taken so that removing used paths does not change the caller's list.
            var remaining = paths == null ? new List<OpenPathCandidate>() : paths.ToList();
            while (remaining.Count > 0)
            {
                var seed = remaining[0];
                remaining.RemoveAt(0);
                // The seed's points are copied so that growing the ring does not modify the seed
                // path's own list.
                var workingRing = seed.Points.Select(point => new GeometryPoint(point.X, point.Y)).ToList();
                var handles = new List<string> { seed.Handle };
                var grewRing = true;
                // Growth stops when the ring's ends meet within tolerance, when a full pass adds
                // nothing, or when no paths remain. Only the ring's last point is extended, so a
                // path that touches only the ring's start is not joined here.
                while (grewRing && remaining.Count > 0 && !SamePointWithin(workingRing[0], workingRing[workingRing.Count - 1], tolerance))
                {
                    grewRing = false;
                    // The first path that attaches wins, and the scan restarts from the start of
                    // the list with the new ring end.
                    for (var index = 0; index < remaining.Count; index++)
                    {
                        var nextPath = remaining[index];
                        if (!TryAppendPath(workingRing, nextPath.Points, tolerance))
                        {
                            continue;
                        }

                        handles.Add(nextPath.Handle);
                        remaining.RemoveAt(index);
                        grewRing = true;
                        break;
                    }
                }

                // A ring whose ends meet within tolerance is finished; AddRoadAreaIfValid appends
                // an exact copy of the first point when the ends are not identical.
                if (SamePointWithin(workingRing[0], workingRing[workingRing.Count - 1], tolerance))
                {
                    AddRoadAreaIfValid(result, seed.LayerName, seed.Category, workingRing, handles, minimumArea);
                    continue;
                }

                // The pair is checked against the chained workingRing, and every handle on the
                // ring plus the partner ends up in pairHandles.
                var ringPath = new OpenPathCandidate { Handle = seed.Handle, LayerName = seed.LayerName, Category = seed.Category, Points = workingRing };
                var closingPath = FindBestOpenRoadPair(ringPath, remaining);
                if (closingPath != null)
                {
                    remaining.Remove(closingPath);
                    // The partner is walked in whichever direction gives shorter connecting edges,
                    // and the ring is closed with a copy of its first point.
                    var ring = BuildPairedRoadRing(workingRing, closingPath.Points);
                    var pairHandles = handles.Concat(new[] { closingPath.Handle }).ToList();
                    AddRoadAreaIfValid(result, seed.LayerName, seed.Category, ring, pairHandles, minimumArea);
                    continue;
                }

                // As a last resort the gap between the ring's own ends is bridged if it is small
                // and the closed ring does not cross itself; otherwise nothing is added for this
                // seed.
                if (TryCloseRoadRing(workingRing, tolerance, roadWidthMeters))
                {
                    AddRoadAreaIfValid(result, seed.LayerName, seed.Category, workingRing, handles, minimumArea);
                }
            }

            return result;
        }

        /// <summary>
        /// Appends nextPath to the end of ring when either end of nextPath lies within tolerance of
        /// the ring's last point, reversing nextPath when its end is the one that touches. The
        /// touching point of nextPath is skipped so the ring keeps its own end. For example, with
        /// ring end (10,0) and tolerance 1, a path (10,5),(10.2,0) is reversed and only (10,5) is
        /// appended.
        /// </summary>
        private static bool TryAppendPath(List<GeometryPoint> ring, List<GeometryPoint> nextPath, double tolerance)
        {
            if (ring == null || ring.Count == 0 || nextPath == null || nextPath.Count == 0)
            {
                return false;
            }

            var ringEnd = ring[ring.Count - 1];
            var nextStart = nextPath[0];
            var nextEnd = nextPath[nextPath.Count - 1];
            if (SamePointWithin(ringEnd, nextStart, tolerance))
            {
                ring.AddRange(nextPath.Skip(1).Select(point => new GeometryPoint(point.X, point.Y)));
                return true;
            }

            if (SamePointWithin(ringEnd, nextEnd, tolerance))
            {
                ring.AddRange(nextPath.AsEnumerable().Reverse().Skip(1).Select(point => new GeometryPoint(point.X, point.Y)));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Among candidates with at least two points that AreLikelyRoadPair accepts, returns the
        /// one with the lowest closure cost, or null. OrderBy is stable, so on equal cost the
        /// earlier candidate in the list is chosen.
        /// </summary>
        private static OpenPathCandidate FindBestOpenRoadPair(OpenPathCandidate seed, List<OpenPathCandidate> candidates)
        {
            if (seed == null || seed.Points == null || seed.Points.Count < 2 || candidates == null || candidates.Count == 0)
            {
                return null;
            }

            return candidates
                .Where(item => item.Points != null && item.Points.Count >= 2)
                .Where(item => AreLikelyRoadPair(seed.Points, item.Points))
                .OrderBy(item => GetPairClosureCost(seed.Points, item.Points))
                .FirstOrDefault();
        }

        /// <summary>
        /// Treats two paths as likely opposite edges of one road when their lengths differ by at
        /// most a factor of 2.5 and their start-to-end directions are within 30 degrees, in either
        /// orientation. Only the chord direction is compared, not the shape between the ends.
        /// </summary>
        private static bool AreLikelyRoadPair(List<GeometryPoint> first, List<GeometryPoint> second)
        {
            if (first == null || second == null || first.Count < 2 || second.Count < 2)
            {
                return false;
            }

            var firstLength = GetPathLength(first);
            var secondLength = GetPathLength(second);
            // Zero-length paths are rejected here, which also keeps the ratio below from dividing
            // by zero.
            if (firstLength <= 0.000001 || secondLength <= 0.000001)
            {
                return false;
            }

            // For example, lengths 100 and 40 give a ratio of exactly 2.5 and pass, while 100 and
            // 39 give about 2.56 and fail.
            var lengthRatio = firstLength > secondLength ? firstLength / secondLength : secondLength / firstLength;
            if (lengthRatio > 2.5)
            {
                return false;
            }

            // A path that returns to its start has no chord direction, so NormalizeVector returns
            // null and the pair is rejected.
            var firstDirection = NormalizeVector(first[0], first[first.Count - 1]);
            var secondDirection = NormalizeVector(second[0], second[second.Count - 1]);
            if (firstDirection == null || secondDirection == null)
            {
                return false;
            }

            // The absolute dot product ignores orientation, so antiparallel paths also match; cos
            // 30° is about 0.866.
            var dot = Math.Abs(firstDirection.X * secondDirection.X + firstDirection.Y * secondDirection.Y);
            return dot >= Math.Cos(30.0 * Math.PI / 180.0);
        }

        /// <summary>
        /// Sum of segment lengths; fewer than two points gives 0.
        /// </summary>
        private static double GetPathLength(List<GeometryPoint> points)
        {
            if (points == null || points.Count < 2)
            {
                return 0;
            }

            double length = 0;
            for (var index = 1; index < points.Count; index++)
            {
                length += Distance(points[index - 1], points[index]);
            }

            return length;
        }

        /// <summary>
        /// Unit vector from start to end, carried in a GeometryPoint; returns null when the points
        /// are closer than 1e-9.
        /// </summary>
        private static GeometryPoint NormalizeVector(GeometryPoint start, GeometryPoint end)
        {
            var length = Distance(start, end);
            if (length <= 0.000000001)
            {
                return null;
            }

            return new GeometryPoint((end.X - start.X) / length, (end.Y - start.Y) / length);
        }

        /// <summary>
        /// Total length of the two edges needed to join the paths into a loop, taking the cheaper
        /// orientation. For first (0,0)→(100,0) and second (0,10)→(100,10) the direct cost is about
        /// 100.5 + 100.5 = 201 and the reversed cost is 10 + 10 = 20, so the result is 20.
        /// </summary>
        private static double GetPairClosureCost(List<GeometryPoint> first, List<GeometryPoint> second)
        {
            var firstStart = first[0];
            var firstEnd = first[first.Count - 1];
            var secondStart = second[0];
            var secondEnd = second[second.Count - 1];
            var directCost = Distance(firstStart, secondEnd) + Distance(firstEnd, secondStart);
            var reversedCost = Distance(firstStart, secondStart) + Distance(firstEnd, secondEnd);
            return Math.Min(directCost, reversedCost);
        }

        /// <summary>
        /// Joins two paths into one closed ring using the same two costs as GetPairClosureCost. It
        /// keeps second as is when its start follows first's end, and reverses it otherwise. With
        /// the example from GetPairClosureCost, second is reversed, giving
        /// (0,0),(100,0),(100,10),(0,10) and then the closing (0,0).
        /// </summary>
        private static List<GeometryPoint> BuildPairedRoadRing(List<GeometryPoint> first, List<GeometryPoint> second)
        {
            var firstStart = first[0];
            var firstEnd = first[first.Count - 1];
            var secondStart = second[0];
            var secondEnd = second[second.Count - 1];
            var directCost = Distance(firstEnd, secondStart) + Distance(firstStart, secondEnd);
            var reversedCost = Distance(firstEnd, secondEnd) + Distance(firstStart, secondStart);
            // Both inputs are copied point by point, so the returned ring shares no point objects
            // with either path.
            var ring = first.Select(point => new GeometryPoint(point.X, point.Y)).ToList();
            var skipped = directCost <= reversedCost
                ? second.Select(point => new GeometryPoint(point.X, point.Y))
                : second.AsEnumerable().Reverse().Select(point => new GeometryPoint(point.X, point.Y));
            ring.AddRange(skipped);
            if (!SamePoint(ring[0], ring[ring.Count - 1]))
            {
                ring.Add(new GeometryPoint(ring[0].X, ring[0].Y));
            }

            return ring;
        }

        /// <summary>
        /// Closes an open ring in place when its ends are within tolerance, or when the gap is
        /// small enough and the closed result does not cross itself. It returns false and leaves
        /// the ring untouched otherwise.
        /// </summary>
        private static bool TryCloseRoadRing(List<GeometryPoint> ring, double tolerance, double roadWidthMeters)
        {
            if (ring == null || ring.Count < 3)
            {
                return false;
            }

            // Ends within tolerance are closed without further checks; CloseRing only appends when
            // the ends are not already identical.
            if (SamePointWithin(ring[0], ring[ring.Count - 1], tolerance))
            {
                CloseRing(ring);
                return true;
            }

            var gap = Distance(ring[0], ring[ring.Count - 1]);
            // The allowed gap is the largest of twice the tolerance, 75% of the road width, and 1.
            // For example, tolerance 2.8 and width 8 give max(5.6, 6, 1) = 6.
            var maxGapTolerance = Math.Max(Math.Max(tolerance * 2.0, roadWidthMeters * 0.75), 1.0);
            if (gap > maxGapTolerance)
            {
                return false;
            }

            // The self-intersection test runs on a closed copy, so the ring is only changed once
            // closing is known to be valid.
            var candidate = ring.Select(point => new GeometryPoint(point.X, point.Y)).ToList();
            candidate.Add(new GeometryPoint(candidate[0].X, candidate[0].Y));
            if (HasSelfIntersection(candidate))
            {
                return false;
            }

            ring.Add(new GeometryPoint(ring[0].X, ring[0].Y));
            return true;
        }

        /// <summary>
        /// Same midpoint snapping as SnapCenterlineEndpoints, applied to open road paths of one
        /// layer. Paths with fewer than two points get no endpoint refs, the snap is processed in
        /// list order with inclusive tolerance, and both snapped ends are rewritten in their
        /// owners' point lists.
        /// </summary>
        private static void SnapOpenRoadPathEndpoints(List<OpenPathCandidate> paths, double tolerance)
        {
            if (paths == null || paths.Count < 2 || tolerance <= 0)
            {
                return;
            }

            var endpoints = new List<OpenPathEndpointRef>();
            foreach (var path in paths)
            {
                if (path?.Points == null || path.Points.Count < 2)
                {
                    continue;
                }

                endpoints.Add(new OpenPathEndpointRef(path, true));
                endpoints.Add(new OpenPathEndpointRef(path, false));
            }

            foreach (var endpoint in endpoints)
            {
                OpenPathEndpointRef best = null;
                var bestDistance = tolerance;
                foreach (var candidate in endpoints)
                {
                    if (ReferenceEquals(endpoint, candidate) || ReferenceEquals(endpoint.Owner, candidate.Owner))
                    {
                        continue;
                    }

                    var distance = Distance(endpoint.Point, candidate.Point);
                    if (distance <= bestDistance)
                    {
                        bestDistance = distance;
                        best = candidate;
                    }
                }

                if (best != null)
                {
                    var merged = new GeometryPoint(
                        (endpoint.Point.X + best.Point.X) / 2.0,
                        (endpoint.Point.Y + best.Point.Y) / 2.0);
                    endpoint.SetPoint(merged);
                    best.SetPoint(merged);
                }
            }
        }

        /// <summary>
        /// Last gate for stitched road rings. It needs four or more points, closes the ring if
        /// needed, rejects rings that cross themselves, and requires the absolute area to reach the
        /// minimum, never below 1e-6. The ring list itself is changed when a closing point is
        /// appended, and the handles become one comma-joined Handle string.
        /// </summary>
        private static void AddRoadAreaIfValid(
            List<CandidateArea> result,
            string layerName,
            string category,
            List<GeometryPoint> ring,
            List<string> handles,
            double minimumArea)
        {
            if (ring == null || ring.Count < 4)
            {
                return;
            }

            if (!SamePoint(ring[0], ring[ring.Count - 1]))
            {
                ring.Add(new GeometryPoint(ring[0].X, ring[0].Y));
            }

            if (HasSelfIntersection(ring))
            {
                return;
            }

            var area = ComputeArea(ring);
            if (Math.Abs(area) < Math.Max(0.000001, minimumArea))
            {
                return;
            }

            result.Add(new CandidateArea
            {
                Handle = string.Join(",", handles ?? new List<string>()),
                LayerName = layerName,
                Category = category,
                OuterRing = ring,
                Holes = new List<PlotRing>(),
                Area = area
            });
        }

        /// <summary>
        /// Gathers visible entities on line-only layers that reach the boundary as plain point
        /// lists with their resolved category and closed flag. These feed LayerGeometries rather
        /// than parcels.
        /// </summary>
        private static List<SmartColorPlanCadLayerGeometry> CollectCadLayerGeometries(
            BlockTableRecord currentSpace,
            Transaction transaction,
            BoundaryFrame boundary,
            AutoCadSmartColorPlanModelService.ColorPlanModelState state,
            Dictionary<string, string> categoryByLayer,
            List<string> messages)
        {
            var result = new List<SmartColorPlanCadLayerGeometry>();
            foreach (ObjectId id in currentSpace)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (entity == null || entity.IsErased || IsHiddenByLayer(entity, transaction, state.IgnoreFrozenLayers))
                {
                    continue;
                }

                if (!IsLineOnlyLayerName(entity.Layer))
                {
                    continue;
                }

                var points = GetEntityGeometryPoints(entity);
                if (points.Count < 2 || !boundary.Intersects(points))
                {
                    continue;
                }

                // Category is still resolved for these lines, so a mapping row for a line-only
                // layer is carried into the output even though the entity never becomes a parcel.
                result.Add(new SmartColorPlanCadLayerGeometry
                {
                    LayerName = entity.Layer,
                    Category = GetCategoryForEntity(entity, categoryByLayer),
                    Points = points,
                    Closed = IsClosedEntity(entity)
                });
            }

            messages.Add("线层提取数量: " + result.Count.ToString(CultureInfo.InvariantCulture));
            return result;
        }

        /// <summary>
        /// Wraps candidates as parcel records sorted by descending absolute area, so larger areas
        /// come first. Candidate holes are not carried over; each polygon starts with an empty hole
        /// list, and the candidate's Handle string becomes the single source handle.
        /// </summary>
        private static List<PlotPolygonRecord> BuildAreaPolygons(List<CandidateArea> candidates)
        {
            var result = new List<PlotPolygonRecord>();
            foreach (var item in (candidates ?? new List<CandidateArea>()).OrderByDescending(item => Math.Abs(item.Area)))
            {
                result.Add(new PlotPolygonRecord
                {
                    Polygon = new PlotPolygon
                    {
                        PlotType = item.Category,
                        LayerName = item.LayerName,
                        OuterRing = item.OuterRing,
                        Holes = new List<PlotRing>()
                    },
                    SourceHandles = new List<string> { item.Handle },
                    LayerName = item.LayerName
                });
            }

            return result;
        }

        /// <summary>
        /// Adds every building outline that touches or overlaps a road polygon as a hole in that
        /// road. Roads are polygons whose PlotType is "道路" or "道路中心线", and each changed record's
        /// Polygon is replaced by the normalized road. The whole building ring is used as the hole,
        /// not only the part inside the road.
        /// </summary>
        private static void CutRoadPolygonsByBuildings(List<PlotPolygonRecord> polygons)
        {
            if (polygons == null || polygons.Count == 0)
            {
                return;
            }

            // The building list is built from the records before any road is changed, so each road
            // is tested against the same set of outlines.
            var buildingPolygons = polygons
                .Where(item =>
                    item?.Polygon != null
                    && string.Equals(item.Polygon.PlotType, "建筑", StringComparison.OrdinalIgnoreCase)
                    && item.Polygon.OuterRing != null
                    && item.Polygon.OuterRing.Count >= 3)
                .Select(item => PlotPolygon.Normalize(item.Polygon))
                .ToList();
            if (buildingPolygons.Count == 0)
            {
                return;
            }

            for (var index = 0; index < polygons.Count; index++)
            {
                var record = polygons[index];
                if (record?.Polygon == null)
                {
                    continue;
                }

                if (!string.Equals(record.Polygon.PlotType, "道路", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(record.Polygon.PlotType, "道路中心线", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The road is normalized before its hole list is assigned, and the normalized
                // polygon replaces the record's original Polygon below.
                var road = PlotPolygon.Normalize(record.Polygon);
                if (road.OuterRing == null || road.OuterRing.Count < 3)
                {
                    continue;
                }

                // Existing holes are kept after normalizing each one, and building holes are
                // appended after them.
                var holes = road.Holes == null
                    ? new List<PlotRing>()
                    : road.Holes.Select(PlotRing.Normalize).ToList();
                foreach (var building in buildingPolygons)
                {
                    if (building?.OuterRing == null || building.OuterRing.Count < 3)
                    {
                        continue;
                    }

                    if (!PolygonIntersectsOrContains(road.OuterRing, building.OuterRing))
                    {
                        continue;
                    }

                    // Building points are copied into new GeometryPoint objects so the road's hole
                    // does not share point instances with the building polygon.
                    holes.Add(new PlotRing
                    {
                        Points = building.OuterRing
                            .Select(point => new GeometryPoint(point.X, point.Y))
                            .ToList()
                    });
                }

                road.Holes = holes;
                record.Polygon = road;
            }
        }

        /// <summary>
        /// Tries to read one entity as a closed ring. A Polyline with at least three vertices is
        /// sampled, and an open one of an area category is closed when its ends are within
        /// closureTolerance. A Circle becomes 49 points. Any other curve is tried only for area
        /// categories and closed the same way. The result needs at least four points with an
        /// identical first and last point, otherwise null.
        /// </summary>
        private static CandidateArea TryBuildCandidateArea(Entity entity, string category, double closureTolerance)
        {
            List<GeometryPoint> points = null;
            var polyline = entity as Polyline;
            if (polyline != null && polyline.NumberOfVertices >= 3)
            {
                // For closed polylines the sampled points get an explicit closing point, so
                // IsClosedRing passes for them.
                points = SampleCurve(polyline, polyline.Closed);
                if (!polyline.Closed && IsAreaCategory(category) && IsNearlyClosed(points, closureTolerance))
                {
                    CloseRing(points);
                }
            }
            else if (entity is Circle circle)
            {
                points = SampleCircle(circle);
            }
            else if (entity is Curve curve && IsAreaCategory(category))
            {
                points = SampleCurve(curve, false);
                if (IsNearlyClosed(points, closureTolerance))
                {
                    CloseRing(points);
                }
            }

            if (points == null || points.Count < 3 || !IsClosedRing(points))
            {
                return null;
            }

            return new CandidateArea
            {
                Handle = entity.Handle.ToString(),
                LayerName = entity.Layer,
                Category = string.IsNullOrWhiteSpace(category) ? "忽略" : category,
                OuterRing = points,
                Holes = new List<PlotRing>(),
                Area = ComputeArea(points)
            };
        }

        /// <summary>
        /// Returns true when any vertex of either ring lies inside the other, or when any pair of
        /// edges cross or touch. The edge loops walk consecutive points, so the closing edge is
        /// tested only when a ring repeats its first point at the end.
        /// </summary>
        private static bool PolygonIntersectsOrContains(IReadOnlyList<GeometryPoint> outer, IReadOnlyList<GeometryPoint> inner)
        {
            if (outer == null || inner == null || outer.Count < 3 || inner.Count < 3)
            {
                return false;
            }

            if (inner.Any(point => IsPointInPolygon(point, outer)))
            {
                return true;
            }

            if (outer.Any(point => IsPointInPolygon(point, inner)))
            {
                return true;
            }

            for (var index = 1; index < outer.Count; index++)
            {
                var outerStart = outer[index - 1];
                var outerEnd = outer[index];
                for (var innerIndex = 1; innerIndex < inner.Count; innerIndex++)
                {
                    var innerStart = inner[innerIndex - 1];
                    var innerEnd = inner[innerIndex];
                    if (SegmentsIntersect(outerStart, outerEnd, innerStart, innerEnd))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Collects DBText at its Position and MText at its Location when that point lies inside
        /// the boundary; text merely crossing the frame is not kept. MText.Text is used for the
        /// string, so MText formatting codes do not reach the keyword checks.
        /// </summary>
        private static List<CadTextToken> CollectTextTokens(BlockTableRecord currentSpace, Transaction transaction, BoundaryFrame boundary, bool ignoreFrozenLayers)
        {
            var result = new List<CadTextToken>();
            foreach (ObjectId id in currentSpace)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (entity == null || entity.IsErased || IsHiddenByLayer(entity, transaction, ignoreFrozenLayers))
                {
                    continue;
                }

                if (entity is DBText dbText)
                {
                    var point = new GeometryPoint(dbText.Position.X, dbText.Position.Y);
                    if (boundary.Contains(point))
                    {
                        result.Add(new CadTextToken(dbText.TextString, point, dbText.Height));
                    }
                    continue;
                }

                if (entity is MText mText)
                {
                    var point = new GeometryPoint(mText.Location.X, mText.Location.Y);
                    if (boundary.Contains(point))
                    {
                        result.Add(new CadTextToken(mText.Text, point, mText.TextHeight));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the category of the first token, in collection order, that lies inside the area
        /// and maps to something other than "忽略"; returns "忽略" when none does.
        /// </summary>
        private static string GuessCategoryFromTexts(CandidateArea area, List<CadTextToken> texts)
        {
            foreach (var token in texts)
            {
                if (!IsPointInPolygon(token.Position, area.OuterRing))
                {
                    continue;
                }

                var guessed = GuessCategoryFromText(token.Text);
                if (!string.Equals(guessed, "忽略", StringComparison.OrdinalIgnoreCase))
                {
                    return guessed;
                }
            }

            return "忽略";
        }

        /// <summary>
        /// Checks single keywords in a fixed order and returns the first match. A text containing
        /// both "建" and "绿" therefore maps to "建筑", because the building test comes first.
        /// </summary>
        private static string GuessCategoryFromText(string text)
        {
            var normalized = text ?? string.Empty;
            if (normalized.IndexOf("建", StringComparison.OrdinalIgnoreCase) >= 0 || normalized.IndexOf("楼", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "建筑";
            }

            if (normalized.IndexOf("绿", StringComparison.OrdinalIgnoreCase) >= 0 || normalized.IndexOf("草", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "绿化";
            }

            if (normalized.IndexOf("水", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "水体";
            }

            if (normalized.IndexOf("铺", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "铺装";
            }

            if (normalized.IndexOf("广场", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "广场";
            }

            if (normalized.IndexOf("停", StringComparison.OrdinalIgnoreCase) >= 0 || normalized.IndexOf("车", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "停车位";
            }

            if (normalized.IndexOf("坡", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "边坡";
            }

            return "忽略";
        }

        /// <summary>
        /// Returns raw geometry points: Polyline vertices without bulge sampling (plus a closing
        /// point when the polyline is closed), the two ends of a Line, a sampled Arc, or a 49-point
        /// Circle. Any other entity gives an empty list, which callers drop.
        /// </summary>
        private static List<GeometryPoint> GetEntityGeometryPoints(Entity entity)
        {
            if (entity is Polyline polyline)
            {
                var result = new List<GeometryPoint>();
                for (var i = 0; i < polyline.NumberOfVertices; i++)
                {
                    var point = polyline.GetPoint2dAt(i);
                    result.Add(new GeometryPoint(point.X, point.Y));
                }

                if (polyline.Closed && result.Count >= 3 && !SamePoint(result[0], result[result.Count - 1]))
                {
                    result.Add(new GeometryPoint(result[0].X, result[0].Y));
                }

                return result;
            }

            if (entity is Line line)
            {
                return new List<GeometryPoint>
                {
                    new GeometryPoint(line.StartPoint.X, line.StartPoint.Y),
                    new GeometryPoint(line.EndPoint.X, line.EndPoint.Y)
                };
            }

            if (entity is Arc arc)
            {
                return SampleCurve(arc, false);
            }

            if (entity is Circle circle)
            {
                return SampleCircle(circle);
            }

            return new List<GeometryPoint>();
        }

        /// <summary>
        /// Only a polyline flagged Closed or a Circle counts as closed; a polyline whose ends
        /// merely coincide does not.
        /// </summary>
        private static bool IsClosedEntity(Entity entity)
        {
            if (entity is Polyline polyline)
            {
                return polyline.Closed;
            }

            return entity is Circle;
        }

        /// <summary>
        /// Case-insensitive substring match, so any layer name that contains one of these keywords
        /// anywhere is treated as line-only.
        /// </summary>
        private static bool IsLineOnlyLayerName(string layerName)
        {
            var normalized = layerName ?? string.Empty;
            return ContainsAny(normalized, "用地红线", "用地边界", "红线", "边界", "道路边线", "轮廓线", "外轮廓");
        }

        /// <summary>
        /// An explicit mapping wins unless it is "忽略". In that case a name-based guess overrides it
        /// when it finds a category, for example a layer mapped to "忽略" whose name contains "绿地"
        /// still resolves to "绿化". Unmapped layers go straight to the name guess.
        /// </summary>
        private static string GetCategoryForEntity(Entity entity, Dictionary<string, string> categoryByLayer)
        {
            if (entity == null)
            {
                return "忽略";
            }

            if (categoryByLayer.TryGetValue(entity.Layer ?? string.Empty, out var mapped))
            {
                if (!string.Equals(mapped, "忽略", StringComparison.OrdinalIgnoreCase))
                {
                    return mapped;
                }

                var byName = GuessCategoryFromLayerName(entity.Layer);
                if (!string.Equals(byName, "忽略", StringComparison.OrdinalIgnoreCase))
                {
                    return byName;
                }

                return mapped;
            }

            return GuessCategoryFromLayerName(entity.Layer);
        }

        /// <summary>
        /// First, ordered pass of Chinese layer-name keywords. Returns an empty string when nothing
        /// matches so GuessCategoryFromLayerName can continue. Boundary names return "忽略", which
        /// stops all later checks. Order decides overlaps: a name like "主要道路中心线" reaches the
        /// centerline branch before the general "道路" branch.
        /// </summary>
        private static string GuessCategoryFromNormalLayerName(string layerName)
        {
            var normalized = layerName ?? string.Empty;

            if (ContainsAny(normalized, "ZT-用地边界", "用地红线", "用地边界", "红线", "边界"))
            {
                return "忽略";
            }

            if (ContainsAny(normalized, "建筑轮廓"))
            {
                return "建筑";
            }

            if (ContainsAny(normalized, "ZT-建筑主体"))
            {
                return "建筑";
            }

            if (ContainsAny(normalized, "道路边线", "道路轮廓"))
            {
                return "道路";
            }

            if (ContainsAny(normalized, "绿地范围", "绿化范围", "ZT-绿地", "草皮", "绿地", "绿化"))
            {
                return "绿化";
            }

            if (ContainsAny(normalized, "建筑", "建构筑物", "ZT-建筑"))
            {
                return "建筑";
            }

            if (ContainsAny(normalized, "ZT-厂区道路主要中线", "ZT-厂区道路次要中线", "主要道路中心线", "次要道路中心线", "道路中心线", "中心线", "中线"))
            {
                return "道路中心线";
            }

            if (ContainsAny(normalized, "ZT-厂区主要道路", "ZT-厂区次要道路", "道路", "车行道"))
            {
                return "道路";
            }

            if (ContainsAny(normalized, "水体", "水面", "河", "湖"))
            {
                return "水体";
            }

            if (ContainsAny(normalized, "铺装"))
            {
                return "铺装";
            }

            if (ContainsAny(normalized, "广场"))
            {
                return "广场";
            }

            if (ContainsAny(normalized, "停车"))
            {
                return "停车位";
            }

            if (ContainsAny(normalized, "边坡"))
            {
                return "边坡";
            }

            return string.Empty;
        }

        /// <summary>
        /// Combines the ordered Chinese pass with broader keyword lists that include English
        /// tokens, then single-substring fallbacks, and returns "忽略" when nothing matches. For
        /// example, "ROAD-CL" matches no Chinese keyword and hits the centerline list before the
        /// "ROAD" list, and any name containing "坡" maps to "边坡".
        /// </summary>
        private static string GuessCategoryFromLayerName(string layerName)
        {
            var normalizedLayerName = layerName ?? string.Empty;
            var normalCategory = GuessCategoryFromNormalLayerName(normalizedLayerName);
            if (!string.IsNullOrWhiteSpace(normalCategory))
            {
                return normalCategory;
            }

            if (ContainsAny(normalizedLayerName, "建筑", "建构筑物", "BUILD", "BLDG", "A-BLDG", "ZT-建筑"))
            {
                return "建筑";
            }

            if (ContainsAny(normalizedLayerName, "道路中心线", "中心线", "ROAD-CL", "ROAD_CL", "CENTERLINE", "ZT-主要道路中心线", "ZT-次要道路中心线"))
            {
                return "道路中心线";
            }

            if (ContainsAny(normalizedLayerName, "道路", "车行道", "机动车道", "ROAD", "ZT-道路"))
            {
                return "道路";
            }

            if (ContainsAny(normalizedLayerName, "绿地", "绿化", "草皮", "草地", "灌木", "乔木", "GREEN", "LANDSCAPE", "GRASS", "ZT-草皮", "ZT-灌木"))
            {
                return "绿化";
            }

            if (ContainsAny(normalizedLayerName, "水体", "水面", "河", "湖", "WATER"))
            {
                return "水体";
            }

            if (ContainsAny(normalizedLayerName, "铺装", "硬质", "铺地", "PAVE", "PAVING"))
            {
                return "铺装";
            }

            if (ContainsAny(normalizedLayerName, "广场", "PLAZA", "SQUARE"))
            {
                return "广场";
            }

            if (ContainsAny(normalizedLayerName, "停车", "车位", "PARK"))
            {
                return "停车位";
            }

            if (ContainsAny(normalizedLayerName, "边坡", "坡", "SLOPE"))
            {
                return "边坡";
            }

            if (normalizedLayerName.IndexOf("建筑", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "建筑";
            }

            if (normalizedLayerName.IndexOf("道路中心", StringComparison.OrdinalIgnoreCase) >= 0 || normalizedLayerName.IndexOf("ROAD-CL", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "道路中心线";
            }

            if (normalizedLayerName.IndexOf("道路", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "道路";
            }

            if (normalizedLayerName.IndexOf("绿", StringComparison.OrdinalIgnoreCase) >= 0 || normalizedLayerName.IndexOf("草", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "绿化";
            }

            if (normalizedLayerName.IndexOf("水", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "水体";
            }

            if (normalizedLayerName.IndexOf("铺", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "铺装";
            }

            if (normalizedLayerName.IndexOf("广场", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "广场";
            }

            if (normalizedLayerName.IndexOf("停车", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "停车位";
            }

            if (normalizedLayerName.IndexOf("边坡", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "边坡";
            }

            return "忽略";
        }

        /// <summary>
        /// Case-insensitive substring test. A blank text never matches and blank keywords are
        /// skipped.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            if (string.IsNullOrWhiteSpace(text) || keywords == null)
            {
                return false;
            }

            foreach (var keyword in keywords)
            {
                if (!string.IsNullOrWhiteSpace(keyword)
                    && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Layer names are matched case-insensitively. A later row overwrites an earlier row for
        /// the same layer, and a blank category is stored as "忽略", which GetCategoryForEntity
        /// treats as "try the name guess".
        /// </summary>
        private static Dictionary<string, string> BuildLayerCategoryMap(IReadOnlyList<AutoCadSmartColorPlanModelService.LayerMappingRow> rows)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows ?? new List<AutoCadSmartColorPlanModelService.LayerMappingRow>())
            {
                if (string.IsNullOrWhiteSpace(row?.LayerName))
                {
                    continue;
                }

                result[row.LayerName] = string.IsNullOrWhiteSpace(row.ParcelCategory) ? "忽略" : row.ParcelCategory;
            }

            return result;
        }

        /// <summary>
        /// Only active when ignoreFrozenLayers is set; then an entity on a frozen or off layer is
        /// hidden, while a layer record that cannot be read counts as visible.
        /// </summary>
        private static bool IsHiddenByLayer(Entity entity, Transaction transaction, bool ignoreFrozenLayers)
        {
            if (!ignoreFrozenLayers || entity == null)
            {
                return false;
            }

            var layer = transaction.GetObject(entity.LayerId, OpenMode.ForRead, false) as LayerTableRecord;
            return layer != null && (layer.IsFrozen || layer.IsOff);
        }

        /// <summary>
        /// Only Line and lightweight Polyline give centerline vertices; polyline bulges are ignored
        /// and arcs in the path become chords.
        /// </summary>
        private static List<Point2d> GetCenterlineVertices(Entity entity)
        {
            if (entity is Line line)
            {
                return new List<Point2d>
                {
                    new Point2d(line.StartPoint.X, line.StartPoint.Y),
                    new Point2d(line.EndPoint.X, line.EndPoint.Y)
                };
            }

            if (entity is Polyline polyline)
            {
                var result = new List<Point2d>();
                for (var i = 0; i < polyline.NumberOfVertices; i++)
                {
                    result.Add(polyline.GetPoint2dAt(i));
                }

                return result;
            }

            return new List<Point2d>();
        }

        /// <summary>
        /// Converts a curve to points. A Polyline with bulges is sampled along its parameter, one
        /// without bulges uses its vertices, a Line gives its two ends, and an Arc is split into
        /// even angle steps. The closed flag only adds a closing point for polylines, and any other
        /// curve type returns an empty list.
        /// </summary>
        private static List<GeometryPoint> SampleCurve(Curve curve, bool closed)
        {
            if (curve is Polyline polyline)
            {
                if (HasPolylineBulges(polyline))
                {
                    var sampledPolyline = SampleCurveByDistance(polyline);
                    if (closed && sampledPolyline.Count >= 3 && !SamePoint(sampledPolyline[0], sampledPolyline[sampledPolyline.Count - 1]))
                    {
                        sampledPolyline.Add(new GeometryPoint(sampledPolyline[0].X, sampledPolyline[0].Y));
                    }

                    return sampledPolyline;
                }

                var polylinePoints = new List<GeometryPoint>();
                for (var i = 0; i < polyline.NumberOfVertices; i++)
                {
                    var point = polyline.GetPoint2dAt(i);
                    polylinePoints.Add(new GeometryPoint(point.X, point.Y));
                }

                if (closed && polylinePoints.Count >= 3 && !SamePoint(polylinePoints[0], polylinePoints[polylinePoints.Count - 1]))
                {
                    polylinePoints.Add(new GeometryPoint(polylinePoints[0].X, polylinePoints[0].Y));
                }

                return polylinePoints;
            }

            if (curve is Line line)
            {
                return new List<GeometryPoint>
                {
                    new GeometryPoint(line.StartPoint.X, line.StartPoint.Y),
                    new GeometryPoint(line.EndPoint.X, line.EndPoint.Y)
                };
            }

            if (curve is Arc arc)
            {
                // One segment per 15 degrees with at least 12. A 270° arc gives ceil(4.712 /
                // 0.2618) = 18 segments and 19 points, while a 90° arc gets the minimum 12.
                var segments = Math.Max(12, (int)Math.Ceiling(arc.TotalAngle / (Math.PI / 12.0)));
                var result = new List<GeometryPoint>();
                for (var i = 0; i <= segments; i++)
                {
                    var angle = arc.StartAngle + arc.TotalAngle * i / segments;
                    result.Add(new GeometryPoint(
                        arc.Center.X + arc.Radius * Math.Cos(angle),
                        arc.Center.Y + arc.Radius * Math.Sin(angle)));
                }

                return result;
            }

            return new List<GeometryPoint>();
        }

        /// <summary>
        /// Any bulge magnitude above 1e-9 counts, so a single arc segment switches the whole
        /// polyline to parameter sampling.
        /// </summary>
        private static bool HasPolylineBulges(Polyline polyline)
        {
            if (polyline == null)
            {
                return false;
            }

            for (var i = 0; i < polyline.NumberOfVertices; i++)
            {
                if (Math.Abs(polyline.GetBulgeAt(i)) > 1e-9)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes 97 points at equal parameter steps from StartParam to EndParam. For a lightweight
        /// polyline the parameter advances one unit per segment, so each segment gets an equal
        /// share of the 96 steps whatever its length. Any exception from the curve yields an empty
        /// list, and repeated neighbours are then removed.
        /// </summary>
        private static List<GeometryPoint> SampleCurveByDistance(Curve curve)
        {
            var points = new List<GeometryPoint>();
            try
            {
                var start = curve.StartParam;
                var end = curve.EndParam;
                var segments = 96;
                for (var i = 0; i <= segments; i++)
                {
                    var parameter = start + (end - start) * i / segments;
                    var point = curve.GetPointAtParameter(parameter);
                    points.Add(new GeometryPoint(point.X, point.Y));
                }
            }
            catch
            {
                return new List<GeometryPoint>();
            }

            return RemoveConsecutiveDuplicatePoints(points);
        }

        /// <summary>
        /// Drops a point only when it equals the previous kept point within 1e-6; equal points that
        /// are not adjacent are kept.
        /// </summary>
        private static List<GeometryPoint> RemoveConsecutiveDuplicatePoints(List<GeometryPoint> points)
        {
            var result = new List<GeometryPoint>();
            foreach (var point in points ?? new List<GeometryPoint>())
            {
                if (result.Count == 0 || !SamePoint(result[result.Count - 1], point))
                {
                    result.Add(point);
                }
            }

            return result;
        }

        /// <summary>
        /// 48 points at 7.5° steps starting at angle 0, plus a copy of the first point, giving a
        /// closed 49-point ring.
        /// </summary>
        private static List<GeometryPoint> SampleCircle(Circle circle)
        {
            var result = new List<GeometryPoint>();
            for (var i = 0; i < 48; i++)
            {
                var angle = Math.PI * 2.0 * i / 48.0;
                result.Add(new GeometryPoint(
                    circle.Center.X + circle.Radius * Math.Cos(angle),
                    circle.Center.Y + circle.Radius * Math.Sin(angle)));
            }

            result.Add(new GeometryPoint(result[0].X, result[0].Y));
            return result;
        }

        /// <summary>
        /// Signed shoelace area. The modulo wraps the last point back to the first, so rings with
        /// or without a repeated closing point give the same value. Counterclockwise rings are
        /// positive; for example (0,0),(2,0),(2,2),(0,2) gives 4.
        /// </summary>
        private static double ComputeArea(IReadOnlyList<GeometryPoint> points)
        {
            if (points == null || points.Count < 3)
            {
                return 0;
            }

            double area = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var p0 = points[i];
                var p1 = points[(i + 1) % points.Count];
                area += p0.X * p1.Y - p1.X * p0.Y;
            }

            return area / 2.0;
        }

        /// <summary>
        /// Even-odd ray cast toward +X. An edge counts only when its ends lie on opposite sides of
        /// the point's Y, which also means yj - yi is never zero in the division. A zero-length
        /// closing edge never toggles, so closed and open rings behave the same.
        /// </summary>
        private static bool IsPointInPolygon(GeometryPoint point, IReadOnlyList<GeometryPoint> polygon)
        {
            if (point == null || polygon == null || polygon.Count < 3)
            {
                return false;
            }

            var inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var xi = polygon[i].X;
                var yi = polygon[i].Y;
                var xj = polygon[j].X;
                var yj = polygon[j].Y;
                var intersects = yi > point.Y != yj > point.Y
                                 && point.X < (xj - xi) * (point.Y - yi) / (yj - yi) + xi;
                if (intersects)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// Per-axis tolerance of 1e-6; a null on either side counts as different.
        /// </summary>
        private static bool SamePoint(GeometryPoint first, GeometryPoint second)
        {
            return first != null
                   && second != null
                   && Math.Abs(first.X - second.X) <= 1e-6
                   && Math.Abs(first.Y - second.Y) <= 1e-6;
        }

        private static bool IsNearlyClosed(IReadOnlyList<GeometryPoint> points, double tolerance)
        {
            return points != null
                   && points.Count >= 3
                   && SamePointWithin(points[0], points[points.Count - 1], tolerance);
        }

        /// <summary>
        /// At least four points with an identical first and last point, so the smallest accepted
        /// ring is a triangle plus its closing point.
        /// </summary>
        private static bool IsClosedRing(IReadOnlyList<GeometryPoint> points)
        {
            return points != null && points.Count >= 4 && SamePoint(points[0], points[points.Count - 1]);
        }

        /// <summary>
        /// Appends a copy of the first point only when the ends are not already identical within
        /// 1e-6, so calling it twice adds nothing the second time.
        /// </summary>
        private static void CloseRing(List<GeometryPoint> points)
        {
            if (points == null || points.Count == 0)
            {
                return;
            }

            if (!SamePoint(points[0], points[points.Count - 1]))
            {
                points.Add(new GeometryPoint(points[0].X, points[0].Y));
            }
        }

        /// <summary>
        /// The eight categories that may form areas; "道路中心线", "忽略" and any other value return
        /// false.
        /// </summary>
        private static bool IsAreaCategory(string category)
        {
            var normalized = category ?? string.Empty;
            return string.Equals(normalized, "建筑", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "道路", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "绿化", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "水体", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "铺装", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "广场", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "停车位", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "边坡", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tolerance is floored at 1e-6; because Distance returns double.MaxValue for nulls, a null
        /// point never matches.
        /// </summary>
        private static bool SamePointWithin(GeometryPoint first, GeometryPoint second, double tolerance)
        {
            return Distance(first, second) <= Math.Max(1e-6, tolerance);
        }

        private static double Distance(GeometryPoint first, GeometryPoint second)
        {
            if (first == null || second == null)
            {
                return double.MaxValue;
            }

            var dx = first.X - second.X;
            var dy = first.Y - second.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Rebuilds ParcelRows from PlotPolygons in order, naming them "地块-1", "地块-2" and so on.
        /// Each row's PolygonIndex points back to its polygon. A polygon typed "忽略" is marked not
        /// recognized, gets the status "待人工分类" and adds one to UnrecognizedCount; all others get
        /// "参与渲染".
        /// </summary>
        private static void BuildParcelRows(AutoCadSmartColorPlanRecognitionResult result)
        {
            result.ParcelRows = new List<AutoCadSmartColorPlanModelService.ParcelResultRow>();
            for (var index = 0; index < result.PlotPolygons.Count; index++)
            {
                var polygon = result.PlotPolygons[index];
                var recognized = !string.Equals(polygon.Polygon.PlotType, "忽略", StringComparison.OrdinalIgnoreCase);
                if (!recognized)
                {
                    result.UnrecognizedCount++;
                }

                result.ParcelRows.Add(new AutoCadSmartColorPlanModelService.ParcelResultRow(
                    recognized,
                    "地块-" + (index + 1).ToString(CultureInfo.InvariantCulture),
                    polygon.Polygon.PlotType,
                    recognized ? "参与渲染" : "待人工分类")
                {
                    SourceHandles = polygon.SourceHandles ?? new List<string>(),
                    PolygonIndex = index,
                    LayerName = polygon.LayerName
                });
            }
        }

        /// <summary>
        /// Tests every pair of non-adjacent edges for crossing or touching; the cost is quadratic
        /// in the number of points. A repeated closing point is ignored, and the wrap-around edge
        /// is treated as adjacent to the first edge. For a square, pairs (0,2) and (1,3) are tested
        /// while (0,3) is skipped.
        /// </summary>
        private static bool HasSelfIntersection(IReadOnlyList<GeometryPoint> ring)
        {
            if (ring == null || ring.Count < 4)
            {
                return false;
            }

            var pointCount = ring.Count;
            if (SamePoint(ring[0], ring[pointCount - 1]))
            {
                pointCount -= 1;
            }

            for (var i = 0; i < pointCount; i++)
            {
                var a1 = ring[i];
                var a2 = ring[(i + 1) % pointCount];
                for (var j = i + 1; j < pointCount; j++)
                {
                    // Since j starts above i, this only skips j == i + 1, the edge that shares
                    // vertex i+1.
                    if (Math.Abs(i - j) <= 1)
                    {
                        continue;
                    }

                    if (i == 0 && j == pointCount - 1)
                    {
                        continue;
                    }

                    var b1 = ring[j];
                    var b2 = ring[(j + 1) % pointCount];
                    if (SegmentsIntersect(a1, a2, b1, b2))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Segments cross when each one's ends lie strictly on opposite sides of the other. The
        /// four collinear checks then count touching and overlapping cases, so segments that only
        /// share an endpoint also return true.
        /// </summary>
        private static bool SegmentsIntersect(GeometryPoint a1, GeometryPoint a2, GeometryPoint b1, GeometryPoint b2)
        {
            if (a1 == null || a2 == null || b1 == null || b2 == null)
            {
                return false;
            }

            var o1 = Orientation(a1, a2, b1);
            var o2 = Orientation(a1, a2, b2);
            var o3 = Orientation(b1, b2, a1);
            var o4 = Orientation(b1, b2, a2);

            if (((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0))
                && ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0)))
            {
                return true;
            }

            if (Math.Abs(o1) <= 1e-9 && OnSegment(a1, a2, b1)) return true;
            if (Math.Abs(o2) <= 1e-9 && OnSegment(a1, a2, b2)) return true;
            if (Math.Abs(o3) <= 1e-9 && OnSegment(b1, b2, a1)) return true;
            if (Math.Abs(o4) <= 1e-9 && OnSegment(b1, b2, a2)) return true;

            return false;
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, c: positive when c lies left of the direction a
        /// to b, negative when right, near zero when collinear.
        /// </summary>
        private static double Orientation(GeometryPoint a, GeometryPoint b, GeometryPoint c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// Bounding-box test with 1e-9 slack; it only means "c lies on segment ab" when the caller
        /// has already found the three points collinear.
        /// </summary>
        private static bool OnSegment(GeometryPoint a, GeometryPoint b, GeometryPoint c)
        {
            return c.X >= Math.Min(a.X, b.X) - 1e-9
                   && c.X <= Math.Max(a.X, b.X) + 1e-9
                   && c.Y >= Math.Min(a.Y, b.Y) - 1e-9
                   && c.Y <= Math.Max(a.Y, b.Y) + 1e-9;
        }
    }
}
