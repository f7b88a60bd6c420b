/*
 * Builds the two-dimensional section geometry of a stair: sloped handrail bands with the vertical
 * bars that stand on each step, the helpers that cut and join rail lines where an upper and a
 * lower band meet, and the closed outlines of flights, landing beams and the top platform cap.
 * Every coordinate is a section-local x/y value (x along the run, y as elevation), handed with a
 * base point and rotation matrix to AppendLine or AppendPolyline inside the caller's transaction.
 * TryBuildHandrailBandData yields the top and bottom rail lines of a band as start/end Y values
 * over a shared X span; those values then feed TryResolveGeneratedHandrailConnector, the
 * trim-rectangle builders and DrawStepMountedBarsV2. Every intersection test ends in
 * TryIntersectInfiniteLines2D, which works on unbounded lines, so a result can fall outside the
 * segments it came from. DrawAscendingRun and DrawDescendingRun both reach DrawRunSectionBody,
 * each with its own fixed set of flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartStairService
    {
        private static partial class StairPlanRenderer
        {
            /// <summary>
            /// Finds a rectangle at the inner corner where a lower band meets an upper band. The
            /// right edge sits at the crossing of the lower band's top rail and the upper band's
            /// bottom rail. The rectangle is ConcretePatternScale wide, its bottom lies 140 below
            /// that crossing, and its top is where the upper band's top rail meets the right edge.
            /// Returns false if either line pair is parallel or if the rectangle ends up no more
            /// than 1 unit tall.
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
                // The outputs are set first, so a caller that ignores a false result still reads
                // zeros and the origin.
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

                // The crossing point is the rectangle's right edge, and the rectangle extends to
                // the left of it.
                rectRight = innerIntersection.X;
                rectLeft = rectRight - ConcretePatternScale;
                rectBottom = innerIntersection.Y - 140.0;
                // The two points on the vertical share the same X and lie 4000 apart. Only that
                // shared X matters, because the line is treated as unbounded.
                if (!TryIntersectInfiniteLines2D(
                        new Point2d(upperBandStartX, upperTopStartY),
                        new Point2d(upperBandEndX, upperTopEndY),
                        new Point2d(rectRight, innerIntersection.Y - 2000.0),
                        new Point2d(rectRight, innerIntersection.Y + 2000.0),
                        out Point2d rightTopEdgeIntersection))
                {
                    return false;
                }

                rectTop = rightTopEdgeIntersection.Y;
                // Example: with the inner crossing at Y 1100 the bottom is 960, so an upper top
                // rail that meets the right edge at Y 1000 gives a valid rectangle, while one
                // meeting it at Y 950 does not.
                return rectTop > rectBottom + 1.0;
            }

            /// <summary>
            /// Floor-side counterpart of TryBuildHandrailTrimRectangle. It anchors a rectangle
            /// ConcretePatternScale wide and 150 deep with its top-right corner at the crossing of
            /// the lower band's bottom rail and the upper band's top rail. Returns false only when
            /// those two lines are parallel or the height check fails.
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
                // This pairs the bottom rail of the lower band with the top rail of the upper
                // band, which is the reverse of the pairing in TryBuildHandrailTrimRectangle.
                if (!TryIntersectInfiniteLines2D(lowerBottomStart, lowerBottomEnd, upperTopStart, upperTopEnd, out outerIntersection))
                {
                    return false;
                }

                rectRight = outerIntersection.X;
                rectLeft = rectRight - ConcretePatternScale;
                rectTop = outerIntersection.Y;
                // The rectangle hangs downward from the crossing, unlike the inner-side version,
                // which grows upward from a point 140 below its crossing.
                rectBottom = rectTop - 150.0;
                return rectTop > rectBottom + 1.0;
            }

            /// <summary>
            /// Moves one end of a segment (the start if trimStart is true, otherwise the end) to
            /// the rectangle-boundary crossing nearest that end. The other end is left as it is.
            /// Returns false, with both outputs equal to the inputs, when the unbounded line
            /// through the segment misses every edge within tolerance.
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
                // The crossings come from the unbounded line, so the chosen point may lie beyond
                // the original segment. In that case the line is extended rather than shortened.
                List<Point2d> intersections = CollectLineRectangleIntersections(start, end, rectLeft, rectRight, rectBottom, rectTop);
                if (intersections.Count == 0)
                {
                    return false;
                }

                Point2d nearPoint = trimStart ? start : end;
                // Example: a line from (0,0) to (1000,0) through a rectangle spanning x 400 to 600
                // crosses it at x 400 and x 600. With trimStart true the start moves to (400,0);
                // otherwise the end moves to (600,0).
                Point2d trimmedPoint = intersections.OrderBy(item => item.GetDistanceTo(nearPoint)).First();
                if (trimStart)
                {
                    trimmedStart = trimmedPoint;
                }
                else
                {
                    trimmedEnd = trimmedPoint;
                }

                return true;
            }

            /// <summary>
            /// Moves the chosen end of a line to the point where the line's extension reaches X =
            /// trimX. The new Y comes from linear interpolation, or extrapolation when trimX lies
            /// outside the segment.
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
                // A near-vertical line has no single Y at a given X, so it is rejected and both
                // outputs are returned unchanged.
                if (Math.Abs(end.X - start.X) < 0.001)
                {
                    return false;
                }

                // Example: start (0,0), end (100,50) and trimX 150 give (150,75), a point past the
                // original end.
                Point2d trimmedPoint = new Point2d(trimX, InterpolateLinear(start.X, start.Y, end.X, end.Y, trimX));
                if (trimStart)
                {
                    trimmedStart = trimmedPoint;
                }
                else
                {
                    trimmedEnd = trimmedPoint;
                }

                return true;
            }

            /// <summary>
            /// Collects up to four distinct points where the unbounded line crosses the rectangle's
            /// left, right, top and bottom edges, tested in that order. A line passing exactly
            /// through a corner is reported once, because of the 0.5 duplicate check in
            /// TryAddUniqueIntersection.
            /// </summary>
            private static List<Point2d> CollectLineRectangleIntersections(Point2d start, Point2d end, double rectLeft, double rectRight, double rectBottom, double rectTop)
            {
                List<Point2d> intersections = new List<Point2d>();
                TryAddUniqueIntersection(intersections, start, end, new Point2d(rectLeft, rectBottom), new Point2d(rectLeft, rectTop), rectLeft, rectRight, rectBottom, rectTop);
                TryAddUniqueIntersection(intersections, start, end, new Point2d(rectRight, rectBottom), new Point2d(rectRight, rectTop), rectLeft, rectRight, rectBottom, rectTop);
                TryAddUniqueIntersection(intersections, start, end, new Point2d(rectLeft, rectTop), new Point2d(rectRight, rectTop), rectLeft, rectRight, rectBottom, rectTop);
                TryAddUniqueIntersection(intersections, start, end, new Point2d(rectLeft, rectBottom), new Point2d(rectRight, rectBottom), rectLeft, rectRight, rectBottom, rectTop);
                return intersections;
            }

            /// <summary>
            /// Adds the crossing of the line with one rectangle edge, but only if the crossing lies
            /// within the edge's span (plus 0.5 on each side) and is not within 0.5 of a point
            /// already in the list. Parallel pairs add nothing.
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
                Point2d intersection;
                if (!TryIntersectInfiniteLines2D(lineStart, lineEnd, edgeStart, edgeEnd, out intersection))
                {
                    return;
                }

                // Edges are recognised as vertical or horizontal with a 0.001 tolerance. An edge
                // that is neither skips the span test, so its crossing is kept wherever it falls.
                bool isVerticalEdge = Math.Abs(edgeStart.X - edgeEnd.X) < 0.001;
                bool isHorizontalEdge = Math.Abs(edgeStart.Y - edgeEnd.Y) < 0.001;
                if (isVerticalEdge)
                {
                    // The 0.5 margin keeps crossings that land just outside a corner because of
                    // rounding, for example a Y of 960.3 against a bottom of 960.5.
                    if (intersection.Y < rectBottom - 0.5 || intersection.Y > rectTop + 0.5)
                    {
                        return;
                    }
                }
                else if (isHorizontalEdge)
                {
                    if (intersection.X < rectLeft - 0.5 || intersection.X > rectRight + 0.5)
                    {
                        return;
                    }
                }

                // Compares by distance rather than exact equality, so the two hits produced at a
                // corner by adjacent edges collapse into one point.
                if (points.Any(item => item.GetDistanceTo(intersection) < 0.5))
                {
                    return;
                }

                points.Add(intersection);
            }

            /// <summary>
            /// Returns the two points ordered by X. When the X values are equal, the first argument
            /// is treated as the minimum.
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
            /// Works out where the rails of a lower band and an upper band join. The joining
            /// vertical sits at the larger of the two band start Xs. The method outputs that X and
            /// the Y at which each of the four rails (lower top, upper top, lower bottom, upper
            /// bottom) reaches it. It fails if any rail is itself vertical.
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

                // Example: a lower band starting at x 0 and an upper band starting at x 800 give a
                // joining vertical at x 800. A lower top rail running from (0,1000) to (1000,1600)
                // then meets it at Y 1480.
                double connectorX0 = Math.Max(lowerBandStartX, upperBandStartX);
                // The top and bottom verticals are built from differently padded Y ranges, but
                // both lie at the same X. Since the lines are unbounded, every crossing falls on
                // the same vertical.
                Point2d connectorLineStart = new Point2d(connectorX0, Math.Min(lowerTopStartY, upperTopEndY) - 2000.0);
                Point2d connectorLineEnd = new Point2d(connectorX0, Math.Max(lowerTopEndY, upperTopStartY) + 2000.0);
                Point2d connectorBottomStart = new Point2d(connectorX0, Math.Min(lowerBottomStartY, upperBottomEndY) - 2000.0);
                Point2d connectorBottomEnd = new Point2d(connectorX0, Math.Max(lowerBottomEndY, upperBottomStartY) + 2000.0);

                Point2d lowerTopInner;
                Point2d upperTopInner;
                Point2d lowerBottomInner;
                Point2d upperBottomInner;
                // The four intersections are chained with ||, so evaluation stops at the first
                // parallel pair and the outputs stay zero.
                if (!TryIntersectInfiniteLines2D(
                        new Point2d(lowerBandStartX, lowerTopStartY),
                        new Point2d(lowerBandEndX, lowerTopEndY),
                        connectorLineStart,
                        connectorLineEnd,
                        out lowerTopInner) ||
                    !TryIntersectInfiniteLines2D(
                        new Point2d(upperBandStartX, upperTopStartY),
                        new Point2d(upperBandEndX, upperTopEndY),
                        connectorLineStart,
                        connectorLineEnd,
                        out upperTopInner) ||
                    !TryIntersectInfiniteLines2D(
                        new Point2d(lowerBandStartX, lowerBottomStartY),
                        new Point2d(lowerBandEndX, lowerBottomEndY),
                        connectorBottomStart,
                        connectorBottomEnd,
                        out lowerBottomInner) ||
                    !TryIntersectInfiniteLines2D(
                        new Point2d(upperBandStartX, upperBottomStartY),
                        new Point2d(upperBandEndX, upperBottomEndY),
                        connectorBottomStart,
                        connectorBottomEnd,
                        out upperBottomInner))
                {
                    return false;
                }

                // Each of the four crossings lies on the vertical at the joining X, so their
                // average equals that X up to floating-point error.
                connectorX = (lowerTopInner.X + upperTopInner.X + lowerBottomInner.X + upperBottomInner.X) * 0.25;
                lowerTopConnectorY = lowerTopInner.Y;
                upperTopConnectorY = upperTopInner.Y;
                lowerBottomConnectorY = lowerBottomInner.Y;
                upperBottomConnectorY = upperBottomInner.Y;
                return true;
            }

            /// <summary>
            /// Intersects the unbounded lines through p1-p2 and p3-p4 by writing each as a·x + b·y
            /// = c and solving with Cramer's rule. Returns false for parallel lines, and also when
            /// either pair of points coincides, since that makes the determinant zero as well.
            /// </summary>
            private static bool TryIntersectInfiniteLines2D(
                Point2d p1,
                Point2d p2,
                Point2d p3,
                Point2d p4,
                out Point2d intersection)
            {
                intersection = Point2d.Origin;

                // The coefficients a1 = Δy and b1 = -Δx form a normal to the line, and c1 is its
                // value at p1, so every point of the line satisfies the same equation.
                double a1 = p2.Y - p1.Y;
                double b1 = p1.X - p2.X;
                double c1 = a1 * p1.X + b1 * p1.Y;

                double a2 = p4.Y - p3.Y;
                double b2 = p3.X - p4.X;
                double c2 = a2 * p3.X + b2 * p3.Y;

                double determinant = a1 * b2 - a2 * b1;
                // The threshold is an absolute value that is not scaled by segment length. Very
                // short input segments can therefore be rejected even when they are not parallel.
                if (Math.Abs(determinant) < 1e-9)
                {
                    return false;
                }

                // Example: lines (0,0)-(10,10) and (0,10)-(10,0) give a1=10, b1=-10, c1=0, a2=-10,
                // b2=-10, c2=-100 and a determinant of -200. This yields x = -1000/-200 = 5 and y
                // = -1000/-200 = 5.
                double x = (b2 * c1 - b1 * c2) / determinant;
                double y = (a1 * c2 - a2 * c1) / determinant;
                intersection = new Point2d(x, y);
                return true;
            }

            /// <summary>
            /// Computes a handrail band as a straight top rail and a bottom rail handrailGap below
            /// it, over an X span running from half a baluster-pair gap before the first step's bar
            /// centre to half a gap past the last one. The rail height is handrailHeight above the
            /// first step top, and it rises or falls by one riser per step depending on ascending.
            /// Returns false for a non-positive step count or tread width, a zero horizontal span,
            /// or a band with no width.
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

                // The endpoint test only checks that the stair has some horizontal extent. The
                // band itself is built from startX, treadWidth and the step count.
                if (stepCount <= 0 || treadWidth <= 0.0 || Math.Abs(endX - startX) < 0.001)
                {
                    return false;
                }

                // Bars go on stepCount - 1 steps, but never fewer than one. DrawStepMountedBarsV2
                // uses the same expression, so the bars line up with this band.
                int safeStepCount = Math.Max(1, stepCount - 1);
                // The bar centre is set in from each step's start by 12% of the tread, limited to
                // the range 18 to 36. For example, a tread of 260 gives 31.2, a tread of 100 gives
                // 18, and a tread of 400 gives 36.
                double centerOffset = Math.Max(18.0, Math.Min(36.0, treadWidth * 0.12));
                // The band begins half a pair gap before the first bar centre, so the first bar of
                // the pair falls exactly on the band's start.
                bandStartX = startX + centerOffset - (balusterPairGap * 0.5);
                double topStartXReference = startX + centerOffset;
                double topEndXReference = startX + (safeStepCount - 1) * treadWidth + centerOffset;
                double topStartHandrailY = startY + handrailHeight;
                // The reference slope runs between the first and last bar centres: (safeStepCount
                // - 1) treads across and the same number of risers up or down.
                double topEndHandrailYReference = ascending
                    ? startY + (safeStepCount - 1) * riserHeight + handrailHeight
                    : startY - (safeStepCount - 1) * riserHeight + handrailHeight;
                bandEndX = startX + (safeStepCount - 1) * treadWidth + centerOffset + (balusterPairGap * 0.5);
                // The band width works out to (safeStepCount - 1) · treadWidth + balusterPairGap.
                // With two or fewer steps it is just the pair gap, so a gap of zero or less is
                // rejected here.
                if (bandEndX <= bandStartX)
                {
                    return false;
                }

                // The rail heights at the band ends are extrapolated from the reference slope.
                // Example: start (0,0), 5 steps, tread 260, riser 150, handrail 900, pair gap 40
                // and ascending give a band from 11.2 to 831.2 with its top rail at Y 888.46 and
                // 1361.54. With a single bar step the reference points coincide, so
                // InterpolateLinear returns the start height and the rail is level.
                topStartY = InterpolateLinear(topStartXReference, topStartHandrailY, topEndXReference, topEndHandrailYReference, bandStartX);
                topEndY = InterpolateLinear(topStartXReference, topStartHandrailY, topEndXReference, topEndHandrailYReference, bandEndX);
                // The bottom rail is parallel to the top rail, a constant handrailGap below it.
                bottomStartY = topStartY - handrailGap;
                bottomEndY = topEndY - handrailGap;
                return true;
            }

            /// <summary>
            /// Draws a pair of vertical bars on each step, placed at the same centres
            /// TryBuildHandrailBandData uses. Each bar runs from the step top up to the band's
            /// bottom rail and is drawn on PlanLayerName with color 163. The step count and
            /// centre-offset expressions must stay identical to those in TryBuildHandrailBandData,
            /// or the bars would drift off the band.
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
                int safeStepCount = Math.Max(1, stepCount - 1);
                double centerOffset = Math.Max(18.0, Math.Min(36.0, treadWidth * 0.12));
                for (int index = 0; index < safeStepCount; index++)
                {
                    double stepCenterX = stairStartX + index * treadWidth + centerOffset;
                    double firstBarX = stepCenterX - (balusterPairGap * 0.5);
                    double secondBarX = stepCenterX + (balusterPairGap * 0.5);
                    // A pair that does not fit within the band (allowing 0.5 on either side) is
                    // skipped as a whole, never drawn half.
                    if (firstBarX < bandStartX - 0.5 || secondBarX > bandEndX + 0.5)
                    {
                        continue;
                    }

                    // Step tops go up or down by one riser per step from the stair start. For a
                    // descending stair the rail must still lie above these lower tops.
                    double stepTopY = ascending ? stairStartY + index * riserHeight : stairStartY - index * riserHeight;
                    // The bottom-rail height at each bar comes from the band's end heights, so a
                    // bar meets the rail exactly where the rail is drawn.
                    double firstBarBottomY = InterpolateLinear(bandStartX, bottomStartY, bandEndX, bottomEndY, firstBarX);
                    double secondBarBottomY = InterpolateLinear(bandStartX, bottomStartY, bandEndX, bottomEndY, secondBarX);
                    // A bar is drawn only if the rail is more than 2 units above the step. This
                    // avoids zero-length or downward lines where the rail dips to the tread.
                    if (firstBarBottomY > stepTopY + 2.0)
                    {
                        AppendLine(space, transaction, ids, basePoint, rotation, firstBarX, stepTopY, firstBarX, firstBarBottomY, PlanLayerName, 163);
                    }

                    if (secondBarBottomY > stepTopY + 2.0)
                    {
                        AppendLine(space, transaction, ids, basePoint, rotation, secondBarX, stepTopY, secondBarX, secondBarBottomY, PlanLayerName, 163);
                    }
                }
            }

            /// <summary>
            /// Evaluates the line through (x1,y1) and (x2,y2) at x, extrapolating beyond the two
            /// points. Example: (0,0), (10,20) and x = 15 give 30.
            /// </summary>
            private static double InterpolateLinear(double x1, double y1, double x2, double y2, double x)
            {
                // When the two X values are nearly equal, there is no usable slope, so the first
                // point's Y is returned instead of dividing by almost zero.
                if (Math.Abs(x2 - x1) < 0.001)
                {
                    return y1;
                }

                double ratio = (x - x1) / (x2 - x1);
                return y1 + (y2 - y1) * ratio;
            }

            /// <summary>
            /// Draws an ascending flight. It passes every argument unchanged to
            /// DrawAscendingRunSectionBody.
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
                GcadCadSmartStairProfile profile,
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
            /// Draws a descending flight. It passes every argument unchanged to
            /// DrawDescendingRunSectionBody.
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
                GcadCadSmartStairProfile profile,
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

            /// <summary>
            /// Ascending section body. The soffit follows the line through each step's inner
            /// corner, a short beam line is drawn before the first step, and the underside stays
            /// clear of the seat ends.
            /// </summary>
            private static void DrawAscendingRunSectionBody(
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
                GcadCadSmartStairProfile profile,
                double slabThickness,
                short colorIndex)
            {
                DrawRunSectionBody(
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
                    colorIndex,
                    useStepReferenceLine: true,
                    prependBeamStart: true,
                    projectToBeamUnderside: false);
            }

            /// <summary>
            /// Descending section body. It draws no lead-in beam line, and the underside runs from
            /// slabThickness below the start to slabThickness below the landing.
            /// </summary>
            private static void DrawDescendingRunSectionBody(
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
                GcadCadSmartStairProfile profile,
                double slabThickness,
                short colorIndex)
            {
                DrawRunSectionBody(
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
                    colorIndex,
                    useStepReferenceLine: false,
                    prependBeamStart: false,
                    projectToBeamUnderside: true);
            }

            /// <summary>
            /// Draws the closed outline of the slab at the top of the stair. It runs along
            /// elevation TotalHeight from x -200 to EntryPlatformWidth, with a raised tail at the
            /// right. The outline has a notch cut up from the underside, so the polyline has ten
            /// vertices and closes back to the first along the vertical at EntryPlatformWidth.
            /// </summary>
            private static void DrawTopPlatformCap(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile,
                short colorIndex)
            {
                // The notch width is BeamWidth, with ArrowSize as a lower limit.
                double upperRunAssumedRightWidth = Math.Max(ArrowSize, profile.BeamWidth);

                double rightWidth = geometry.EntryPlatformWidth;
                double topY = geometry.TotalHeight;
                // The slab depth is the larger of stair slab thickness and beam height. rightX (at
                // least 60) sets how far the notch roof sits below the slab top and how far the
                // tail rises above topY + tailHeight.
                double slabT = Math.Max(profile.StairSlabThickness, profile.BeamHeight);
                double rightX = Math.Max(60.0, profile.StairSlabThickness);
                double tailHeight = Math.Max(1.0, profile.RightRiserHeight);

                // From the top right, the outline goes down the right side to the slab top, left
                // to x -200, down to topY, right to 0, up into the notch and across to the notch's
                // right side, down again, right to EntryPlatformWidth, and up into the tail.
                List<Point2d> topCapOutline = new List<Point2d>
                {
                    new Point2d(rightWidth, topY + tailHeight + rightX),
                    new Point2d(rightWidth, topY + slabT),
                    new Point2d(-200.0, topY + slabT),
                    new Point2d(-200.0, topY),
                    new Point2d(0.0, topY),
                    new Point2d(0.0, topY + slabT - rightX),
                    new Point2d(rightWidth - upperRunAssumedRightWidth, topY + slabT - rightX),
                    new Point2d(rightWidth - upperRunAssumedRightWidth, topY),
                    new Point2d(rightWidth, topY),
                    new Point2d(rightWidth, topY + tailHeight)
                };
                AppendPolyline(space, transaction, ids, basePoint, rotation, topCapOutline, isClosed: true, PlanLayerName, colorIndex);
            }

            /// <summary>
            /// Draws the upper flight as one closed polyline. The flight steps leftward from the
            /// landing at LandingStartX, one riser up per tread, and is joined to a point one riser
            /// above TotalHeight at EntryPlatformWidth. Below the landing start it drops a slab
            /// thickness beneath the beam top.
            /// </summary>
            private static void DrawUpperRunClosedBody(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile,
                short colorIndex)
            {
                // The flight draws one tread fewer than RightStepCount, and at least one. Tread
                // and riser are each at least 1 unit.
                int stepCount = Math.Max(1, profile.RightStepCount - 1);
                double treadWidth = Math.Max(1.0, profile.RightTreadWidth);
                double riserHeight = Math.Max(1.0, profile.RightRiserHeight);
                double slabT = Math.Max(1.0, profile.StairSlabThickness);
                double beamHeight = Math.Max(profile.StairSlabThickness, profile.BeamHeight);

                double rightWidth = geometry.EntryPlatformWidth;
                double topY = geometry.TotalHeight;
                double landingStartX = geometry.LandingStartX;
                double middleElevation = geometry.MiddleElevation;
                // A negative tread with a positive riser walks the outline leftward and upward
                // from a point one riser above the landing beam top.
                List<Point2d> outline = BuildStepOutline(
                    landingStartX,
                    middleElevation + beamHeight + riserHeight,
                    stepCount,
                    -treadWidth,
                    riserHeight,
                    includeFinalVertical: false);

                // These four leading vertices cover the upper end of the flight and the landing
                // side of it. The last of them equals the start point passed to BuildStepOutline.
                List<Point2d> closedOutline = new List<Point2d>
                {
                    new Point2d(rightWidth, topY + riserHeight),
                    new Point2d(landingStartX, middleElevation + beamHeight - slabT),
                    new Point2d(landingStartX, middleElevation + beamHeight),
                    new Point2d(landingStartX, middleElevation + beamHeight + riserHeight)
                };

                // The loop starts at index 1 because the first step-outline point repeats the last
                // leading vertex already in the list.
                for (int index = 1; index < outline.Count; index++)
                {
                    closedOutline.Add(outline[index]);
                }

                AppendPolyline(space, transaction, ids, basePoint, rotation, closedOutline, isClosed: true, PlanLayerName, colorIndex);
            }

            /// <summary>
            /// Draws, as a single closed polyline, the floor-level beam, the lower flight rising
            /// from the floor to the landing, and the landing beam at MiddleElevation. The soffit
            /// corners where the flight's underside meets the beam verticals are found with
            /// ResolveBottomSoffit and ProjectPointToVertical.
            /// </summary>
            private static void DrawLowerRunClosedBody(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile,
                short colorIndex)
            {
                // The lower flight draws LeftStepCount - 1 treads, at least one. Its tread and
                // riser are each at least 1 unit.
                int stepCount = Math.Max(1, profile.LeftStepCount - 1);
                double treadWidth = Math.Max(1.0, profile.LeftTreadWidth);
                double riserHeight = Math.Max(1.0, profile.LeftRiserHeight);
                double slabT = Math.Max(1.0, profile.StairSlabThickness);
                double upperRunAssumedLeftWidth = Math.Max(ArrowSize, profile.BeamWidth);
                double beamHeight = Math.Max(profile.StairSlabThickness, profile.BeamHeight);

                double rightWidth = geometry.EntryPlatformWidth;
                double landingStartX = geometry.LandingStartX;
                double middleElevation = geometry.MiddleElevation;
                double landingPlatformWidth = geometry.LandingPlatformWidth;
                // The floor beam runs from x -200 to the notch at EntryPlatformWidth minus the
                // assumed width. The landing beam extends 200 past the landing platform's far end,
                // the same overhang the top cap uses at x -200.
                double topStepRightCap = rightWidth - treadWidth;
                double beamRightLeftEnd = rightWidth - upperRunAssumedLeftWidth;
                double beamRightX = -200.0;
                double beamRightRightEnd = landingStartX + landingPlatformWidth + 200.0;

                // Negative tread and riser walk the steps leftward and downward from just below
                // the landing beam top. The first point is therefore the landing end and the last
                // point is the floor end.
                List<Point2d> ascendingStepOutline = BuildStepOutline(
                    landingStartX,
                    middleElevation + beamHeight - riserHeight,
                    stepCount,
                    -treadWidth,
                    -riserHeight,
                    includeFinalVertical: true);
                // The two ends of the step outline give the line from which the flight's underside
                // is offset by slabT.
                Point2d beamLandingCorner = ascendingStepOutline[ascendingStepOutline.Count - 1];
                Point2d beamStepCorner = ascendingStepOutline[0];
                Point2d beamBottomOuter;
                Point2d beamBottomInner;
                ResolveBottomSoffit(beamLandingCorner, beamStepCorner, slabT, out beamBottomOuter, out beamBottomInner);
                // Each of these three verticals (the right edge, the landing start and the notch
                // edge) is met by the underside line. A point on each vertical at beam depth is
                // passed alongside it.
                Point2d topBeamRightInnerCorner = ProjectPointToVertical(
                    beamBottomOuter,
                    beamBottomInner,
                    rightWidth,
                    new Point2d(rightWidth, beamHeight - slabT));
                Point2d topBeamLeftInnerCorner = ProjectPointToVertical(
                    beamBottomOuter,
                    beamBottomInner,
                    landingStartX,
                    new Point2d(landingStartX, middleElevation + beamHeight - slabT));
                Point2d topBeamLeftEndInnerCorner = ProjectPointToVertical(
                    beamBottomOuter,
                    beamBottomInner,
                    beamRightLeftEnd,
                    new Point2d(beamRightLeftEnd, beamHeight - slabT));

                // The first eight vertices trace the floor beam and its notch. The next five
                // connect through the soffit corners to the landing start. The following eight
                // trace the landing beam with its own notch of upperRunAssumedLeftWidth. The list
                // ends one riser below the landing beam top, where the step outline begins.
                List<Point2d> closedOutline = new List<Point2d>
                {
                    new Point2d(beamRightLeftEnd, beamHeight),
                    new Point2d(topStepRightCap, beamHeight),
                    new Point2d(beamRightX, beamHeight),
                    new Point2d(beamRightX, 0.0),
                    new Point2d(0.0, 0.0),
                    new Point2d(0.0, beamHeight - slabT),
                    new Point2d(topStepRightCap, beamHeight - slabT),
                    new Point2d(beamRightLeftEnd, beamHeight - slabT),
                    topBeamLeftEndInnerCorner,
                    new Point2d(beamRightLeftEnd, 0.0),
                    new Point2d(rightWidth, 0.0),
                    topBeamRightInnerCorner,
                    topBeamLeftInnerCorner,
                    new Point2d(landingStartX, middleElevation),
                    new Point2d(landingStartX + upperRunAssumedLeftWidth, middleElevation),
                    new Point2d(landingStartX + upperRunAssumedLeftWidth, middleElevation + beamHeight - slabT),
                    new Point2d(landingStartX + landingPlatformWidth, middleElevation + beamHeight - slabT),
                    new Point2d(landingStartX + landingPlatformWidth, middleElevation),
                    new Point2d(beamRightRightEnd, middleElevation),
                    new Point2d(beamRightRightEnd, middleElevation + beamHeight),
                    new Point2d(landingStartX, middleElevation + beamHeight),
                    new Point2d(landingStartX, middleElevation + beamHeight - slabT),
                    new Point2d(landingStartX, middleElevation + beamHeight - riserHeight)
                };

                // Index 0 is skipped because the last listed vertex is the same point the step
                // outline started from.
                for (int index = 1; index < ascendingStepOutline.Count; index++)
                {
                    closedOutline.Add(ascendingStepOutline[index]);
                }

                AppendPolyline(space, transaction, ids, basePoint, rotation, closedOutline, isClosed: true, PlanLayerName, colorIndex);
            }

            /// <summary>
            /// Draws a flight as a closed loop: the stepped top surface, a drop of slabThickness at
            /// the upper end, an underside line, and a return up to slabThickness below the start.
            /// The closing segment rises back to the first step point. The three flags choose the
            /// underside line and whether a lead-in beam line is drawn.
            /// </summary>
            private static void DrawRunSectionBody(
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
                GcadCadSmartStairProfile profile,
                double slabThickness,
                short colorIndex,
                bool useStepReferenceLine,
                bool prependBeamStart,
                bool projectToBeamUnderside)
            {
                // The tread and riser are recomputed so that exactly stepCount steps span start to
                // landing. Example: start (0,0), landing (2600,1500) and 10 steps give a tread of
                // 260 and a riser of 150, whatever the passed-in values were.
                int safeStepCount = Math.Max(1, stepCount);
                double deltaX = landingX - startX;
                double deltaY = landingY - startY;
                // The lead-in line length comes from BeamWidth, not BeamHeight. It is at least
                // ArrowSize, and is 200 before that limit when there is no profile.
                double assumedBeamHeight = Math.Max(ArrowSize, profile?.BeamWidth ?? 200.0);
                // The sign follows deltaX, so a landing to the left of the start produces negative
                // treads and the steps walk leftward.
                double safeTreadWidth = Math.Abs(deltaX) > 0.001 ? deltaX / safeStepCount : Math.Max(1.0, treadWidth);
                double safeRiserHeight = Math.Abs(deltaY) > 0.001 ? deltaY / safeStepCount : Math.Sign(riserHeight) * Math.Max(1.0, Math.Abs(riserHeight));

                // A nonzero but tiny span split over many steps (for example 0.5 over 1000 steps)
                // falls back to the supplied tread width.
                if (Math.Abs(safeTreadWidth) < 0.001)
                {
                    safeTreadWidth = Math.Max(1.0, treadWidth);
                }

                // The riser sign here follows deltaY. This also covers a riserHeight of 0, for
                // which Math.Sign gives 0 earlier; with a flat deltaY the result becomes +1.
                if (Math.Abs(safeRiserHeight) < 0.001)
                {
                    safeRiserHeight = (deltaY < 0.0 ? -1.0 : 1.0) * Math.Max(1.0, Math.Abs(riserHeight));
                }

                // The lead-in is a horizontal line ending at the flight's start, at the start
                // elevation.
                if (prependBeamStart)
                {
                    AppendLine(space, transaction, ids, basePoint, rotation, startX - assumedBeamHeight, startY, startX, startY, PlanLayerName, colorIndex);
                }

                // With at least one step, the outline has 2·steps + 1 points, and its last point
                // is the landing whenever both deltas were nonzero.
                List<Point2d> topOutline = BuildStepTopOutline(startX, startY, safeStepCount, safeTreadWidth, safeRiserHeight);
                if (topOutline.Count < 2)
                {
                    return;
                }

                // The first and last outline points are the nosing corners at the two ends of the
                // flight.
                Point2d stepSoffitStart = topOutline[0];
                Point2d stepSoffitEnd = topOutline[topOutline.Count - 1];
                Point2d underlineStart;
                Point2d underlineEnd;
                // The three underside choices are: a line slabThickness below start and landing; a
                // line through every step's inner corner; or a line through the outer corners.
                if (projectToBeamUnderside)
                {
                    underlineStart = new Point2d(startX, startY - slabThickness);
                    underlineEnd = new Point2d(landingX, landingY - slabThickness);
                }
                else if (useStepReferenceLine)
                {
                    ResolveStepSoffitReferenceLine(
                        startX,
                        startY,
                        landingX,
                        landingY,
                        safeTreadWidth,
                        safeRiserHeight,
                        safeStepCount,
                        out underlineStart,
                        out underlineEnd);
                }
                else
                {
                    underlineStart = stepSoffitStart;
                    underlineEnd = stepSoffitEnd;
                }

                Point2d bottomOuter;
                Point2d bottomInner;
                // The slab thickness passed on is at least 1, so the offset underside is never
                // collinear with its reference line.
                ResolveBottomSoffit(underlineStart, underlineEnd, Math.Max(1.0, slabThickness), out bottomOuter, out bottomInner);

                // The seat length is at least 60. It falls back to ArrowSize when there is no
                // profile.
                double seatLength = Math.Max(60.0, profile?.SupportSeatLength ?? ArrowSize);
                // topStart and topEnd lie slabThickness directly below the first and last outline
                // points. They form the vertical drops at each end of the loop.
                Point2d topStart = new Point2d(stepSoffitStart.X, stepSoffitStart.Y - slabThickness);
                Point2d topEnd = new Point2d(stepSoffitEnd.X, stepSoffitEnd.Y - slabThickness);
                Point2d innerStart = ProjectPointToHorizontal(bottomOuter, bottomInner, topStart.Y, topStart);
                Point2d innerEnd = ProjectPointToHorizontal(bottomOuter, bottomInner, topEnd.Y, topEnd);
                // In beam-underside mode, the inner points are placed straight below start and
                // landing. This overrides the projection onto the soffit.
                if (projectToBeamUnderside)
                {
                    innerStart = new Point2d(startX, startY - slabThickness);
                    innerEnd = new Point2d(landingX, landingY - slabThickness);
                }
                else
                {
                    if (!prependBeamStart)
                    {
                        // The start seat is applied only when no lead-in beam is drawn. It keeps
                        // the underside at least seatLength to the right of the start drop.
                        innerStart = new Point2d(Math.Max(topStart.X + seatLength, innerStart.X), topStart.Y);
                    }

                    // Example: topEnd.X 2600 with seatLength 100 caps innerEnd.X at 2500, even if
                    // the soffit projection gives a larger X.
                    innerEnd = new Point2d(Math.Min(topEnd.X - seatLength, innerEnd.X), topEnd.Y);
                    // If the two seats would overlap or cross on a short flight, both inner points
                    // go back to their plain soffit projections.
                    if (innerStart.X >= innerEnd.X)
                    {
                        innerStart = ProjectPointToHorizontal(bottomOuter, bottomInner, topStart.Y, topStart);
                        innerEnd = ProjectPointToHorizontal(bottomOuter, bottomInner, topEnd.Y, topEnd);
                    }
                }

                // The loop order is the step outline, then the drop at the upper end, then the
                // underside from end back to start, then the drop point at the start. The polyline
                // is closed, so the last point joins back to the first step point.
                List<Point2d> loopPoints = new List<Point2d>(topOutline.Count + 4);
                loopPoints.AddRange(topOutline);
                loopPoints.Add(topEnd);
                loopPoints.Add(innerEnd);
                loopPoints.Add(innerStart);
                loopPoints.Add(topStart);

                AppendPolyline(space, transaction, ids, basePoint, rotation, loopPoints, isClosed: true, PlanLayerName, colorIndex);
            }

            /// <summary>
            /// Returns the line through the inner corner of each step, where a tread meets the next
            /// riser. It runs from one tread past the start to one riser below the landing.
            /// </summary>
            private static void ResolveStepSoffitReferenceLine(
                double startX,
                double startY,
                double landingX,
                double landingY,
                double treadWidth,
                double riserHeight,
                int stepCount,
                out Point2d referenceStart,
                out Point2d referenceEnd)
            {
                // With no steps or no tread width there are no corners to follow, so the straight
                // start-to-landing line is used instead.
                if (stepCount <= 0 || Math.Abs(treadWidth) < 0.001)
                {
                    referenceStart = new Point2d(startX, startY);
                    referenceEnd = new Point2d(landingX, landingY);
                    return;
                }

                // Example: start (0,0), landing (520,300), tread 260 and riser 150 give (260,0) to
                // (520,150). Those are exactly the tread-end corners that BuildStepTopOutline
                // produces.
                referenceStart = new Point2d(startX + treadWidth, startY);
                referenceEnd = new Point2d(landingX, landingY - riserHeight);
            }

            /// <summary>
            /// Walks a staircase profile from the start point, one tread across and then one riser
            /// up per step, giving 2·stepCount + 1 points. Negative values walk left or down.
            /// Example: (0,0), 2 steps, tread 260 and riser 150 give (0,0), (260,0), (260,150),
            /// (520,150), (520,300).
            /// </summary>
            private static List<Point2d> BuildStepTopOutline(
                double startX,
                double startY,
                int stepCount,
                double treadWidth,
                double riserHeight)
            {
                List<Point2d> outline = new List<Point2d>(stepCount * 2 + 2);
                double currentX = startX;
                double currentY = startY;
                outline.Add(new Point2d(currentX, currentY));
                // A step count of zero or less skips the loop and returns only the start point.
                for (int index = 0; index < stepCount; index++)
                {
                    currentX += treadWidth;
                    outline.Add(new Point2d(currentX, currentY));
                    currentY += riserHeight;
                    outline.Add(new Point2d(currentX, currentY));
                }

                return outline;
            }
        }
    }
}
