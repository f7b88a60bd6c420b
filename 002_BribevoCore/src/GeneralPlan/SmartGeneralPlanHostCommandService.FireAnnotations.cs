/*
 * Draws CAD annotations for fire-spacing checklist items that fail compliance, and inserts a
 * general-plan summary sheet at a point the user picks. For each violation, MarkFireChecklistItems
 * looks up the two referenced entity records by handle and finds their nearest pair of points,
 * from the closed outlines or else from the bounding boxes. It then places a text note box above
 * the whole drawing, clear of both entities and of earlier notes, draws a leader to the midpoint,
 * and adds an aligned dimension between the two points. All annotation geometry goes to
 * FireCheckAnnotationLayerName in color 6, and the note boxes already placed are shared across the
 * loop so later notes avoid them. ResolveCategory maps a layer name to a category label by
 * keyword.
 */
using System;
using System.Collections.Generic;
using Bribevo.Cad.Abstractions;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GdPoint = System.Drawing.Point;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        // ── 防火间距违规圈注 ──
        private void MarkFireChecklistItems(IReadOnlyList<GeneralPlanFireChecklistItem> items)
        {
            // Null input is treated as an empty list, and null or compliant items are dropped, so
            // only real violations are annotated.
            var violationItems = (items ?? Array.Empty<GeneralPlanFireChecklistItem>())
                .Where(item => item != null && !item.IsCompliant)
                .ToList();

            if (violationItems.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前没有可圈注的违规项。");
                return;
            }

            // The records built for this drawing key serve two purposes: a lookup keyed by handle,
            // and the source for the overall extents and unit scale.
            var drawingKey = BuildDrawingKey();
            var sessionRecords = BuildDistanceReviewRuntimeRecords(drawingKey);
            // Only records that have extents and a non-blank handle can be looked up. Handles
            // match case-insensitively, and when several records share a handle the first one
            // wins.
            var recordMap = sessionRecords
                .Where(item => item != null && HasRecordExtents(item) && !string.IsNullOrWhiteSpace(item.EntityHandle))
                .GroupBy(item => item.EntityHandle, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            _environment.LayerService.EnsureLayer(new CadLayerDefinition(FireCheckAnnotationLayerName, 6));

            // The resolved factor is inverted to get drawing units per meter. A factor at or below
            // 1e-7 falls back to 1, which keeps the division from blowing up on a zero or
            // unresolved factor.
            var drawingUnitsPerMeter = ResolveDrawingUnitToMeterFactor(sessionRecords.Where(HasRecordExtents).ToList());
            var safeUnitsPerMeter = drawingUnitsPerMeter <= 0.0000001d ? 1d : 1d / drawingUnitsPerMeter;
            // The union of every record's extents is the region that note boxes are lifted above.
            var overallBounds = MergeBoundingBoxes(sessionRecords.Where(HasRecordExtents).Select(GeneralPlanBoundingBox.From));
            // Each drawn note's bounds are appended to this list, so items processed later steer
            // around earlier notes. The order of violationItems therefore decides where each note
            // lands.
            var occupiedNoteBoxes = new List<GeneralPlanBoundingBox>();
            var markedCount = 0;
            var skippedCount = 0;

            foreach (var item in violationItems)
            {
                // An item is skipped when either handle has no matching record or when no
                // nearest-point pair can be found. The final message reports this count
                // separately.
                if (!TryBuildFireAnnotationGeometry(item, recordMap, out var sourceBox, out var targetBox, out var pointA, out var pointB))
                {
                    skippedCount++;
                    continue;
                }

                DrawFireChecklistAnnotation(
                    item,
                    sourceBox,
                    targetBox,
                    pointA,
                    pointB,
                    overallBounds,
                    safeUnitsPerMeter,
                    occupiedNoteBoxes);
                markedCount++;
            }

            _environment.MessageService.WriteMessage(
                "防火间距违规圈注完成: 已标记 " + markedCount.ToString() + " 条" +
                (skippedCount > 0 ? "，跳过 " + skippedCount.ToString() + " 条缺少几何范围的数据" : string.Empty));
        }

        /// <summary>
        /// Succeeds only when both handles resolve in recordMap and a nearest-point pair exists. A
        /// null handle is looked up as an empty string, which the map never holds because blank
        /// handles were filtered out.
        /// </summary>
        private bool TryBuildFireAnnotationGeometry(
            GeneralPlanFireChecklistItem item,
            IReadOnlyDictionary<string, GeneralPlanMarkedEntityRecord> recordMap,
            out GeneralPlanBoundingBox sourceBox,
            out GeneralPlanBoundingBox targetBox,
            out CadPoint pointA,
            out CadPoint pointB)
        {
            sourceBox = null;
            targetBox = null;
            pointA = null;
            pointB = null;

            if (item == null || recordMap == null)
            {
                return false;
            }

            if (!recordMap.TryGetValue(item.SourceHandle ?? string.Empty, out var sourceRecord) ||
                !recordMap.TryGetValue(item.TargetHandle ?? string.Empty, out var targetRecord))
            {
                return false;
            }

            sourceBox = GeneralPlanBoundingBox.From(sourceRecord);
            targetBox = GeneralPlanBoundingBox.From(targetRecord);
            ResolveNearestRecordPoints(sourceRecord, targetRecord, out pointA, out pointB);
            return pointA != null && pointB != null;
        }

        /// <summary>
        /// The value arriving as drawingUnitsPerMeter is the caller's safeUnitsPerMeter. It is
        /// clamped to at least 1 here, so every size derived from it stays at a visible minimum.
        /// </summary>
        private void DrawFireChecklistAnnotation(
            GeneralPlanFireChecklistItem item,
            GeneralPlanBoundingBox sourceBox,
            GeneralPlanBoundingBox targetBox,
            CadPoint pointA,
            CadPoint pointB,
            GeneralPlanBoundingBox overallBounds,
            double drawingUnitsPerMeter,
            IList<GeneralPlanBoundingBox> occupiedNoteBoxes)
        {
            var midPoint = new CadPoint((pointA.X + pointB.X) / 2d, (pointA.Y + pointB.Y) / 2d);
            var deltaX = pointB.X - pointA.X;
            var deltaY = pointB.Y - pointA.Y;
            var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            var safeUnitsPerMeter = Math.Max(1d, drawingUnitsPerMeter);
            // Text height is the larger of 1.2 m in drawing units and 14% of the measured gap. For
            // example, with 1000 units per meter and a 6000-unit gap, max(1200, 840) gives 1200.
            var textHeight = Math.Max(safeUnitsPerMeter * 1.2d, distance * 0.14d);
            var layout = ResolveFireNoteLayout(
                item,
                sourceBox,
                targetBox,
                overallBounds,
                midPoint,
                pointA,
                pointB,
                textHeight,
                safeUnitsPerMeter,
                occupiedNoteBoxes);

            // The note is drawn before the dimension, and its bounds are recorded only after both
            // are drawn. The bounds become an obstacle only for later items.
            DrawFireNoteBox(layout, midPoint);
            ExecuteAlignedDimension(pointA, pointB, layout.DimensionTextPoint, FireCheckAnnotationLayerName);

            occupiedNoteBoxes?.Add(layout.Bounds);
        }

        /// <summary>
        /// Draws the closed rectangle, then the text lines stacked from the top, then a straight
        /// leader from the anchor to the nearest edge of the box.
        /// </summary>
        private void DrawFireNoteBox(FireNoteLayout layout, CadPoint anchorPoint)
        {
            if (layout == null)
            {
                return;
            }

            var left = layout.Bounds.MinX;
            var right = layout.Bounds.MaxX;
            var bottom = layout.Bounds.MinY;
            var top = layout.Bounds.MaxY;

            _environment.DraftingService.DrawPolyline(
                new[]
                {
                    new CadPoint(left, bottom),
                    new CadPoint(right, bottom),
                    new CadPoint(right, top),
                    new CadPoint(left, top)
                },
                true,
                FireCheckAnnotationLayerName,
                6);

            for (var i = 0; i < layout.Lines.Count; i++)
            {
                // Each line is centered within its own row, inside the top padding. Row i sits at
                // top − padding − lineHeight·(i+0.5), so the first line lies half a row below the
                // padding.
                var y = top - layout.Padding - layout.LineHeight * (i + 0.5d);
                _environment.DraftingService.DrawText(
                    layout.Lines[i],
                    new CadPoint(layout.Center.X, y),
                    layout.LineTextHeights[i],
                    FireCheckAnnotationLayerName,
                    6,
                    CadTextAlignment.MiddleCenter);
            }

            var leaderEnd = ResolveLeaderEndPoint(layout.Bounds, anchorPoint);
            _environment.DraftingService.DrawPolyline(
                new[]
                {
                    new CadPoint(anchorPoint.X, anchorPoint.Y),
                    leaderEnd
                },
                false,
                FireCheckAnnotationLayerName,
                6);
        }

        /// <summary>
        /// Skips degenerate dimensions whose two points are within 1e-4 of each other, and skips
        /// any call with a null point.
        /// </summary>
        private void ExecuteAlignedDimension(CadPoint pointA, CadPoint pointB, CadPoint textPoint, string targetLayer)
        {
            if (pointA == null || pointB == null || textPoint == null)
            {
                return;
            }

            var deltaX = pointB.X - pointA.X;
            var deltaY = pointB.Y - pointA.Y;
            if (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) <= 0.0001d)
            {
                return;
            }
            _environment.DraftingService.DrawAlignedDimension(pointA, pointB, textPoint, targetLayer, 6);
        }

        /// <summary>
        /// Sizes the box from the estimated text widths and heights, finds a clear center above the
        /// drawing, and picks the side of the measured segment where the dimension text goes.
        /// </summary>
        private FireNoteLayout ResolveFireNoteLayout(
            GeneralPlanFireChecklistItem item,
            GeneralPlanBoundingBox sourceBox,
            GeneralPlanBoundingBox targetBox,
            GeneralPlanBoundingBox overallBounds,
            CadPoint anchorPoint,
            CadPoint pointA,
            CadPoint pointB,
            double textHeight,
            double safeUnitsPerMeter,
            IList<GeneralPlanBoundingBox> occupiedNoteBoxes)
        {
            var lines = BuildFireMarkLines(item);
            var padding = Math.Max(textHeight * 0.8d, safeUnitsPerMeter * 0.9d);
            var lineGap = Math.Max(textHeight * 0.35d, safeUnitsPerMeter * 0.2d);
            var lineTextHeights = new List<double>();
            var maxLineWidth = 0d;

            foreach (var line in lines)
            {
                // Only the first line, which starts with "规范要求", uses the full text height. The
                // other lines are drawn at 88%.
                var currentTextHeight = line.StartsWith("规范要求", StringComparison.OrdinalIgnoreCase) ? textHeight : textHeight * 0.88d;
                lineTextHeights.Add(currentTextHeight);
                maxLineWidth = Math.Max(maxLineWidth, EstimateFireNoteTextWidth(line, currentTextHeight));
            }

            // Row height is the tallest line plus a gap. If there are no lines, it falls back to
            // the base text height.
            var lineHeight = lineTextHeights.Count == 0 ? textHeight : lineTextHeights.Max() + lineGap;
            // The box is never narrower than 18 m in drawing units, even when the text is short.
            var boxWidth = Math.Max(maxLineWidth + padding * 2d, safeUnitsPerMeter * 18d);
            var boxHeight = lineHeight * lines.Count + padding * 2d;
            var obstacles = BuildFireNoteObstacles(sourceBox, targetBox, occupiedNoteBoxes, safeUnitsPerMeter);
            var center = ResolveOutsideFireNoteCenter(
                anchorPoint,
                overallBounds,
                boxWidth,
                boxHeight,
                obstacles,
                safeUnitsPerMeter);
            var bounds = BuildCenteredBoundingBox(center, boxWidth, boxHeight);
            var dimensionTextPoint = ResolveFireDimensionTextPoint(
                pointA,
                pointB,
                anchorPoint,
                center,
                safeUnitsPerMeter,
                boxHeight);

            return new FireNoteLayout
            {
                Center = center,
                Bounds = bounds,
                Lines = lines,
                LineTextHeights = lineTextHeights,
                LineHeight = lineHeight,
                Padding = padding,
                DimensionTextPoint = dimensionTextPoint
            };
        }

        /// <summary>
        /// Always yields four lines: the required distance formatted with up to three decimals, the
        /// two object names, the standard name, and the clause number. SafeValue supplies the
        /// default text for each of these.
        /// </summary>
        private static List<string> BuildFireMarkLines(GeneralPlanFireChecklistItem item)
        {
            return new List<string>
            {
                "规范要求间距 " + (item?.RequiredDistance ?? 0d).ToString("0.###") + "米",
                SafeValue(item?.ObjectAName, "对象A") + " / " + SafeValue(item?.ObjectBName, "对象B"),
                SafeValue(item?.StandardName, "规范"),
                "条文号: " + SafeValue(item?.ClauseNumber, "(未匹配)")
            };
        }

        /// <summary>
        /// Rough width: characters above code 255 count as 1.05 text heights, and all other
        /// characters as 0.62. For example, "条文号: 5.2.1" has 3 wide and 7 narrow characters, giving
        /// 3.15h + 4.34h = 7.49h.
        /// </summary>
        private static double EstimateFireNoteTextWidth(string text, double textHeight)
        {
            var source = text ?? string.Empty;
            var wideCharacters = source.Count(ch => ch > 255);
            var narrowCharacters = Math.Max(0, source.Length - wideCharacters);
            return wideCharacters * textHeight * 1.05d + narrowCharacters * textHeight * 0.62d;
        }

        private static GeneralPlanBoundingBox[] BuildFireNoteObstacles(
            GeneralPlanBoundingBox sourceBox,
            GeneralPlanBoundingBox targetBox,
            IList<GeneralPlanBoundingBox> occupiedNoteBoxes,
            double safeUnitsPerMeter)
        {
            var obstacles = new List<GeneralPlanBoundingBox>();
            // Obstacles are grown by 2.5 m in drawing units, with at least 2 units, so notes keep
            // a visible gap from the entities and from each other.
            var inflate = Math.Max(safeUnitsPerMeter * 2.5d, 2d);

            if (sourceBox != null)
            {
                obstacles.Add(InflateBoundingBox(sourceBox, inflate));
            }

            if (targetBox != null)
            {
                obstacles.Add(InflateBoundingBox(targetBox, inflate));
            }

            if (occupiedNoteBoxes != null)
            {
                obstacles.AddRange(
                    occupiedNoteBoxes
                        .Where(item => item != null)
                        .Select(item => InflateBoundingBox(item, inflate)));
            }

            return obstacles.ToArray();
        }

        /// <summary>
        /// Searches up to 12 tiers and 16 lanes per tier, 192 candidates in all, above the drawing.
        /// It returns the first box that clears every obstacle. If none is found, it returns the
        /// tier-0 center over the anchor without checking obstacles.
        /// </summary>
        private static CadPoint ResolveOutsideFireNoteCenter(
            CadPoint anchorPoint,
            GeneralPlanBoundingBox overallBounds,
            double boxWidth,
            double boxHeight,
            IEnumerable<GeneralPlanBoundingBox> obstacles,
            double safeUnitsPerMeter)
        {
            var anchorX = anchorPoint?.X ?? overallBounds?.CenterX ?? 0d;
            // The base center sits above the top of the overall bounds by the larger of 0.9 box
            // heights and 10 m, plus half a box height. This leaves the whole box above that
            // clearance. Without overall bounds, the anchor's Y is used instead.
            var baseY = (overallBounds?.MaxY ?? anchorPoint?.Y ?? 0d) +
                        Math.Max(boxHeight * 0.9d, safeUnitsPerMeter * 10d) +
                        boxHeight / 2d;
            var horizontalStep = Math.Max(boxWidth + safeUnitsPerMeter * 4d, safeUnitsPerMeter * 22d);
            var verticalStep = Math.Max(boxHeight + safeUnitsPerMeter * 3.5d, safeUnitsPerMeter * 12d);

            for (var tier = 0; tier < 12; tier++)
            {
                var candidateY = baseY + tier * verticalStep;
                for (var lane = 0; lane < 16; lane++)
                {
                    // Lanes alternate around the anchor's X. Lanes 0, 1, 2, 3, 4 give offsets 0,
                    // +1, −1, +2, −2, and so on up to +8 at lane 15. This gives eight steps to the
                    // right but only seven to the left.
                    var offset = lane == 0 ? 0 : ((lane % 2 == 1) ? ((lane + 1) / 2) : -(lane / 2));
                    var candidateCenter = new CadPoint(anchorX + offset * horizontalStep, candidateY);
                    var candidateBox = BuildCenteredBoundingBox(candidateCenter, boxWidth, boxHeight);

                    // Candidates whose bottom edge comes within max(2.5 m, 0.2 box heights) of the
                    // drawing's top are rejected, so notes stay outside the plan area.
                    if (overallBounds != null &&
                        candidateBox.MinY <= overallBounds.MaxY + Math.Max(safeUnitsPerMeter * 2.5d, boxHeight * 0.2d))
                    {
                        continue;
                    }

                    if (IsFireNoteBoxClear(candidateBox, obstacles, safeUnitsPerMeter))
                    {
                        return candidateCenter;
                    }
                }
            }

            return new CadPoint(anchorX, baseY);
        }

        /// <summary>
        /// Pushes the dimension text off the segment midpoint along its left-hand normal, flipping
        /// the direction when the note lies on the other side. For example, A(0,0) to B(10,0) has
        /// normal (0,1), so a note above keeps the direction at +1.
        /// </summary>
        private static CadPoint ResolveFireDimensionTextPoint(
            CadPoint pointA,
            CadPoint pointB,
            CadPoint midPoint,
            CadPoint noteCenter,
            double safeUnitsPerMeter,
            double noteBoxHeight)
        {
            if (pointA == null || pointB == null || midPoint == null)
            {
                return midPoint;
            }

            var deltaX = pointB.X - pointA.X;
            var deltaY = pointB.Y - pointA.Y;
            var distance = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            if (distance <= 0.0001d)
            {
                return midPoint;
            }

            var normalX = -deltaY / distance;
            var normalY = deltaX / distance;
            var direction = 1d;
            if (noteCenter != null)
            {
                var noteOffsetX = noteCenter.X - midPoint.X;
                var noteOffsetY = noteCenter.Y - midPoint.Y;
                var noteProjection = normalX * noteOffsetX + normalY * noteOffsetY;
                direction = noteProjection >= 0d ? 1d : -1d;
            }

            // The offset is min(0.4 box heights, 10 m) but never less than 4 m, all in drawing
            // units.
            var offsetDistance = Math.Max(
                safeUnitsPerMeter * 4d,
                Math.Min(noteBoxHeight * 0.4d, safeUnitsPerMeter * 10d));
            return new CadPoint(
                midPoint.X + normalX * offsetDistance * direction,
                midPoint.Y + normalY * offsetDistance * direction);
        }

        private static GeneralPlanBoundingBox BuildCenteredBoundingBox(CadPoint center, double width, double height)
        {
            return new GeneralPlanBoundingBox
            {
                MinX = center.X - width / 2d,
                MaxX = center.X + width / 2d,
                MinY = center.Y - height / 2d,
                MaxY = center.Y + height / 2d
            };
        }

        private static GeneralPlanBoundingBox InflateBoundingBox(GeneralPlanBoundingBox source, double margin)
        {
            if (source == null)
            {
                return null;
            }

            return new GeneralPlanBoundingBox
            {
                MinX = source.MinX - margin,
                MinY = source.MinY - margin,
                MaxX = source.MaxX + margin,
                MaxY = source.MaxY + margin
            };
        }

        private static bool IsFireNoteBoxClear(
            GeneralPlanBoundingBox candidate,
            IEnumerable<GeneralPlanBoundingBox> obstacles,
            double safeUnitsPerMeter)
        {
            if (candidate == null)
            {
                return false;
            }

            // The candidate is grown by max(1.5 m, 1) on top of the obstacles' own inflation, so
            // the combined clearance is the sum of both margins.
            var margin = Math.Max(safeUnitsPerMeter * 1.5d, 1d);
            var expanded = InflateBoundingBox(candidate, margin);
            return obstacles == null || obstacles.All(item => item == null || !IntersectsBoundingBox(expanded, item));
        }

        /// <summary>
        /// Uses strict comparisons, so boxes that only touch at an edge still count as
        /// intersecting. A null box never intersects.
        /// </summary>
        private static bool IntersectsBoundingBox(GeneralPlanBoundingBox left, GeneralPlanBoundingBox right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return !(left.MaxX < right.MinX ||
                     right.MaxX < left.MinX ||
                     left.MaxY < right.MinY ||
                     right.MaxY < left.MinY);
        }

        /// <summary>
        /// Clamps the anchor into the box, then snaps one coordinate to whichever edge line is
        /// nearest. For example, with box X 0..10, Y 20..30 and anchor (4,5), the distances are
        /// left 4, right 6, bottom 15 and top 25. The left edge wins, giving (0,20). Ties resolve
        /// in the order left, right, bottom, top.
        /// </summary>
        private static CadPoint ResolveLeaderEndPoint(GeneralPlanBoundingBox bounds, CadPoint anchorPoint)
        {
            if (bounds == null || anchorPoint == null)
            {
                return anchorPoint;
            }

            var clampedX = anchorPoint.X <= bounds.MinX
                ? bounds.MinX
                : anchorPoint.X >= bounds.MaxX
                    ? bounds.MaxX
                    : anchorPoint.X;
            var clampedY = anchorPoint.Y <= bounds.MinY
                ? bounds.MinY
                : anchorPoint.Y >= bounds.MaxY
                    ? bounds.MaxY
                    : anchorPoint.Y;

            var distanceToLeft = Math.Abs(anchorPoint.X - bounds.MinX);
            var distanceToRight = Math.Abs(anchorPoint.X - bounds.MaxX);
            var distanceToBottom = Math.Abs(anchorPoint.Y - bounds.MinY);
            var distanceToTop = Math.Abs(anchorPoint.Y - bounds.MaxY);
            var minDistance = Math.Min(Math.Min(distanceToLeft, distanceToRight), Math.Min(distanceToBottom, distanceToTop));

            if (minDistance == distanceToLeft)
            {
                clampedX = bounds.MinX;
            }
            else if (minDistance == distanceToRight)
            {
                clampedX = bounds.MaxX;
            }
            else if (minDistance == distanceToBottom)
            {
                clampedY = bounds.MinY;
            }
            else
            {
                clampedY = bounds.MaxY;
            }

            return new CadPoint(clampedX, clampedY);
        }

        /// <summary>
        /// Prefers the exact nearest points between the closed outlines. It falls back to the
        /// bounding boxes when either outline has fewer than two points or has no usable segments.
        /// </summary>
        private static void ResolveNearestRecordPoints(
            GeneralPlanMarkedEntityRecord sourceRecord,
            GeneralPlanMarkedEntityRecord targetRecord,
            out CadPoint pointA,
            out CadPoint pointB)
        {
            var sourceOutline = GetClosedOutline(sourceRecord);
            var targetOutline = GetClosedOutline(targetRecord);
            if (sourceOutline.Count >= 2 &&
                targetOutline.Count >= 2 &&
                TryResolveNearestPolylinePoints(sourceOutline, targetOutline, out pointA, out pointB))
            {
                return;
            }

            ResolveNearestBoxPoints(
                GeneralPlanBoundingBox.From(sourceRecord),
                GeneralPlanBoundingBox.From(targetRecord),
                out pointA,
                out pointB);
        }

        /// <summary>
        /// Works on each axis separately. If the boxes are apart on an axis, it uses the facing
        /// edges; if they overlap, both points take the middle of the overlap. For example, source
        /// X 0..10 and target 15..20 give 10 and 15, while Y 0..5 and 3..8 give 4 for both.
        /// </summary>
        private static void ResolveNearestBoxPoints(
            GeneralPlanBoundingBox source,
            GeneralPlanBoundingBox target,
            out CadPoint pointA,
            out CadPoint pointB)
        {
            double pointAX;
            double pointBX;

            if (source.MaxX < target.MinX)
            {
                pointAX = source.MaxX;
                pointBX = target.MinX;
            }
            else if (target.MaxX < source.MinX)
            {
                pointAX = source.MinX;
                pointBX = target.MaxX;
            }
            else
            {
                pointAX = pointBX = (Math.Max(source.MinX, target.MinX) + Math.Min(source.MaxX, target.MaxX)) / 2d;
            }

            double pointAY;
            double pointBY;

            if (source.MaxY < target.MinY)
            {
                pointAY = source.MaxY;
                pointBY = target.MinY;
            }
            else if (target.MaxY < source.MinY)
            {
                pointAY = source.MinY;
                pointBY = target.MaxY;
            }
            else
            {
                pointAY = pointBY = (Math.Max(source.MinY, target.MinY) + Math.Min(source.MaxY, target.MaxY)) / 2d;
            }

            pointA = new CadPoint(pointAX, pointAY);
            pointB = new CadPoint(pointBX, pointBY);
        }

        /// <summary>
        /// Brute-forces every pair of segments. A new pair must beat the current best by more than
        /// 1e-9, so among near-equal distances the earliest pair is kept.
        /// </summary>
        private static bool TryResolveNearestPolylinePoints(
            IReadOnlyList<CadPoint> source,
            IReadOnlyList<CadPoint> target,
            out CadPoint pointA,
            out CadPoint pointB)
        {
            pointA = null;
            pointB = null;
            var sourceSegments = BuildSegmentCoordinateList(source);
            var targetSegments = BuildSegmentCoordinateList(target);
            if (sourceSegments.Count == 0 || targetSegments.Count == 0)
            {
                return false;
            }

            var minDistance = double.MaxValue;
            foreach (var src in sourceSegments)
            {
                foreach (var tgt in targetSegments)
                {
                    var detail = GeneralPlanSegmentGapCalculator.ResolveSegMinDistanceDetail(src, tgt);
                    if (detail.Distance + 1e-9 < minDistance)
                    {
                        minDistance = detail.Distance;
                        pointA = BuildCadPoint(detail.PointOnSeg1);
                        pointB = BuildCadPoint(detail.PointOnSeg2);
                    }
                }
            }

            return pointA != null && pointB != null;
        }

        /// <summary>
        /// Pairs only consecutive points. Segments with a null end or a squared length of 1e-12 or
        /// less are dropped, and an outline with fewer than two points yields an empty list.
        /// </summary>
        private static List<double[][]> BuildSegmentCoordinateList(IReadOnlyList<CadPoint> outline)
        {
            var result = new List<double[][]>();
            if (outline == null || outline.Count < 2)
            {
                return result;
            }

            for (var i = 0; i < outline.Count - 1; i++)
            {
                var current = outline[i];
                var next = outline[i + 1];
                if (current == null || next == null || DistanceSquared(current, next) <= 1e-12)
                {
                    continue;
                }

                result.Add(new[]
                {
                    new[] { current.X, current.Y },
                    new[] { next.X, next.Y }
                });
            }

            return result;
        }

        private static CadPoint BuildCadPoint(double[] point)
        {
            if (point == null || point.Length < 2)
            {
                return null;
            }

            return new CadPoint(point[0], point[1]);
        }

        /// <summary>
        /// Builds 36 points around an ellipse whose radii are at least 1, with the radius varied by
        /// ±16% six times per turn, giving a scalloped outline.
        /// </summary>
        private static IReadOnlyList<CadPoint> BuildCloudPolyline(CadPoint center, double width, double height)
        {
            var points = new List<CadPoint>();
            var lobes = 36;
            var radiusX = Math.Max(width / 2d, 1d);
            var radiusY = Math.Max(height / 2d, 1d);

            for (var i = 0; i < lobes; i++)
            {
                var angle = 2d * Math.PI * i / lobes;
                var scale = 1.0d + 0.16d * Math.Sin(angle * 6d);
                var x = center.X + Math.Cos(angle) * radiusX * scale;
                var y = center.Y + Math.Sin(angle) * radiusY * scale;
                points.Add(new CadPoint(x, y));
            }

            return points;
        }

        public void InsertSummaryIntoDrawing()
        {
            // External review issues are imported first, so the review issues loaded below already
            // include them.
            TryImportExternalReviewIssues();
            var preference = LoadPreference();
            var markRecords = _markedEntityStore.LoadByDrawing(BuildDrawingKey());
            var batchRecords = _batchGroupStore.LoadByDrawing(BuildDrawingKey());
            var drawingKey = BuildDrawingKey();
            var strictReviewIssues = _reviewIssueStore.LoadByDrawing(drawingKey);
            var diagnostics = BuildLayerDiagnostics();
            var summaryIssues = BuildSummaryIssues(strictReviewIssues, diagnostics, markRecords, drawingKey);

            // Returns early only when there are no marks, batches, summary issues or diagnostics
            // and both the project name and the standard summary are blank.
            if (markRecords.Count == 0 &&
                batchRecords.Count == 0 &&
                summaryIssues.Count == 0 &&
                !diagnostics.HasContent &&
                string.IsNullOrWhiteSpace(preference.ProjectName) &&
                string.IsNullOrWhiteSpace(preference.StandardSummary))
            {
                _environment.MessageService.WriteMessage("当前图纸暂无可插入的总图汇总数据。");
                return;
            }

            var insertPoint = _environment.DraftingService.PromptForPoint("请选择总图汇总插入点:");
            // A null point means the user cancelled the prompt, so nothing is drawn and no layer
            // is created.
            if (insertPoint == null)
            {
                _environment.MessageService.WriteMessage("总图汇总插入已取消。");
                return;
            }

            _environment.LayerService.EnsureLayer(new CadLayerDefinition(SummaryLayerName, 2));
            DrawSummarySheet(
                insertPoint,
                preference,
                markRecords,
                batchRecords,
                diagnostics,
                summaryIssues);

            _environment.MessageService.WriteMessage("智慧总图汇总已插入图中。");
        }

        /// <summary>
        /// The keyword lists are checked in order and the first match wins. For example, a name
        /// containing both "道路" and "围墙" is classified as road. Names that match nothing, including
        /// null, fall back to "建构筑物".
        /// </summary>
        private static string ResolveCategory(string layerName)
        {
            var normalized = layerName ?? string.Empty;
            if (ContainsAny(normalized, new[] { "道路中线", "道路中心线", "路中线", "道路边线", "道路边", "道路", "ROAD" }))
            {
                return "道路";
            }

            if (ContainsAny(normalized, new[] { "用地红线", "红线", "用地界限", "用地界线", "用地边界", "厂界", "厂区围墙", "围墙", "边界", "REDLINE", "BOUNDARY", "WALL" }))
            {
                return "边界";
            }

            if (ContainsAny(normalized, new[] { "厂房", "车间", "生产", "WORKSHOP", "FACTORY" }))
            {
                return "厂房";
            }

            if (ContainsAny(normalized, new[] { "仓库", "WAREHOUSE" }))
            {
                return "仓库";
            }

            if (ContainsAny(normalized, new[] { "储罐", "罐区", "TANK" }))
            {
                return "储罐/罐区";
            }

            return "建构筑物";
        }
    }
}
