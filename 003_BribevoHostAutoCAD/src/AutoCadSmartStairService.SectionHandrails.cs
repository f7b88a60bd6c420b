/*
 * Builds the section-view geometry for stair handrails and balusters and draws it through
 * AppendLine and AppendRectangle. Every drawing call passes the same space, transaction, ids,
 * basePoint and rotation, so all coordinates here are local: X runs along the stair and Y is
 * height. For each run, the code first derives a sloped two-line handrail band from the step
 * layout. It then draws the band's lines, and then draws baluster pairs clipped to the band's X
 * span. For two meeting runs, band lines are intersected to place trim rectangles at the joints.
 * The band ends are cut back at those rectangles before the lines and bars are drawn. The
 * remaining members are shared geometry helpers: infinite-line intersection, linear interpolation,
 * trimming at an X value or a rectangle, and thin run wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartStairService
    {
        private static partial class StairPlanRenderer
        {
            private static void DrawSectionOpeningSymbol(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double wallLeft,
                double wallRight,
                double bottom,
                double top)
            {
                // Skips drawing when the opening has less than 0.001 of height or width. A zero or
                // inverted box would otherwise produce degenerate or flipped lines.
                if (top <= bottom + 1e-3 || wallRight <= wallLeft + 1e-3)
                {
                    return;
                }

                var wallWidth = wallRight - wallLeft;
                // The inner stair lines sit inside each wall by 32% of the width, clamped to
                // 30..60. Example: width 100 gives 32, so the lines fall at wallLeft+32 and
                // wallRight-32. Width 500 gives 160, clamped to 60.
                var openingPairGap = Math.Max(30.0, Math.Min(60.0, wallWidth * 0.32));
                var leftStairX = wallLeft + openingPairGap;
                var rightStairX = wallRight - openingPairGap;
                // On narrow openings the two inner lines would cross or nearly touch. Example:
                // width 50 gives a gap of 30, so left=30 and right=20; they then fall back to the
                // wall edges.
                if (rightStairX <= leftStairX + 1.0)
                {
                    leftStairX = wallLeft;
                    rightStairX = wallRight;
                }

                // Draws four lines: top and bottom span the full wall width, and two verticals at
                // the stair X positions join them. After the fallback, this becomes a plain
                // rectangle.
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    wallLeft,
                    top,
                    wallRight,
                    top,
                    SectionOpeningLayerName,
                    4);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    leftStairX,
                    bottom,
                    leftStairX,
                    top,
                    SectionOpeningLayerName,
                    4);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    rightStairX,
                    bottom,
                    rightStairX,
                    top,
                    SectionOpeningLayerName,
                    4);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    wallLeft,
                    bottom,
                    wallRight,
                    bottom,
                    SectionOpeningLayerName,
                    4);
            }

            private static void DrawLowerRunHandrailV2(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double startY,
                double endX,
                double endY,
                int stepCount,
                double treadWidth,
                double riserHeight,
                double handrailHeight,
                double handrailGap,
                double balusterPairGap)
            {
                // A run with no steps, no tread, or no horizontal extent draws nothing. endX and
                // endY serve only this guard; the band length comes from stepCount and treadWidth.
                if (stepCount <= 0 || treadWidth <= 0 || Math.Abs(endX - startX) < 1e-3)
                {
                    return;
                }

                // Baluster pairs stand on each step except the last one. A single-step run still
                // gets one position.
                var stepBlockCount = Math.Max(1, stepCount - 1);
                // Each baluster centre sits 12% of the tread into the step, clamped to 18..36.
                // Example: tread 280 gives 33.6.
                var balusterInset = Math.Max(18.0, Math.Min(36.0, treadWidth * 0.12));
                // The band extends half a pair gap beyond the first and last baluster centres, so
                // both bars of the end pairs fall inside it. Example: stepCount 10, tread 280, gap
                // 40 gives a band from startX+13.6 to startX+2293.6.
                var handrailBandStartX = startX + balusterInset - balusterPairGap * 0.5;
                var handrailBandEndX = startX + (stepBlockCount - 1) * treadWidth + balusterInset + balusterPairGap * 0.5;
                // Only reached when balusterPairGap is zero or negative on a one-step run, where
                // the start and end collapse or cross.
                if (handrailBandEndX <= handrailBandStartX)
                {
                    return;
                }

                var firstBalusterCenter = startX + balusterInset;
                var lastBalusterCenter = startX + (stepBlockCount - 1) * treadWidth + balusterInset;
                // The top rail passes handrailHeight above the first and last step tops, rising
                // one riser per tread. Example: riser 170 and 9 blocks give a last top at
                // startY+8*170+900 = startY+2260 with handrailHeight 900.
                var firstTopY = startY + handrailHeight;
                var lastTopY = startY + (stepBlockCount - 1) * riserHeight + handrailHeight;
                // The rail heights at the band ends are extrapolated along the line through the
                // two baluster-centre points. That keeps the rail slope when the band is widened
                // by half a gap on each side.
                var handrailStartY = InterpolateLinear(firstBalusterCenter, firstTopY, lastBalusterCenter, lastTopY, handrailBandStartX);
                var handrailEndY = InterpolateLinear(firstBalusterCenter, firstTopY, lastBalusterCenter, lastTopY, handrailBandEndX);
                // The bottom rail runs parallel to the top, handrailGap lower. Balusters stop at
                // this line.
                var balusterStartY = handrailStartY - handrailGap;
                var balusterEndY = handrailEndY - handrailGap;

                DrawHandrailBandV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    handrailBandStartX,
                    handrailStartY,
                    handrailBandEndX,
                    handrailEndY,
                    balusterStartY,
                    balusterEndY);

                // Bars are clipped to the same band X span that was just drawn, so no bar sticks
                // out past a rail end.
                DrawStepMountedBarsV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    handrailBandStartX,
                    handrailBandEndX,
                    startX,
                    startY,
                    treadWidth,
                    riserHeight,
                    stepCount,
                    balusterStartY,
                    balusterEndY,
                    balusterPairGap,
                    true);
            }

            /// <summary>
            /// Mirrors DrawLowerRunHandrailV2 for a run whose steps drop by one riser per tread.
            /// Only the sign of the riser term and the ascending flag passed to the bars differ.
            /// </summary>
            private static void DrawUpperRunHandrailV2(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double startY,
                double endX,
                double endY,
                int stepCount,
                double treadWidth,
                double riserHeight,
                double handrailHeight,
                double handrailGap,
                double balusterPairGap)
            {
                if (stepCount <= 0 || treadWidth <= 0 || Math.Abs(endX - startX) < 1e-3)
                {
                    return;
                }

                var stepBlockCount = Math.Max(1, stepCount - 1);
                var balusterInset = Math.Max(18.0, Math.Min(36.0, treadWidth * 0.12));
                var handrailBandStartX = startX + balusterInset - balusterPairGap * 0.5;
                var handrailBandEndX = startX + (stepBlockCount - 1) * treadWidth + balusterInset + balusterPairGap * 0.5;
                if (handrailBandEndX <= handrailBandStartX)
                {
                    return;
                }

                var firstBalusterCenter = startX + balusterInset;
                var lastBalusterCenter = startX + (stepBlockCount - 1) * treadWidth + balusterInset;
                var firstTopY = startY + handrailHeight;
                // Subtracting risers makes the rail slope downward. Example: riser 170 and 9
                // blocks put the last top at startY-1360+handrailHeight.
                var lastTopY = startY - (stepBlockCount - 1) * riserHeight + handrailHeight;
                var handrailStartY = InterpolateLinear(firstBalusterCenter, firstTopY, lastBalusterCenter, lastTopY, handrailBandStartX);
                var handrailEndY = InterpolateLinear(firstBalusterCenter, firstTopY, lastBalusterCenter, lastTopY, handrailBandEndX);
                var balusterStartY = handrailStartY - handrailGap;
                var balusterEndY = handrailEndY - handrailGap;

                DrawHandrailBandV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    handrailBandStartX,
                    handrailStartY,
                    handrailBandEndX,
                    handrailEndY,
                    balusterStartY,
                    balusterEndY);

                DrawStepMountedBarsV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    handrailBandStartX,
                    handrailBandEndX,
                    startX,
                    startY,
                    treadWidth,
                    riserHeight,
                    stepCount,
                    balusterStartY,
                    balusterEndY,
                    balusterPairGap,
                    false);
            }

            /// <summary>
            /// Draws the handrail as two lines between the same X ends: the top edge and the bottom
            /// edge of the band.
            /// </summary>
            private static void DrawHandrailBandV2(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double topStartY,
                double endX,
                double topEndY,
                double bottomStartY,
                double bottomEndY)
            {
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    startX,
                    topStartY,
                    endX,
                    topEndY,
                    PlanLayerName,
                    3);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    startX,
                    bottomStartY,
                    endX,
                    bottomEndY,
                    PlanLayerName,
                    3);
            }

            /// <summary>
            /// Joins a lower and an upper run band at up to two trim rectangles, then draws the cut
            /// rail lines and the bars beneath them. It returns false when neither rectangle
            /// applies, and nothing is drawn in that case. The ascending flag for the bars is true
            /// for the lower run and false for the upper run. The band inputs have the same shape
            /// as the outputs of TryBuildHandrailBandData.
            /// </summary>
            private static bool TryDrawRectTrimmedDualRunHandrails(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double lowerStairStartX,
                double lowerStairStartY,
                int lowerStepCount,
                double lowerTreadWidth,
                double lowerRiserHeight,
                double upperStairStartX,
                double upperStairStartY,
                int upperStepCount,
                double upperTreadWidth,
                double upperRiserHeight,
                double balusterPairGap,
                double lowerBandStartX,
                double lowerBandEndX,
                double lowerTopStartY,
                double lowerTopEndY,
                double lowerBottomStartY,
                double lowerBottomEndY,
                double upperBandStartX,
                double upperBandEndX,
                double upperTopStartY,
                double upperTopEndY,
                double upperBottomStartY,
                double upperBottomEndY)
            {
                var lowerTopStart = new Point2d(lowerBandStartX, lowerTopStartY);
                var lowerTopEnd = new Point2d(lowerBandEndX, lowerTopEndY);
                var lowerBottomStart = new Point2d(lowerBandStartX, lowerBottomStartY);
                var lowerBottomEnd = new Point2d(lowerBandEndX, lowerBottomEndY);
                var upperTopStart = new Point2d(upperBandStartX, upperTopStartY);
                var upperTopEnd = new Point2d(upperBandEndX, upperTopEndY);
                var upperBottomStart = new Point2d(upperBandStartX, upperBottomStartY);
                var upperBottomEnd = new Point2d(upperBandEndX, upperBottomEndY);
                // Becomes true once at least one trim rectangle has been drawn. The rail lines are
                // drawn only when it is true.
                var drawConnector = false;
                // The floor-side joint is where the lower band's bottom line meets the upper
                // band's top line. That rectangle's right edge is the X at which the band starts
                // are cut.
                if (TryBuildHandrailTrimRectangleAtFloorSide(
                        lowerTopStart,
                        lowerTopEnd,
                        lowerBottomStart,
                        lowerBottomEnd,
                        upperTopStart,
                        upperTopEnd,
                        upperBottomStart,
                        upperBottomEnd,
                        out var floorRectLeft,
                        out var floorRectRight,
                        out var floorRectBottom,
                        out var floorRectTop,
                        out var floorLinkAnchor))
                {
                    var floorLinkX = floorLinkAnchor.X;
                    // The floor-side trim is used only when that X lies strictly inside all four
                    // lines' X ranges and within 260 units of each start. This keeps a far-off
                    // intersection from cutting away most of a rail.
                    if (IsTrimNearLineStart(lowerTopStart, lowerTopEnd, floorLinkX, 260.0) &&
                        IsTrimNearLineStart(lowerBottomStart, lowerBottomEnd, floorLinkX, 260.0) &&
                        IsTrimNearLineStart(upperTopStart, upperTopEnd, floorLinkX, 260.0) &&
                        IsTrimNearLineStart(upperBottomStart, upperBottomEnd, floorLinkX, 260.0))
                    {
                        // Each line's start is replaced by its point at floorLinkX, so the rails
                        // begin at the rectangle's right edge. A line with no horizontal extent
                        // cannot be cut, and the method then returns false.
                        if (!TryTrimLineAtVerticalX(lowerTopStart, lowerTopEnd, true, floorLinkX, out lowerTopStart, out lowerTopEnd) ||
                            !TryTrimLineAtVerticalX(lowerBottomStart, lowerBottomEnd, true, floorLinkX, out lowerBottomStart, out lowerBottomEnd) ||
                            !TryTrimLineAtVerticalX(upperTopStart, upperTopEnd, true, floorLinkX, out upperTopStart, out upperTopEnd) ||
                            !TryTrimLineAtVerticalX(upperBottomStart, upperBottomEnd, true, floorLinkX, out upperBottomStart, out upperBottomEnd))
                        {
                            return false;
                        }

                        AppendRectangle(
                            space,
                            transaction,
                            ids,
                            basePoint,
                            rotation,
                            floorRectLeft,
                            floorRectBottom,
                            floorRectRight,
                            floorRectTop,
                            PlanLayerName,
                            7);
                        drawConnector = true;
                    }
                }

                // The second joint is where the lower top line meets the upper bottom line. Line
                // ends are cut at that rectangle's left edge, which is ConcretePatternScale left
                // of the intersection.
                if (TryBuildHandrailTrimRectangle(
                        lowerBandStartX,
                        lowerBandEndX,
                        lowerTopStartY,
                        lowerTopEndY,
                        lowerBottomStartY,
                        lowerBottomEndY,
                        upperBandStartX,
                        upperBandEndX,
                        upperTopStartY,
                        upperTopEndY,
                        upperBottomStartY,
                        upperBottomEndY,
                        out var rectLeft,
                        out var rectRight,
                        out var rectBottom,
                        out var rectTop,
                        out var linkAnchor))
                {
                    // These trims start from the points that the floor-side step may already have
                    // cut. Only the ends move here, so both cuts can apply to the same line.
                    if (!TryTrimLineAtVerticalX(lowerTopStart, lowerTopEnd, false, rectLeft, out lowerTopStart, out lowerTopEnd) ||
                        !TryTrimLineAtVerticalX(lowerBottomStart, lowerBottomEnd, false, rectLeft, out lowerBottomStart, out lowerBottomEnd) ||
                        !TryTrimLineAtVerticalX(upperTopStart, upperTopEnd, false, rectLeft, out upperTopStart, out upperTopEnd) ||
                        !TryTrimLineAtVerticalX(upperBottomStart, upperBottomEnd, false, rectLeft, out upperBottomStart, out upperBottomEnd))
                    {
                        return false;
                    }

                    AppendRectangle(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        rectLeft,
                        rectBottom,
                        rectRight,
                        rectTop,
                        PlanLayerName,
                        7);
                    drawConnector = true;
                }

                if (!drawConnector)
                {
                    return false;
                }

                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    lowerTopStart.X,
                    lowerTopStart.Y,
                    lowerTopEnd.X,
                    lowerTopEnd.Y,
                    PlanLayerName,
                    3);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    lowerBottomStart.X,
                    lowerBottomStart.Y,
                    lowerBottomEnd.X,
                    lowerBottomEnd.Y,
                    PlanLayerName,
                    3);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    upperTopStart.X,
                    upperTopStart.Y,
                    upperTopEnd.X,
                    upperTopEnd.Y,
                    PlanLayerName,
                    3);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    upperBottomStart.X,
                    upperBottomStart.Y,
                    upperBottomEnd.X,
                    upperBottomEnd.Y,
                    PlanLayerName,
                    3);

                // The bar routine interpolates from its band start to its band end. Ordering each
                // bottom line by X keeps the band span and the heights paired correctly whichever
                // way the line was stored.
                NormalizeLineByX(lowerBottomStart, lowerBottomEnd, out var lowerBalusterMin, out var lowerBalusterMax);
                NormalizeLineByX(upperBottomStart, upperBottomEnd, out var upperBalusterMin, out var upperBalusterMax);
                // Bars use the trimmed bottom lines as their band. Pairs whose bars would fall
                // outside the cut span are skipped, so no bar appears beneath a removed stretch of
                // rail.
                DrawStepMountedBarsV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    lowerBalusterMin.X,
                    lowerBalusterMax.X,
                    lowerStairStartX,
                    lowerStairStartY,
                    lowerTreadWidth,
                    lowerRiserHeight,
                    lowerStepCount,
                    lowerBalusterMin.Y,
                    lowerBalusterMax.Y,
                    balusterPairGap,
                    true);

                DrawStepMountedBarsV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    upperBalusterMin.X,
                    upperBalusterMax.X,
                    upperStairStartX,
                    upperStairStartY,
                    upperTreadWidth,
                    upperRiserHeight,
                    upperStepCount,
                    upperBalusterMin.Y,
                    upperBalusterMax.Y,
                    balusterPairGap,
                    false);

                return true;
            }

            /// <summary>
            /// Accepts a trim X only if it lies more than 0.5 inside the line's X range and within
            /// maxDistanceFromStart of the start point. Example: a line from X 0 to 2000 with a
            /// limit of 260 accepts 200 and rejects 300. A limit below 1 is treated as 1.
            /// </summary>
            private static bool IsTrimNearLineStart(Point2d start, Point2d end, double trimX, double maxDistanceFromStart)
            {
                var minX = Math.Min(start.X, end.X);
                var maxX = Math.Max(start.X, end.X);
                if (trimX <= minX + 0.5 || trimX >= maxX - 0.5)
                {
                    return false;
                }

                return Math.Abs(trimX - start.X) <= Math.Max(1.0, maxDistanceFromStart);
            }

            /// <summary>
            /// Draws a 10-unit-wide rectangle at one end of a band, spanning the band's height
            /// there. At the start it lies left of the end point's larger X; at the end it lies
            /// right of the smaller X. Example: start points (100,1000) and (100,950) give X
            /// 90..100 and Y 950..1000.
            /// </summary>
            private static void DrawHandrailOuterEndCap(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                Point2d topStart,
                Point2d topEnd,
                Point2d bottomStart,
                Point2d bottomEnd,
                bool capAtStart)
            {
                var topPoint = capAtStart ? topStart : topEnd;
                var bottomPoint = capAtStart ? bottomStart : bottomEnd;
                const double capThickness = 10.0;
                double left;
                double right;
                if (capAtStart)
                {
                    right = Math.Max(topPoint.X, bottomPoint.X);
                    left = right - capThickness;
                }
                else
                {
                    left = Math.Min(topPoint.X, bottomPoint.X);
                    right = left + capThickness;
                }

                var top = Math.Max(topPoint.Y, bottomPoint.Y);
                var bottom = Math.Min(topPoint.Y, bottomPoint.Y);
                // Skips the cap when the band has no more than 1 unit of height at that end. The
                // width check cannot fail while capThickness is 10.
                if (top <= bottom + 1.0 || right <= left + 0.5)
                {
                    return;
                }

                AppendRectangle(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    left,
                    bottom,
                    right,
                    top,
                    PlanLayerName,
                    7);
            }

            /// <summary>
            /// Places the rectangle at the inner joint, where the lower band's top line crosses the
            /// upper band's bottom line. It returns false if those lines are parallel or the
            /// rectangle would be under 1 unit tall. The out values are zeroed first so that every
            /// failing path still assigns them.
            /// </summary>
            private static bool TryBuildHandrailTrimRectangle(
                double lowerBandStartX,
                double lowerBandEndX,
                double lowerTopStartY,
                double lowerTopEndY,
                double lowerBottomStartY,
                double lowerBottomEndY,
                double upperBandStartX,
                double upperBandEndX,
                double upperTopStartY,
                double upperTopEndY,
                double upperBottomStartY,
                double upperBottomEndY,
                out double rectLeft,
                out double rectRight,
                out double rectBottom,
                out double rectTop,
                out Point2d innerIntersection)
            {
                rectLeft = 0.0;
                rectRight = 0.0;
                rectBottom = 0.0;
                rectTop = 0.0;
                innerIntersection = Point2d.Origin;
                if (!TryIntersectInfiniteLines2D(
                        new Point2d(lowerBandStartX, lowerTopStartY),
                        new Point2d(lowerBandEndX, lowerTopEndY),
                        new Point2d(upperBandStartX, upperBottomStartY),
                        new Point2d(upperBandEndX, upperBottomEndY),
                        out innerIntersection))
                {
                    return false;
                }

                rectRight = innerIntersection.X;
                // The rectangle is ConcretePatternScale wide and ends at the intersection X. Its
                // bottom sits a fixed 140 below the intersection.
                rectLeft = rectRight - ConcretePatternScale;
                rectBottom = innerIntersection.Y - 140.0;
                // The top is the upper band's top line at rectRight, found by intersecting it with
                // a vertical through that X. The ±2000 points only define the vertical's
                // direction, since the intersection uses infinite lines.
                if (!TryIntersectInfiniteLines2D(
                        new Point2d(upperBandStartX, upperTopStartY),
                        new Point2d(upperBandEndX, upperTopEndY),
                        new Point2d(rectRight, innerIntersection.Y - 2000.0),
                        new Point2d(rectRight, innerIntersection.Y + 2000.0),
                        out var upperEdgePoint))
                {
                    return false;
                }

                rectTop = upperEdgePoint.Y;
                return rectTop > rectBottom + 1.0;
            }

            /// <summary>
            /// Places the rectangle at the outer joint, where the lower band's bottom line crosses
            /// the upper band's top line. Its top is that point and it hangs 150 below. The final
            /// check fails only if the lines are parallel, because 150 always exceeds 1.
            /// </summary>
            private static bool TryBuildHandrailTrimRectangleAtFloorSide(
                Point2d lowerTopStart,
                Point2d lowerTopEnd,
                Point2d lowerBottomStart,
                Point2d lowerBottomEnd,
                Point2d upperTopStart,
                Point2d upperTopEnd,
                Point2d upperBottomStart,
                Point2d upperBottomEnd,
                out double rectLeft,
                out double rectRight,
                out double rectBottom,
                out double rectTop,
                out Point2d outerIntersection)
            {
                rectLeft = 0.0;
                rectRight = 0.0;
                rectBottom = 0.0;
                rectTop = 0.0;
                outerIntersection = Point2d.Origin;

                if (!TryIntersectInfiniteLines2D(lowerBottomStart, lowerBottomEnd, upperTopStart, upperTopEnd, out outerIntersection))
                {
                    return false;
                }

                rectRight = outerIntersection.X;
                rectLeft = rectRight - ConcretePatternScale;
                rectTop = outerIntersection.Y;
                rectBottom = rectTop - 150.0;
                return rectTop > rectBottom + 1.0;
            }

            /// <summary>
            /// Replaces one end of a segment with the nearest crossing of the segment's infinite
            /// line with the rectangle's edges. The nearest is measured from the end being trimmed.
            /// No crossing leaves the points unchanged and returns false. Crossings are not limited
            /// to the segment itself, so the result can lengthen the line.
            /// </summary>
            private static bool TryTrimLineAtRectangle(
                Point2d start,
                Point2d end,
                bool trimStart,
                double rectLeft,
                double rectRight,
                double rectBottom,
                double rectTop,
                out Point2d trimmedStart,
                out Point2d trimmedEnd)
            {
                trimmedStart = start;
                trimmedEnd = end;
                var intersections = CollectLineRectangleIntersections(start, end, rectLeft, rectRight, rectBottom, rectTop);
                if (intersections.Count == 0)
                {
                    return false;
                }

                var nearPoint = trimStart ? start : end;
                var trimPoint = intersections
                    .OrderBy(item => item.GetDistanceTo(nearPoint))
                    .First();
                if (trimStart)
                {
                    trimmedStart = trimPoint;
                }
                else
                {
                    trimmedEnd = trimPoint;
                }

                return true;
            }

            /// <summary>
            /// Moves one end to the line's own point at trimX, extrapolating when trimX lies
            /// outside the segment. Example: (0,0)-(280,170) trimmed at X 140 gives (140,85). A
            /// vertical segment has no single Y at that X and returns false.
            /// </summary>
            private static bool TryTrimLineAtVerticalX(
                Point2d start,
                Point2d end,
                bool trimStart,
                double trimX,
                out Point2d trimmedStart,
                out Point2d trimmedEnd)
            {
                trimmedStart = start;
                trimmedEnd = end;
                if (Math.Abs(end.X - start.X) < 0.001)
                {
                    return false;
                }

                var trimY = InterpolateLinear(start.X, start.Y, end.X, end.Y, trimX);
                var trimPoint = new Point2d(trimX, trimY);
                if (trimStart)
                {
                    trimmedStart = trimPoint;
                }
                else
                {
                    trimmedEnd = trimPoint;
                }

                return true;
            }

            /// <summary>
            /// Tests the line against the left, right, top and bottom edges in that order. A
            /// crossing exactly at a corner is found by two edges but kept only once.
            /// </summary>
            private static List<Point2d> CollectLineRectangleIntersections(
                Point2d start,
                Point2d end,
                double rectLeft,
                double rectRight,
                double rectBottom,
                double rectTop)
            {
                var points = new List<Point2d>();
                TryAddUniqueIntersection(points, start, end, new Point2d(rectLeft, rectBottom), new Point2d(rectLeft, rectTop), rectLeft, rectRight, rectBottom, rectTop);
                TryAddUniqueIntersection(points, start, end, new Point2d(rectRight, rectBottom), new Point2d(rectRight, rectTop), rectLeft, rectRight, rectBottom, rectTop);
                TryAddUniqueIntersection(points, start, end, new Point2d(rectLeft, rectTop), new Point2d(rectRight, rectTop), rectLeft, rectRight, rectBottom, rectTop);
                TryAddUniqueIntersection(points, start, end, new Point2d(rectLeft, rectBottom), new Point2d(rectRight, rectBottom), rectLeft, rectRight, rectBottom, rectTop);
                return points;
            }

            /// <summary>
            /// Keeps an edge crossing only if it lies within 0.5 of the edge's span. Points are
            /// also dropped when they sit within 0.5 of one already stored.
            /// </summary>
            private static void TryAddUniqueIntersection(
                List<Point2d> points,
                Point2d lineStart,
                Point2d lineEnd,
                Point2d edgeStart,
                Point2d edgeEnd,
                double rectLeft,
                double rectRight,
                double rectBottom,
                double rectTop)
            {
                if (!TryIntersectInfiniteLines2D(lineStart, lineEnd, edgeStart, edgeEnd, out var intersection))
                {
                    return;
                }

                var vertical = Math.Abs(edgeStart.X - edgeEnd.X) < 0.001;
                var horizontal = Math.Abs(edgeStart.Y - edgeEnd.Y) < 0.001;
                if (vertical)
                {
                    if (intersection.Y < rectBottom - 0.5 || intersection.Y > rectTop + 0.5)
                    {
                        return;
                    }
                }
                else if (horizontal)
                {
                    if (intersection.X < rectLeft - 0.5 || intersection.X > rectRight + 0.5)
                    {
                        return;
                    }
                }

                if (points.Any(item => item.GetDistanceTo(intersection) < 0.5))
                {
                    return;
                }

                points.Add(intersection);
            }

            /// <summary>
            /// Returns the two points ordered by X, keeping the first one when the X values are
            /// equal.
            /// </summary>
            private static void NormalizeLineByX(Point2d first, Point2d second, out Point2d minPoint, out Point2d maxPoint)
            {
                if (first.X <= second.X)
                {
                    minPoint = first;
                    maxPoint = second;
                    return;
                }

                minPoint = second;
                maxPoint = first;
            }

            /// <summary>
            /// Finds the heights of all four band lines on one vertical placed at the larger of the
            /// two band starts. It fails if any line is vertical and so never meets it. All four
            /// points lie on that vertical, so their X values agree up to rounding, and the average
            /// equals approximateConnectorX.
            /// </summary>
            private static bool TryResolveGeneratedHandrailConnector(
                double lowerBandStartX,
                double lowerBandEndX,
                double lowerTopStartY,
                double lowerTopEndY,
                double lowerBottomStartY,
                double lowerBottomEndY,
                double upperBandStartX,
                double upperBandEndX,
                double upperTopStartY,
                double upperTopEndY,
                double upperBottomStartY,
                double upperBottomEndY,
                out double connectorX,
                out double lowerTopConnectorY,
                out double upperTopConnectorY,
                out double lowerBottomConnectorY,
                out double upperBottomConnectorY)
            {
                connectorX = 0.0;
                lowerTopConnectorY = 0.0;
                upperTopConnectorY = 0.0;
                lowerBottomConnectorY = 0.0;
                upperBottomConnectorY = 0.0;

                var approximateConnectorX = Math.Max(lowerBandStartX, upperBandStartX);
                // Each anchor spans 2000 beyond the band heights, but only its X matters, since
                // the intersection treats both pairs as infinite lines.
                var topConnectorAnchorStart = new Point2d(approximateConnectorX, Math.Min(lowerTopStartY, upperTopEndY) - 2000.0);
                var topConnectorAnchorEnd = new Point2d(approximateConnectorX, Math.Max(lowerTopEndY, upperTopStartY) + 2000.0);
                var bottomConnectorAnchorStart = new Point2d(approximateConnectorX, Math.Min(lowerBottomStartY, upperBottomEndY) - 2000.0);
                var bottomConnectorAnchorEnd = new Point2d(approximateConnectorX, Math.Max(lowerBottomEndY, upperBottomStartY) + 2000.0);

                if (!TryIntersectInfiniteLines2D(new Point2d(lowerBandStartX, lowerTopStartY), new Point2d(lowerBandEndX, lowerTopEndY), topConnectorAnchorStart, topConnectorAnchorEnd, out var lowerTopConnector) ||
                    !TryIntersectInfiniteLines2D(new Point2d(upperBandStartX, upperTopStartY), new Point2d(upperBandEndX, upperTopEndY), topConnectorAnchorStart, topConnectorAnchorEnd, out var upperTopConnector) ||
                    !TryIntersectInfiniteLines2D(new Point2d(lowerBandStartX, lowerBottomStartY), new Point2d(lowerBandEndX, lowerBottomEndY), bottomConnectorAnchorStart, bottomConnectorAnchorEnd, out var lowerBottomConnector) ||
                    !TryIntersectInfiniteLines2D(new Point2d(upperBandStartX, upperBottomStartY), new Point2d(upperBandEndX, upperBottomEndY), bottomConnectorAnchorStart, bottomConnectorAnchorEnd, out var upperBottomConnector))
                {
                    return false;
                }

                connectorX = (lowerTopConnector.X + upperTopConnector.X + lowerBottomConnector.X + upperBottomConnector.X) / 4.0;
                lowerTopConnectorY = lowerTopConnector.Y;
                upperTopConnectorY = upperTopConnector.Y;
                lowerBottomConnectorY = lowerBottomConnector.Y;
                upperBottomConnectorY = upperBottomConnector.Y;
                return true;
            }

            /// <summary>
            /// Writes each line as a·x + b·y = c and solves the pair with Cramer's rule. Example:
            /// (0,0)-(2,2) and (0,2)-(2,0) give det = -8 and the point (1,1).
            /// </summary>
            private static bool TryIntersectInfiniteLines2D(
                Point2d p1,
                Point2d p2,
                Point2d p3,
                Point2d p4,
                out Point2d intersection)
            {
                intersection = Point2d.Origin;

                var a1 = p2.Y - p1.Y;
                var b1 = p1.X - p2.X;
                var c1 = a1 * p1.X + b1 * p1.Y;

                var a2 = p4.Y - p3.Y;
                var b2 = p3.X - p4.X;
                var c2 = a2 * p3.X + b2 * p3.Y;

                var det = a1 * b2 - a2 * b1;
                // A near-zero determinant means the lines are parallel, or one pair has coincident
                // points. The method then reports no intersection and leaves the output at the
                // origin.
                if (Math.Abs(det) < 1e-9)
                {
                    return false;
                }

                var x = (b2 * c1 - b1 * c2) / det;
                var y = (a1 * c2 - a2 * c1) / det;
                intersection = new Point2d(x, y);
                return true;
            }

            /// <summary>
            /// Computes the same band as the two V2 run methods, but returns it as values without
            /// drawing. ascending selects whether the last step is one riser above or below per
            /// tread. The outputs are zero whenever the method returns false.
            /// </summary>
            private static bool TryBuildHandrailBandData(
                double startX,
                double startY,
                double endX,
                double endY,
                int stepCount,
                double treadWidth,
                double riserHeight,
                double handrailHeight,
                double handrailGap,
                double balusterPairGap,
                bool ascending,
                out double bandStartX,
                out double bandEndX,
                out double topStartY,
                out double topEndY,
                out double bottomStartY,
                out double bottomEndY)
            {
                bandStartX = 0.0;
                bandEndX = 0.0;
                topStartY = 0.0;
                topEndY = 0.0;
                bottomStartY = 0.0;
                bottomEndY = 0.0;
                // Mirrors the guard in the run methods. endX and endY only decide whether the run
                // has horizontal extent.
                if (stepCount <= 0 || treadWidth <= 0 || Math.Abs(endX - startX) < 1e-3)
                {
                    return false;
                }

                var stepBlockCount = Math.Max(1, stepCount - 1);
                var firstBalusterCenterX = startX + Math.Max(18.0, Math.Min(36.0, treadWidth * 0.12));
                bandStartX = firstBalusterCenterX - balusterPairGap * 0.5;
                var firstTopY = startY + handrailHeight;
                var lastTopY = ascending
                    ? startY + (stepBlockCount - 1) * riserHeight + handrailHeight
                    : startY - (stepBlockCount - 1) * riserHeight + handrailHeight;
                bandEndX = startX + (stepBlockCount - 1) * treadWidth +
                            Math.Max(18.0, Math.Min(36.0, treadWidth * 0.12)) + balusterPairGap * 0.5;
                if (bandEndX <= bandStartX)
                {
                    return false;
                }

                var lastBalusterCenterX = startX + (stepBlockCount - 1) * treadWidth +
                                           Math.Max(18.0, Math.Min(36.0, treadWidth * 0.12));
                topStartY = InterpolateLinear(firstBalusterCenterX, firstTopY, lastBalusterCenterX, lastTopY, bandStartX);
                topEndY = InterpolateLinear(firstBalusterCenterX, firstTopY, lastBalusterCenterX, lastTopY, bandEndX);
                bottomStartY = topStartY - handrailGap;
                bottomEndY = topEndY - handrailGap;
                return true;
            }

            /// <summary>
            /// Draws a pair of vertical bars on each step block, balusterPairGap apart and centred
            /// at the baluster inset. Each bar rises from the step top to the band's bottom line at
            /// the bar's X. bandStartX must not exceed bandEndX, because the skip test and the
            /// interpolation both assume that order.
            /// </summary>
            private static void DrawStepMountedBarsV2(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double bandStartX,
                double bandEndX,
                double stairStartX,
                double stairStartY,
                double treadWidth,
                double riserHeight,
                int stepCount,
                double bottomStartY,
                double bottomEndY,
                double balusterPairGap,
                bool ascending)
            {
                var stepBlockCount = Math.Max(1, stepCount - 1);
                var balusterInset = Math.Max(18.0, Math.Min(36.0, treadWidth * 0.12));
                for (var step = 0; step < stepBlockCount; step++)
                {
                    var x = stairStartX + step * treadWidth + balusterInset;
                    var leftX = x - balusterPairGap * 0.5;
                    var rightX = x + balusterPairGap * 0.5;
                    // Skips the whole pair if either bar falls more than 0.5 outside the band.
                    // Trimmed band ends therefore remove the bars beneath them, rather than
                    // leaving bars with no rail above.
                    if (leftX < bandStartX - 0.5 || rightX > bandEndX + 0.5)
                    {
                        continue;
                    }

                    // Takes stairStartY as the top of the first step, moving one riser per step up
                    // or down. Example: step 3 on an ascending run with riser 170 stands at
                    // stairStartY+510.
                    var stepTopY = ascending
                        ? stairStartY + step * riserHeight
                        : stairStartY - step * riserHeight;
                    var leftBottomY = InterpolateLinear(bandStartX, bottomStartY, bandEndX, bottomEndY, leftX);
                    var rightBottomY = InterpolateLinear(bandStartX, bottomStartY, bandEndX, bottomEndY, rightX);
                    // A bar is drawn only if the rail bottom is more than 2 units above the step
                    // top. This drops zero-length or inverted bars where the rail dips to the
                    // step.
                    if (leftBottomY > stepTopY + 2.0)
                    {
                        AppendLine(
                            space,
                            transaction,
                            ids,
                            basePoint,
                            rotation,
                            leftX,
                            stepTopY,
                            leftX,
                            leftBottomY,
                            PlanLayerName,
                            163);
                    }

                    if (rightBottomY > stepTopY + 2.0)
                    {
                        AppendLine(
                            space,
                            transaction,
                            ids,
                            basePoint,
                            rotation,
                            rightX,
                            stepTopY,
                            rightX,
                            rightBottomY,
                            PlanLayerName,
                            163);
                    }
                }
            }

            /// <summary>
            /// Evaluates the straight line through (x1,y1) and (x2,y2) at x, extrapolating beyond
            /// the two points. Example: (0,0) and (280,170) at x 140 give 85. When the X values are
            /// within 0.001, there is no slope, and y1 is returned.
            /// </summary>
            private static double InterpolateLinear(double x1, double y1, double x2, double y2, double x)
            {
                if (Math.Abs(x2 - x1) < 0.001)
                {
                    return y1;
                }

                var t = (x - x1) / (x2 - x1);
                return y1 + (y2 - y1) * t;
            }

            /// <summary>
            /// Forwards every argument unchanged to DrawAscendingRunSectionBody.
            /// </summary>
            private static void DrawAscendingRun(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double startY,
                double landingX,
                double landingY,
                int stepCount,
                double treadWidth,
                double riserHeight,
                AutoCadSmartStairProfile profile,
                double slabThickness,
                short colorIndex)
            {
                DrawAscendingRunSectionBody(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    startX,
                    startY,
                    landingX,
                    landingY,
                    stepCount,
                    treadWidth,
                    riserHeight,
                    profile,
                    slabThickness,
                    colorIndex);
            }

            /// <summary>
            /// Forwards every argument unchanged to DrawDescendingRunSectionBody.
            /// </summary>
            private static void DrawDescendingRun(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double startY,
                double landingX,
                double landingY,
                int stepCount,
                double treadWidth,
                double riserHeight,
                AutoCadSmartStairProfile profile,
                double slabThickness,
                short colorIndex)
            {
                DrawDescendingRunSectionBody(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    startX,
                    startY,
                    landingX,
                    landingY,
                    stepCount,
                    treadWidth,
                    riserHeight,
                    profile,
                    slabThickness,
                    colorIndex);
            }
        }
    }
}
