/*
 * Draws a stair's section view as closed AutoCAD polylines: the bodies of the ascending and
 * descending runs, the top platform cap, the upper and lower run bodies with their landing, and
 * the chains of vertical and horizontal dimensions. All geometry is worked out in local 2D
 * coordinates, with X along the run and Y as height, and passed as point lists to AppendPolyline.
 * AppendPolyline shifts each point by basePoint, applies the rotation matrix, appends the entity
 * to the given space inside the caller's transaction and records its id in the shared collection.
 * The step outline builders feed the soffit helpers, which offset a line downward by the slab
 * thickness and then intersect it with horizontal or vertical lines to find the underside corners.
 * The dimension methods use the same local coordinates and build their labels with the formatting
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartStairService
    {
        private static partial class StairPlanRenderer
        {
            /// <summary>
            /// Ascending variant: the soffit is based on the step reference line, a short
            /// beam-start line is drawn before the body, and the underside is not pinned to the
            /// slab drops.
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
                AutoCadSmartStairProfile profile,
                double slabThickness,
                short colorIndex)
            {
                DrawRunSectionBody(space, transaction, ids, basePoint, rotation, startX, startY, landingX, landingY, stepCount, treadWidth, riserHeight, profile, slabThickness, colorIndex, true, true, false);
            }

            /// <summary>
            /// Descending variant: no step reference line and no beam-start line, and the underside
            /// runs straight between the points one slab thickness below the start and the landing.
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
                AutoCadSmartStairProfile profile,
                double slabThickness,
                short colorIndex)
            {
                DrawRunSectionBody(space, transaction, ids, basePoint, rotation, startX, startY, landingX, landingY, stepCount, treadWidth, riserHeight, profile, slabThickness, colorIndex, false, false, true);
            }

            private static void DrawTopPlatformCap(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                AutoCadSmartStairProfile profile,
                short colorIndex)
            {
                // Local frame: X is 0 at the entry edge and grows toward EntryPlatformWidth, and Y
                // is measured from the base, so TotalHeight is the level of the top floor.
                double width = geometry.EntryPlatformWidth;
                double top = geometry.TotalHeight;
                // Each size is clamped to a minimum so the outline never collapses: the beam is at
                // least ArrowSize wide and at least as deep as the stair slab, and the support
                // depth is at least 60.
                double beamWidth = Math.Max(ArrowSize, profile.BeamWidth);
                double beamHeight = Math.Max(profile.StairSlabThickness, profile.BeamHeight);
                double supportDepth = Math.Max(60d, profile.StairSlabThickness);
                double riserHeight = Math.Max(1d, profile.RightRiserHeight);
                // The outline starts on the right edge, goes down to the beam top, then left to
                // -200 (200 past the entry edge) and down to the floor level. It comes back right,
                // cuts up under the beam pocket, drops at the beam's left face, and climbs the
                // right edge again to one riser above the top. Closing the polyline joins the last
                // vertex back to the first.
                List<Point2d> points = new List<Point2d>
                {
                    new Point2d(width, top + riserHeight + supportDepth),
                    new Point2d(width, top + beamHeight),
                    new Point2d(-200d, top + beamHeight),
                    new Point2d(-200d, top),
                    new Point2d(0d, top),
                    new Point2d(0d, top + beamHeight - supportDepth),
                    new Point2d(width - beamWidth, top + beamHeight - supportDepth),
                    new Point2d(width - beamWidth, top),
                    new Point2d(width, top),
                    new Point2d(width, top + riserHeight)
                };
                AppendPolyline(space, transaction, ids, basePoint, rotation, points, true, PlanLayerName, colorIndex);
            }

            /// <summary>
            /// Closed outline of the flight that rises from the middle landing up to the top. It
            /// uses one step fewer than RightStepCount, because the final rise is taken by the top
            /// platform.
            /// </summary>
            private static void DrawUpperRunClosedBody(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                AutoCadSmartStairProfile profile,
                short colorIndex)
            {
                // Every input is clamped to at least 1 (step count, tread, riser, support depth),
                // so a profile with zero or negative values still gives a valid polygon.
                int stepCount = Math.Max(1, profile.RightStepCount - 1);
                double treadWidth = Math.Max(1d, profile.RightTreadWidth);
                double riserHeight = Math.Max(1d, profile.RightRiserHeight);
                double supportDepth = Math.Max(1d, profile.StairSlabThickness);
                double beamHeight = Math.Max(profile.StairSlabThickness, profile.BeamHeight);
                double width = geometry.EntryPlatformWidth;
                double top = geometry.TotalHeight;
                double landingX = geometry.LandingStartX;
                double middleElevation = geometry.MiddleElevation;

                // Steps are traced from the landing edge toward smaller X (tread is negative)
                // while rising. The last riser is left out, so the outline ends on a tread. For
                // example, 3 steps from (L,Y) give
                // (L,Y),(L-t,Y),(L-t,Y+r),(L-2t,Y+r),(L-2t,Y+2r),(L-3t,Y+2r).
                List<Point2d> outline = BuildStepOutline(landingX, middleElevation + beamHeight + riserHeight, stepCount, -treadWidth, riserHeight, false);
                // The fixed part runs from one riser above the top at the right edge, to the
                // landing underside at landingX, then up to the landing top and one riser higher.
                // That last point equals the outline's first point.
                List<Point2d> points = new List<Point2d>
                {
                    new Point2d(width, top + riserHeight),
                    new Point2d(landingX, middleElevation + beamHeight - supportDepth),
                    new Point2d(landingX, middleElevation + beamHeight),
                    new Point2d(landingX, middleElevation + beamHeight + riserHeight)
                };
                // Starts at index 1 because outline[0] is the same point as the last fixed vertex,
                // and adding it again would give a zero-length segment.
                for (int i = 1; i < outline.Count; i++)
                {
                    points.Add(outline[i]);
                }

                AppendPolyline(space, transaction, ids, basePoint, rotation, points, true, PlanLayerName, colorIndex);
            }

            /// <summary>
            /// Closed outline of the flight that runs from the base up to the middle landing,
            /// together with the beams at the entry and the landing slab. It uses one step fewer
            /// than LeftStepCount.
            /// </summary>
            private static void DrawLowerRunClosedBody(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                AutoCadSmartStairProfile profile,
                short colorIndex)
            {
                int stepCount = Math.Max(1, profile.LeftStepCount - 1);
                double treadWidth = Math.Max(1d, profile.LeftTreadWidth);
                double riserHeight = Math.Max(1d, profile.LeftRiserHeight);
                double supportDepth = Math.Max(1d, profile.StairSlabThickness);
                double beamWidth = Math.Max(ArrowSize, profile.BeamWidth);
                double beamHeight = Math.Max(profile.StairSlabThickness, profile.BeamHeight);
                double width = geometry.EntryPlatformWidth;
                double landingX = geometry.LandingStartX;
                double middleElevation = geometry.MiddleElevation;
                double landingWidth = geometry.LandingPlatformWidth;
                // lowerTreadRightX and lowerBeamLeftX are measured back from the entry platform's
                // right edge. bottomLineY (-200) is used as an X value, the same left extension
                // that DrawTopPlatformCap uses.
                double lowerTreadRightX = width - treadWidth;
                double lowerBeamLeftX = width - beamWidth;
                double bottomLineY = -200d;
                double upperTreadRightX = landingX + landingWidth + 200d;

                // The outline goes down and to the left from one riser below the landing top, and
                // it includes the final riser. Its first point sits at the landing and its last
                // point at the bottom of the run.
                List<Point2d> outline = BuildStepOutline(landingX, middleElevation + beamHeight - riserHeight, stepCount, -treadWidth, -riserHeight, true);
                Point2d upperTreadPoint = outline[outline.Count - 1];
                Point2d lowerTreadPoint = outline[0];
                Point2d bottomStart;
                Point2d bottomEnd;
                // The soffit is the line through the two outline ends, offset downward by
                // supportDepth. It is later cut at fixed X positions to find the corners of the
                // slab underside.
                ResolveBottomSoffit(upperTreadPoint, lowerTreadPoint, supportDepth, out bottomStart, out bottomEnd);
                // Each vertical projection falls back to a point supportDepth below the beam top
                // when the soffit line is almost vertical.
                Point2d lowerEnd = ProjectPointToVertical(bottomStart, bottomEnd, width, new Point2d(width, beamHeight - supportDepth));
                Point2d middleStart = ProjectPointToVertical(bottomStart, bottomEnd, landingX, new Point2d(landingX, middleElevation + beamHeight - supportDepth));
                Point2d lowerSupportRight = ProjectPointToVertical(bottomStart, bottomEnd, lowerBeamLeftX, new Point2d(lowerBeamLeftX, beamHeight - supportDepth));

                // The outline traces the entry beam and the floor strip out to -200, comes back
                // along the floor to the entry width, then follows the soffit up to the landing.
                // From there it goes around the landing beam and slab, out to 200 past the
                // landing's far edge, and back to the landing, before adding the steps from the
                // outline.
                List<Point2d> points = new List<Point2d>
                {
                    new Point2d(lowerBeamLeftX, beamHeight),
                    new Point2d(lowerTreadRightX, beamHeight),
                    new Point2d(bottomLineY, beamHeight),
                    new Point2d(bottomLineY, 0d),
                    new Point2d(0d, 0d),
                    new Point2d(0d, beamHeight - supportDepth),
                    new Point2d(lowerTreadRightX, beamHeight - supportDepth),
                    new Point2d(lowerBeamLeftX, beamHeight - supportDepth),
                    lowerSupportRight,
                    new Point2d(lowerBeamLeftX, 0d),
                    new Point2d(width, 0d),
                    lowerEnd,
                    middleStart,
                    new Point2d(landingX, middleElevation),
                    new Point2d(landingX + beamWidth, middleElevation),
                    new Point2d(landingX + beamWidth, middleElevation + beamHeight - supportDepth),
                    new Point2d(landingX + landingWidth, middleElevation + beamHeight - supportDepth),
                    new Point2d(landingX + landingWidth, middleElevation),
                    new Point2d(upperTreadRightX, middleElevation),
                    new Point2d(upperTreadRightX, middleElevation + beamHeight),
                    new Point2d(landingX, middleElevation + beamHeight),
                    new Point2d(landingX, middleElevation + beamHeight - supportDepth),
                    new Point2d(landingX, middleElevation + beamHeight - riserHeight)
                };
                // outline[0] is skipped because the list already ends at that point (landingX,
                // middle elevation + beamHeight - riserHeight).
                for (int i = 1; i < outline.Count; i++)
                {
                    points.Add(outline[i]);
                }

                AppendPolyline(space, transaction, ids, basePoint, rotation, points, true, PlanLayerName, colorIndex);
            }

            /// <summary>
            /// Shared body builder: it fits stepCount equal steps between (startX,startY) and
            /// (landingX,landingY), draws their top profile, and closes it with a slab underside.
            /// The three flags choose how that underside is placed.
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
                AutoCadSmartStairProfile profile,
                double slabThickness,
                short colorIndex,
                bool useStepReferenceLine,
                bool prependBeamStart,
                bool projectToBeamUnderside)
            {
                // Clamping to 1 keeps the later division by stepCount from dividing by zero.
                stepCount = Math.Max(1, stepCount);
                double runX = landingX - startX;
                double runY = landingY - startY;
                double beamWidth = Math.Max(ArrowSize, profile?.BeamWidth ?? 200d);
                // When the run has a real span, the tread is derived so that the steps end exactly
                // at the landing. For example, runX 2600 with 10 steps gives 260, and the sign
                // follows the direction of the run. Only a zero span falls back to the profile's
                // tread width.
                double actualTreadWidth = Math.Abs(runX) > 0.001 ? runX / stepCount : Math.Max(1d, treadWidth);
                // The riser is derived in the same way (runY / stepCount). With no height
                // difference it falls back to the given riser, keeping that riser's sign.
                double actualRiserHeight = Math.Abs(runY) > 0.001 ? runY / stepCount : Math.Sign(riserHeight) * Math.Max(1d, Math.Abs(riserHeight));
                // This catches a span that is non-zero but so small that dividing by stepCount
                // still leaves an almost-zero tread.
                if (Math.Abs(actualTreadWidth) < 0.001)
                {
                    actualTreadWidth = Math.Max(1d, treadWidth);
                }
                if (Math.Abs(actualRiserHeight) < 0.001)
                {
                    // Here the fallback sign comes from runY, not from riserHeight, so a tiny
                    // downward run still gets a negative riser.
                    actualRiserHeight = (runY < 0d ? -1d : 1d) * Math.Max(1d, Math.Abs(riserHeight));
                }

                // The beam-start line always extends toward -X by beamWidth from the start point
                // at the start level, whichever way the run goes.
                if (prependBeamStart)
                {
                    AppendLine(space, transaction, ids, basePoint, rotation, startX - beamWidth, startY, startX, startY, PlanLayerName, colorIndex);
                }

                // BuildStepTopOutline always returns 2·stepCount+1 points, and stepCount is at
                // least 1 here, so this early return is a guard only.
                List<Point2d> topOutline = BuildStepTopOutline(startX, startY, stepCount, actualTreadWidth, actualRiserHeight);
                if (topOutline.Count < 2)
                {
                    return;
                }

                Point2d topStart = topOutline[0];
                Point2d topEnd = topOutline[topOutline.Count - 1];
                Point2d lineStart;
                Point2d lineEnd;
                // Underside reference line: in beam-underside mode it joins the points one slab
                // thickness below the start and the landing. The step reference line goes through
                // the inner step corners. Otherwise the nosing line from the first to the last
                // outline point is used.
                if (projectToBeamUnderside)
                {
                    lineStart = new Point2d(startX, startY - slabThickness);
                    lineEnd = new Point2d(landingX, landingY - slabThickness);
                }
                else if (useStepReferenceLine)
                {
                    ResolveStepSoffitReferenceLine(startX, startY, landingX, landingY, actualTreadWidth, actualRiserHeight, stepCount, out lineStart, out lineEnd);
                }
                else
                {
                    lineStart = topStart;
                    lineEnd = topEnd;
                }

                Point2d bottomStart;
                Point2d bottomEnd;
                // The slab thickness is clamped to at least 1 for the offset. The vertical drops
                // below use the unclamped value.
                ResolveBottomSoffit(lineStart, lineEnd, Math.Max(1d, slabThickness), out bottomStart, out bottomEnd);

                // The seat length is at least 60. Without a profile it defaults to ArrowSize,
                // which the same 60 floor still applies to.
                double supportSeatLength = Math.Max(60d, profile?.SupportSeatLength ?? ArrowSize);
                Point2d topStartDrop = new Point2d(topStart.X, topStart.Y - slabThickness);
                Point2d topEndDrop = new Point2d(topEnd.X, topEnd.Y - slabThickness);
                // The underside corners are first placed where the offset soffit crosses the
                // horizontal through each drop point. When the soffit is almost level, the drop
                // point itself is used.
                Point2d bottomStartEdge = ProjectPointToHorizontal(bottomStart, bottomEnd, topStartDrop.Y, topStartDrop);
                Point2d bottomEndEdge = ProjectPointToHorizontal(bottomStart, bottomEnd, topEndDrop.Y, topEndDrop);
                // In beam-underside mode, the corners are pinned directly to the drop points below
                // the start and the landing.
                if (projectToBeamUnderside)
                {
                    bottomStartEdge = new Point2d(startX, startY - slabThickness);
                    bottomEndEdge = new Point2d(landingX, landingY - slabThickness);
                }
                else
                {
                    // When there is no beam-start line, the start corner is pushed at least
                    // supportSeatLength along +X from the start drop, leaving a flat seat.
                    if (!prependBeamStart)
                    {
                        bottomStartEdge = new Point2d(Math.Max(topStartDrop.X + supportSeatLength, bottomStartEdge.X), topStartDrop.Y);
                    }

                    // The end corner is kept at least supportSeatLength short of the end drop in
                    // X, which leaves a bearing seat at the landing.
                    bottomEndEdge = new Point2d(Math.Min(topEndDrop.X - supportSeatLength, bottomEndEdge.X), topEndDrop.Y);
                    // On short runs the two seats can cross each other. In that case both corners
                    // go back to the unclamped soffit crossings, so the polygon does not fold over
                    // itself.
                    if (bottomStartEdge.X >= bottomEndEdge.X)
                    {
                        bottomStartEdge = ProjectPointToHorizontal(bottomStart, bottomEnd, topStartDrop.Y, topStartDrop);
                        bottomEndEdge = ProjectPointToHorizontal(bottomStart, bottomEnd, topEndDrop.Y, topEndDrop);
                    }
                }

                // Polygon order: the step profile from start to end, down to the end drop, along
                // the underside back to the start, then up to the start drop. Closing it joins the
                // start drop to the first step point.
                List<Point2d> points = new List<Point2d>(topOutline.Count + 4);
                points.AddRange(topOutline);
                points.Add(topEndDrop);
                points.Add(bottomEndEdge);
                points.Add(bottomStartEdge);
                points.Add(topStartDrop);

                AppendPolyline(space, transaction, ids, basePoint, rotation, points, true, PlanLayerName, colorIndex);
            }

            /// <summary>
            /// Gives the line through the inner corners of the first and last steps. For example,
            /// start (0,0), landing (500,300), tread 250 and riser 150 give (250,0) and (500,150).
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
                // With no steps or no tread, the straight line from start to landing is used
                // instead.
                if (stepCount <= 0 || Math.Abs(treadWidth) < 0.001)
                {
                    referenceStart = new Point2d(startX, startY);
                    referenceEnd = new Point2d(landingX, landingY);
                    return;
                }

                referenceStart = new Point2d(startX + treadWidth, startY);
                referenceEnd = new Point2d(landingX, landingY - riserHeight);
            }

            /// <summary>
            /// Traces the stepped top surface: each step adds one tread point and then one riser
            /// point, giving 2·stepCount+1 points in all. Two steps of 250 by 150 from (0,0) give
            /// (0,0),(250,0),(250,150),(500,150),(500,300).
            /// </summary>
            private static List<Point2d> BuildStepTopOutline(double startX, double startY, int stepCount, double treadWidth, double riserHeight)
            {
                List<Point2d> points = new List<Point2d>(stepCount * 2 + 2);
                double x = startX;
                double y = startY;
                points.Add(new Point2d(x, y));
                for (int i = 0; i < stepCount; i++)
                {
                    x += treadWidth;
                    points.Add(new Point2d(x, y));
                    y += riserHeight;
                    points.Add(new Point2d(x, y));
                }

                return points;
            }

            /// <summary>
            /// Like BuildStepTopOutline, but the deltas already carry their direction.
            /// includeFinalVertical controls whether the last tread is followed by a riser, giving
            /// 2·stepCount+1 points with it and 2·stepCount points without it.
            /// </summary>
            private static List<Point2d> BuildStepOutline(double startX, double startY, int stepCount, double treadDelta, double riserDelta, bool includeFinalVertical)
            {
                List<Point2d> points = new List<Point2d>(stepCount * 2 + 2);
                double x = startX;
                double y = startY;
                points.Add(new Point2d(x, y));
                for (int i = 0; i < stepCount; i++)
                {
                    x += treadDelta;
                    points.Add(new Point2d(x, y));
                    // The riser is added after every tread except the last one, unless the final
                    // vertical was asked for.
                    if (includeFinalVertical || i < stepCount - 1)
                    {
                        y += riserDelta;
                        points.Add(new Point2d(x, y));
                    }
                }

                return points;
            }

            /// <summary>
            /// Offsets the segment from start to end by slabThickness along whichever of its two
            /// unit normals points to lower Y. For example, (0,0)→(300,400) has length 500, normal
            /// (0.8,-0.6) is chosen, and a thickness of 100 moves the start to (80,-60).
            /// </summary>
            private static void ResolveBottomSoffit(Point2d start, Point2d end, double slabThickness, out Point2d bottomStart, out Point2d bottomEnd)
            {
                double deltaX = end.X - start.X;
                double deltaY = end.Y - start.Y;
                double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                // Segments shorter than 1 have no reliable direction, so they are simply dropped
                // straight down by the thickness.
                if (length < 1d)
                {
                    bottomStart = new Point2d(start.X, start.Y - slabThickness);
                    bottomEnd = new Point2d(end.X, end.Y - slabThickness);
                    return;
                }

                Vector2d normal1 = new Vector2d(-deltaY / length, deltaX / length);
                Vector2d normal2 = new Vector2d(deltaY / length, -deltaX / length);
                Point2d middle = new Point2d((start.X + end.X) * 0.5, (start.Y + end.Y) * 0.5);
                // The two normals are opposite, so this comparison just picks the one with the
                // lower Y. On an exactly vertical segment the Y values are equal and the second
                // normal is taken.
                bool useFirstNormal = middle.Y + normal1.Y * slabThickness < middle.Y + normal2.Y * slabThickness;
                double offsetX = useFirstNormal ? normal1.X : normal2.X;
                double offsetY = useFirstNormal ? normal1.Y : normal2.Y;
                bottomStart = new Point2d(start.X + offsetX * slabThickness, start.Y + offsetY * slabThickness);
                bottomEnd = new Point2d(end.X + offsetX * slabThickness, end.Y + offsetY * slabThickness);
            }

            /// <summary>
            /// Returns the point where the infinite line through lineStart and lineEnd meets Y =
            /// targetY. For example, (0,0)→(300,400) at targetY 200 gives t = 0.5 and (150,200).
            /// The result is not limited to the segment.
            /// </summary>
            private static Point2d ProjectPointToHorizontal(Point2d lineStart, Point2d lineEnd, double targetY, Point2d fallback)
            {
                double deltaY = lineEnd.Y - lineStart.Y;
                // An almost-horizontal line has no usable crossing, so the caller's fallback point
                // is returned instead.
                if (Math.Abs(deltaY) < 0.001)
                {
                    return fallback;
                }

                double t = (targetY - lineStart.Y) / deltaY;
                return new Point2d(lineStart.X + (lineEnd.X - lineStart.X) * t, targetY);
            }

            /// <summary>
            /// Same as ProjectPointToHorizontal, but it finds where the line crosses X = targetX,
            /// and it falls back when the line is almost vertical.
            /// </summary>
            private static Point2d ProjectPointToVertical(Point2d lineStart, Point2d lineEnd, double targetX, Point2d fallback)
            {
                double deltaX = lineEnd.X - lineStart.X;
                if (Math.Abs(deltaX) < 0.001)
                {
                    return fallback;
                }

                double t = (targetX - lineStart.X) / deltaX;
                return new Point2d(targetX, lineStart.Y + (lineEnd.Y - lineStart.Y) * t);
            }

            private static void AppendConcreteHatch(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, ObjectId boundaryId)
            {
            }

            /// <summary>
            /// Tries the names in ConcretePatternFallbacks in order and keeps the first one that
            /// SetHatchPattern accepts without throwing. It returns false only if every name fails.
            /// </summary>
            private static bool TryAssignConcretePattern(Hatch hatch)
            {
                foreach (string name in ConcretePatternFallbacks)
                {
                    try
                    {
                        hatch.SetHatchPattern(HatchPatternType.PreDefined, name);
                        return true;
                    }
                    catch
                    {
                    }
                }

                return false;
            }

            /// <summary>
            /// Returns ObjectId.Null and draws nothing when there are fewer than two points.
            /// Otherwise it returns the new polyline's id, which is also added to ids.
            /// </summary>
            private static ObjectId AppendPolyline(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                IList<Point2d> points,
                bool closed,
                string layerName,
                short colorIndex)
            {
                if (points == null || points.Count < 2)
                {
                    return ObjectId.Null;
                }

                Polyline polyline = new Polyline();
                for (int i = 0; i < points.Count; i++)
                {
                    Point2d item = points[i];
                    // The local points are shifted by basePoint's X and Y only, and basePoint.Z is
                    // not used. The rotation matrix is applied afterwards, to these already
                    // shifted coordinates.
                    polyline.AddVertexAt(i, new Point2d(basePoint.X + item.X, basePoint.Y + item.Y), 0d, 0d, 0d);
                }

                polyline.Closed = closed;
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                // The transform is applied before AppendEntity, so the entity is stored in the
                // database already placed.
                polyline.TransformBy(rotation);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
                // The id is collected so the caller can work with every entity drawn in this pass.
                ids.Add(polyline.ObjectId);
                return polyline.ObjectId;
            }

            /// <summary>
            /// Draws the height dimensions to the left of leftAxisX and a horizontal chain below
            /// the section from leftAxisX to rightAxisX. Everything is in the same local frame as
            /// the section bodies.
            /// </summary>
            private static void DrawSectionDimensions(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                AutoCadSmartStairProfile profile,
                double leftAxisX,
                double rightAxisX)
            {
                // There are three columns stepping left from the axis. For example, leftAxisX -300
                // gives -400, -800 and -1300. In the vertical dimension calls, the first column
                // holds the measured points and the others hold the dimension lines.
                double leftDim1 = leftAxisX - 100d;
                double leftDim2 = leftDim1 - 400d;
                double leftDim3 = leftDim2 - 500d;
                // The bottom chain sits at least 720 below the base, and lower when the beam or
                // slab depth plus 360 is larger. For example, a depth of 500 puts it at -860.
                double bottomDimY = -Math.Max(720d, Math.Max(profile.BeamHeight, profile.StairSlabThickness) + 360d);
                double beamHeight = Math.Max(profile.BeamHeight, profile.StairSlabThickness);
                double topDimY = beamHeight;
                double sideSegmentHeight = geometry.TotalHeight + beamHeight;

                // The overall height dimension goes from the beam top to the same height above the
                // top floor, and its label is TotalHeight rounded to an integer.
                DrawVerticalDimension(space, transaction, ids, basePoint, rotation, leftDim1, leftDim3, topDimY, sideSegmentHeight,
                    Math.Round(geometry.TotalHeight, 0).ToString("0", CultureInfo.InvariantCulture));

                string runType = profile.GetEffectiveRunType();
                // A run type containing this fixed marker gets one combined run dimension. Any
                // other run type gets two stacked dimensions that meet at the middle elevation.
                if (runType.Contains("鍗曡窇"))
                {
                    double totalRunHeight = Math.Max(profile.LeftRunHeight, profile.RightRunHeight);
                    // The left run is used when HasUsableLeftRun says so, otherwise the right run.
                    // The height is the larger of the two run heights.
                    int runStepCount = profile.HasUsableLeftRun() ? profile.LeftStepCount : profile.RightStepCount;
                    double runRiserHeight = profile.HasUsableLeftRun() ? profile.LeftRiserHeight : profile.RightRiserHeight;
                    DrawVerticalDimension(space, transaction, ids, basePoint, rotation, leftDim1, leftDim2, beamHeight, beamHeight + totalRunHeight,
                        BuildRunEquation(runStepCount, runRiserHeight, totalRunHeight));
                }
                else
                {
                    DrawVerticalDimension(space, transaction, ids, basePoint, rotation, leftDim1, leftDim2, beamHeight, geometry.MiddleElevation + beamHeight,
                        BuildRunEquation(profile.LeftStepCount, profile.LeftRiserHeight, profile.LeftRunHeight));
                    DrawVerticalDimension(space, transaction, ids, basePoint, rotation, leftDim1, leftDim2, geometry.MiddleElevation + beamHeight, geometry.TotalHeight + beamHeight,
                        BuildRunEquation(profile.RightStepCount, profile.RightRiserHeight, profile.RightRunHeight));
                }

                double middleAxisX = 0d;
                double rightPlanAxisX = geometry.TotalWidth;
                double landingDimX = geometry.LandingStartX;
                int primaryRunTreadCount;
                double primaryRunTreadWidth;
                ResolvePrimaryRunDimension(profile, geometry, out primaryRunTreadCount, out primaryRunTreadWidth);
                // The chain goes along Y = 0: from the left axis to 0, the entry platform, the
                // primary run, the landing platform, and then out to the right axis. The two outer
                // segments are always labelled "100", whatever their real length.
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, leftAxisX, middleAxisX, 0d, bottomDimY, "100");
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, middleAxisX, geometry.EntryPlatformWidth, 0d, bottomDimY, FormatDimensionValue(geometry.EntryPlatformWidth));
                // This segment is measured from the entry edge to LandingStartX. Its label,
                // however, comes from the tread width and tread count, so the text can differ from
                // the measured distance.
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth, landingDimX, 0d, bottomDimY, BuildRunLengthDimensionText(primaryRunTreadWidth, primaryRunTreadCount));
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, landingDimX, rightPlanAxisX, 0d, bottomDimY, FormatDimensionValue(geometry.LandingPlatformWidth));
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, rightPlanAxisX, rightAxisX, 0d, bottomDimY, "100");
            }

            /// <summary>
            /// Formats a run's height as riser × count = total. For example, riser 150, 10 steps
            /// and height 1500 give "150x10=1500". The riser keeps up to three decimals, and a
            /// negative count is shown as 0.
            /// </summary>
            private static string BuildRunEquation(int stepCount, double riserHeight, double runHeight)
            {
                return riserHeight.ToString("0.###", CultureInfo.InvariantCulture) + "x" + Math.Max(0, stepCount).ToString(CultureInfo.InvariantCulture) + "=" + Math.Round(runHeight, 0).ToString("0", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Formats a run length as tread X count = total, with everything rounded to integers
            /// and negatives clamped to 0. For example, 280 and 9 give "280X9=2520". Note the
            /// uppercase X here.
            /// </summary>
            private static string BuildRunLengthDimensionText(double treadWidth, int treadCount)
            {
                double totalLength = Math.Max(0d, treadWidth * treadCount);
                return Math.Round(treadWidth, 0).ToString("0", CultureInfo.InvariantCulture) + "X" + Math.Max(0, treadCount).ToString(CultureInfo.InvariantCulture) + "=" + Math.Round(totalLength, 0).ToString("0", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Rounds to an integer and uses invariant culture, so the label does not depend on the
            /// user's locale.
            /// </summary>
            private static string FormatDimensionValue(double value)
            {
                return Math.Round(value, 0).ToString("0", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Picks the run whose tread count times tread width is longer. The tread count is the
            /// step count minus one. For example, left 10 steps of 260 gives 2340 and right 8 steps
            /// of 280 gives 1960, so the result is 9 treads of 260.
            /// </summary>
            private static void ResolvePrimaryRunDimension(AutoCadSmartStairProfile profile, StairSectionGeometry geometry, out int treadCount, out double treadWidth)
            {
                double leftRunLength = Math.Max(0d, Math.Max(0, profile.LeftStepCount - 1) * profile.LeftTreadWidth);
                double rightRunLength = Math.Max(0d, Math.Max(0, profile.RightStepCount - 1) * profile.RightTreadWidth);

                // On a tie the left run wins, as long as its length is positive.
                if (leftRunLength >= rightRunLength && leftRunLength > 0d)
                {
                    treadCount = Math.Max(0, profile.LeftStepCount - 1);
                    treadWidth = Math.Max(0d, profile.LeftTreadWidth);
                    return;
                }

                if (rightRunLength > 0d)
                {
                    treadCount = Math.Max(0, profile.RightStepCount - 1);
                    treadWidth = Math.Max(0d, profile.RightTreadWidth);
                    return;
                }

                // If neither run has a length, the count is estimated from PrimaryRunLength
                // divided by the left tread width (at least 1), rounded away from zero. The width
                // is the larger of the two tread widths.
                treadCount = (int)Math.Round(Math.Max(0d, geometry.PrimaryRunLength) / Math.Max(1d, profile.LeftTreadWidth), MidpointRounding.AwayFromZero);
                treadWidth = Math.Max(profile.LeftTreadWidth, profile.RightTreadWidth);
            }

            /// <summary>
            /// The measured points lie on Y = sourceY at x1 and x2. The dimension line passes
            /// through their midpoint at Y = dimY, and the label is the text passed in.
            /// </summary>
            private static void DrawHorizontalDimension(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double x1,
                double x2,
                double sourceY,
                double dimY,
                string text)
            {
                AppendAlignedDimension(space, transaction, ids, basePoint, rotation,
                    new Point2d(x1, sourceY),
                    new Point2d(x2, sourceY),
                    new Point2d((x1 + x2) * 0.5, dimY),
                    text);
            }

            /// <summary>
            /// The measured points lie on X = sourceX at y1 and y2. The dimension line passes
            /// through their midpoint at X = dimX.
            /// </summary>
            private static void DrawVerticalDimension(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double sourceX,
                double dimX,
                double y1,
                double y2,
                string text)
            {
                AppendAlignedDimension(space, transaction, ids, basePoint, rotation,
                    new Point2d(sourceX, y1),
                    new Point2d(sourceX, y2),
                    new Point2d(dimX, (y1 + y2) * 0.5),
                    text);
            }
        }
    }
}
