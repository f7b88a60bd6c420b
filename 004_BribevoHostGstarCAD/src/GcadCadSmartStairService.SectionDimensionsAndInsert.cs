/*
 * Draws a stair's section and plan pieces into the current CAD drawing. Geometry classes turn a
 * stair profile into widths, heights and elevations, and static helpers append polylines, aligned
 * dimensions and text to a block table record inside the caller's transaction. Each appended
 * entity is shifted by a base point, rotated by a matrix and has its id added to a shared
 * ObjectIdCollection, so the caller can group the whole result afterwards. InsertSection shows the
 * required order: lock the document, start a transaction, ensure layers, build the rotation about
 * the base point, draw, optionally group, commit, then report where the next drawing should start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.Runtime;
using GrxCAD.Colors;
using AcApp = GrxCAD.ApplicationServices.Application;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartStairService
    {
        private static partial class StairPlanRenderer
        {
            /// <summary>
            /// Hatch pattern names in priority order; TryAssignConcretePattern uses the first one
            /// the CAD hatch database accepts, so reordering changes which pattern appears.
            /// </summary>
            private static readonly string[] ConcretePatternFallbacks = {
                "钢筋混凝土",
                "AR-CONC",
                "AR_CONC",
                "ANSI31",
            };
            /// <summary>
            /// Immutable result of a plan insert: how many drawings were placed, their overall
            /// size, and the base point where the next insert should begin.
            /// </summary>
            public sealed class InsertPlanResult
            {
                public InsertPlanResult(int count, double totalWidth, double totalHeight, Point3d nextBasePoint)
                {
                    Count = count;
                    TotalWidth = totalWidth;
                    TotalHeight = totalHeight;
                    NextBasePoint = nextBasePoint;
                }

                public int Count { get; }

                public double TotalWidth { get; }

                public double TotalHeight { get; }

                public Point3d NextBasePoint { get; }
            }


            /// <summary>
            /// Builds a staircase outline as alternating tread and riser points. With startX 0,
            /// startY 0, two steps, tread 280, riser 150 and includeFinalVertical false, it yields
            /// (0,0),(280,0),(280,150),(560,150); passing true adds (560,300). Negative deltas draw
            /// leftward or downward steps, and zero steps returns only the start point.
            /// </summary>
            private static List<Point2d> BuildStepOutline(
                double startX,
                double startY,
                int stepCount,
                double treadDelta,
                double riserDelta,
                bool includeFinalVertical)
            {
                // At most 2 points per step plus the start point are added, so this capacity is
                // always enough.
                var points = new List<Point2d>(stepCount * 2 + 2);
                var currentX = startX;
                var currentY = startY;
                points.Add(new Point2d(currentX, currentY));
                for (var index = 0; index < stepCount; index++)
                {
                    currentX += treadDelta;
                    points.Add(new Point2d(currentX, currentY));
                    // On the last step this skips the closing riser so the outline can end on a
                    // tread and join a platform instead.
                    if (!includeFinalVertical && index >= stepCount - 1)
                    {
                        continue;
                    }
                    currentY += riserDelta;
                    points.Add(new Point2d(currentX, currentY));
                }

                return points;
            }

            /// <summary>
            /// Offsets a sloped line by slabThickness along whichever unit normal points down,
            /// giving the underside of a slab. For start (0,0) and end (300,400) the length is 500,
            /// the normals are (-0.8,0.6) and (0.8,-0.6), the second is picked, and with thickness
            /// 100 bottomStart becomes (80,-60).
            /// </summary>
            private static void ResolveBottomSoffit(
                Point2d start,
                Point2d end,
                double slabThickness,
                out Point2d bottomStart,
                out Point2d bottomEnd)
            {
                var deltaX = end.X - start.X;
                var deltaY = end.Y - start.Y;
                var length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                // Segments shorter than one unit have no reliable direction, so both ends are
                // simply dropped straight down by the slab thickness.
                if (length < 1d)
                {
                    bottomStart = new Point2d(start.X, start.Y - slabThickness);
                    bottomEnd = new Point2d(end.X, end.Y - slabThickness);
                    return;
                }

                // The two candidate normals are the direction rotated by +90 and -90 degrees; both
                // are unit length because the components are divided by the segment length.
                var firstPerpendicularX = -deltaY / length;
                var firstPerpendicularY = deltaX / length;
                var secondPerpendicularX = deltaY / length;
                var secondPerpendicularY = -deltaX / length;
                var midpointY = (start.Y + end.Y) * 0.5d;
                // Choose the downward normal instead of flipping the whole line.
                var firstIsDownward = (midpointY + firstPerpendicularY * slabThickness)
                    < (midpointY + secondPerpendicularY * slabThickness);
                // For a vertical segment both normals have zero Y, the comparison is false, and
                // the second normal is used, which points toward +X when the segment runs upward.
                var bottomX = firstIsDownward ? firstPerpendicularX : secondPerpendicularX;
                var bottomY = firstIsDownward ? firstPerpendicularY : secondPerpendicularY;
                // Both ends get the same offset, so the soffit stays parallel to the input line.
                bottomStart = new Point2d(start.X + bottomX * slabThickness, start.Y + bottomY * slabThickness);
                bottomEnd = new Point2d(end.X + bottomX * slabThickness, end.Y + bottomY * slabThickness);
            }

            /// <summary>
            /// Intersects the infinite line through the two points with the horizontal y = targetY.
            /// The ratio is not limited to 0..1, so the result can lie beyond either end. Example:
            /// line (0,0)-(300,150) with targetY 75 gives ratio 0.5 and point (150,75).
            /// </summary>
            private static Point2d ProjectPointToHorizontal(
                Point2d lineStart,
                Point2d lineEnd,
                double targetY,
                Point2d fallback)
            {
                var deltaY = lineEnd.Y - lineStart.Y;
                // A nearly horizontal line never reaches or always lies on targetY, so the
                // caller's fallback point is returned instead of dividing by almost zero.
                if (Math.Abs(deltaY) < 0.001d)
                {
                    return fallback;
                }

                // Fraction of the way from lineStart to lineEnd at which Y equals targetY.
                var ratio = (targetY - lineStart.Y) / deltaY;
                return new Point2d(
                    lineStart.X + (lineEnd.X - lineStart.X) * ratio,
                    targetY);
            }

            /// <summary>
            /// Same as ProjectPointToHorizontal with the axes swapped: intersects the line with x =
            /// targetX and returns the fallback when the line is almost vertical.
            /// </summary>
            private static Point2d ProjectPointToVertical(
                Point2d lineStart,
                Point2d lineEnd,
                double targetX,
                Point2d fallback)
            {
                var deltaX = lineEnd.X - lineStart.X;
                if (Math.Abs(deltaX) < 0.001d)
                {
                    return fallback;
                }

                var ratio = (targetX - lineStart.X) / deltaX;
                return new Point2d(
                    targetX,
                    lineStart.Y + (lineEnd.Y - lineStart.Y) * ratio);
            }

            private static void AppendConcreteHatch(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                ObjectId boundaryId)
            {
            }

            /// <summary>
            /// Tries each name in ConcretePatternFallbacks in order and stops at the first one
            /// SetHatchPattern accepts. Returns false, with the hatch pattern left as it was, when
            /// every name throws.
            /// </summary>
            private static bool TryAssignConcretePattern(Hatch hatch)
            {
                foreach (var pattern in ConcretePatternFallbacks)
                {
                    try
                    {
                        hatch.SetHatchPattern(HatchPatternType.PreDefined, pattern);
                        return true;
                    }
                    catch
                    {
                        // Try the next standard concrete pattern name available in the CAD hatch database.
                    }
                }

                // Reached only when all candidate names failed, so the caller must choose some
                // other fill.
                return false;
            }

            /// <summary>
            /// Adds one lightweight polyline to the given space inside the caller's transaction and
            /// returns its id. Points are local coordinates; each is moved by the base point's X
            /// and Y, and then the whole polyline is rotated, so the rotation matrix must pivot
            /// around basePoint.
            /// </summary>
            private static ObjectId AppendPolyline(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                IList<Point2d> points,
                bool isClosed,
                string layerName,
                short colorIndex)
            {
                // Fewer than two points cannot form a segment; nothing is added to the drawing or
                // to ids, and ObjectId.Null is returned.
                if (points == null || points.Count < 2)
                {
                    return ObjectId.Null;
                }

                var polyline = new Polyline();
                for (var index = 0; index < points.Count; index++)
                {
                    var point = points[index];
                    // Bulge 0 and zero start and end widths make every segment a straight, thin
                    // line.
                    polyline.AddVertexAt(index, new Point2d(basePoint.X + point.X, basePoint.Y + point.Y), 0d, 0d, 0d);
                }

                polyline.Closed = isClosed;
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                // Rotation is applied after the base offset so the local layout turns as a whole
                // around the insertion point.
                polyline.TransformBy(rotation);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
                // The id is collected so the caller can later group or select everything this
                // render produced.
                ids.Add(polyline.ObjectId);
                return polyline.ObjectId;
            }

            /// <summary>
            /// Dimensions the section with axis positions: two stacks of vertical dimensions on the
            /// left (overall height and per-run heights) and one chain of horizontal dimensions
            /// along y = 0 from the left axis to the right axis.
            /// </summary>
            private static void DrawSectionDimensions(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile,
                double leftAxisX,
                double rightAxisX)
            {
                // Dimension lines are placed at fixed steps from leftAxisX: with leftAxisX 0 the
                // values are -100, -500 and -900.
                var verticalDimensionX = leftAxisX - 100d;
                var horizontalDimensionY = verticalDimensionX - 400d;
                var rightOverallDimensionY = horizontalDimensionY - 500d;
                // Negative because it is the Y of the horizontal dimension line below floor level.
                // With beam height 400 and slab 120 it is -(400+360) = -760; the result is never
                // above -720.
                var dimTextHeight = -Math.Max(720d, Math.Max(profile.BeamHeight, profile.StairSlabThickness) + 360d);
                // Every elevation is raised by the thicker of beam and slab, so vertical
                // dimensions start at that level rather than at 0.
                var beamBottomElevation = Math.Max(profile.BeamHeight, profile.StairSlabThickness);

                var elevationBottom = beamBottomElevation;
                var elevationTop = geometry.TotalHeight + beamBottomElevation;
                // Overall height: measured at x = verticalDimensionX, with its dimension line at
                // rightOverallDimensionY and text rounded to whole units.
                DrawVerticalDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    verticalDimensionX,
                    rightOverallDimensionY,
                    elevationBottom,
                    elevationTop,
                    Math.Round(geometry.TotalHeight, 0).ToString("0", CultureInfo.InvariantCulture));

                // Single-run stairs get one run dimension using the taller run height and the step
                // data of the left run when it is usable, otherwise of the right run.
                if (profile.GetEffectiveRunType().Contains("单跑"))
                {
                    DrawVerticalDimension(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        verticalDimensionX,
                        horizontalDimensionY,
                        beamBottomElevation,
                        beamBottomElevation + Math.Max(profile.LeftRunHeight, profile.RightRunHeight),
                        BuildRunEquation(
                            profile.HasUsableLeftRun() ? profile.LeftStepCount : profile.RightStepCount,
                            profile.HasUsableLeftRun() ? profile.LeftRiserHeight : profile.RightRiserHeight,
                            Math.Max(profile.LeftRunHeight, profile.RightRunHeight)));
                }
                else
                {
                    // Two-run stairs get stacked dimensions: the left run from the base to the
                    // landing (MiddleElevation), then the right run from the landing to the top.
                    DrawVerticalDimension(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        verticalDimensionX,
                        horizontalDimensionY,
                        beamBottomElevation,
                        geometry.MiddleElevation + beamBottomElevation,
                        BuildRunEquation(profile.LeftStepCount, profile.LeftRiserHeight, profile.LeftRunHeight));
                    DrawVerticalDimension(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        verticalDimensionX,
                        horizontalDimensionY,
                        geometry.MiddleElevation + beamBottomElevation,
                        geometry.TotalHeight + beamBottomElevation,
                        BuildRunEquation(profile.RightStepCount, profile.RightRiserHeight, profile.RightRunHeight));
                }

                // The horizontal chain below is continuous: left axis, entry platform, run,
                // landing, right axis; each dimension starts where the previous one ended.
                var overallStartX = 0d;
                var overallEndX = geometry.TotalWidth;
                var restStartX = geometry.LandingStartX;
                // Tread count and width for the run label come from the longer of the two runs,
                // matching how StairSectionGeometry sizes the run.
                ResolvePrimaryRunDimension(profile, geometry, out var treadCount, out var treadWidth);
                // The axis-to-outline gap is always labelled "100", whatever the actual distance
                // between leftAxisX and 0.
                DrawHorizontalDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    leftAxisX,
                    overallStartX,
                    0d,
                    dimTextHeight,
                    "100");
                DrawHorizontalDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    overallStartX,
                    geometry.EntryPlatformWidth,
                    0d,
                    dimTextHeight,
                    FormatDimensionValue(geometry.EntryPlatformWidth));
                // The run length is labelled as tread width times tread count, for example
                // "280X9=2520".
                DrawHorizontalDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    geometry.EntryPlatformWidth,
                    restStartX,
                    0d,
                    dimTextHeight,
                    BuildRunLengthDimensionText(treadWidth, treadCount));
                DrawHorizontalDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    restStartX,
                    overallEndX,
                    0d,
                    dimTextHeight,
                    FormatDimensionValue(geometry.LandingPlatformWidth));
                // The right gap, like the left one, gets the fixed label "100".
                DrawHorizontalDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    overallEndX,
                    rightAxisX,
                    0d,
                    dimTextHeight,
                    "100");
            }

            /// <summary>
            /// Formats a run height equation. Riser 150, 10 steps and run 1500 give "150x10=1500";
            /// a riser of 162.5 prints as "162.5", and a negative step count prints as 0. Invariant
            /// culture keeps a dot as the decimal separator.
            /// </summary>
            private static string BuildRunEquation(int stepCount, double riserHeight, double runHeight)
            {
                return riserHeight.ToString("0.###", CultureInfo.InvariantCulture)
                       + "x"
                       + Math.Max(0, stepCount).ToString(CultureInfo.InvariantCulture)
                       + "="
                       + Math.Round(runHeight, 0).ToString("0", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Formats run length as rounded tread width, uppercase "X", count, "=" and rounded
            /// product: 280 and 9 give "280X9=2520". A negative product is shown as 0 and a
            /// negative count as 0.
            /// </summary>
            private static string BuildRunLengthDimensionText(double treadWidth, int treadCount)
            {
                var runLength = Math.Max(0d, treadWidth * treadCount);
                return Math.Round(treadWidth, 0).ToString("0", CultureInfo.InvariantCulture)
                       + "X"
                       + Math.Max(0, treadCount).ToString(CultureInfo.InvariantCulture)
                       + "="
                       + Math.Round(runLength, 0).ToString("0", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Rounds to a whole number and prints it without separators, for example 1499.6
            /// becomes "1500".
            /// </summary>
            private static string FormatDimensionValue(double value)
            {
                return Math.Round(value, 0).ToString("0", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Picks the tread count and width shown on the run dimension. Each run is (steps - 1)
            /// x tread width, and the left run wins ties. Example: left 10 steps x 280 = 2520 and
            /// right 9 x 300 = 2400 give count 9 and width 280.
            /// </summary>
            private static void ResolvePrimaryRunDimension(
                GcadCadSmartStairProfile profile,
                StairSectionGeometry geometry,
                out int treadCount,
                out double treadWidth)
            {
                // Step counts below 1 give a zero length instead of a negative one.
                var leftRunLength = Math.Max(0d, Math.Max(0, profile.LeftStepCount - 1) * profile.LeftTreadWidth);
                var rightRunLength = Math.Max(0d, Math.Max(0, profile.RightStepCount - 1) * profile.RightTreadWidth);
                // Requiring a positive length keeps an empty left run from beating a real right
                // run on a 0 = 0 tie.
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

                // When neither run has length, the count is estimated from the geometry's run
                // length divided by the left tread width, and the divisor is at least 1 so a zero
                // width cannot divide by zero.
                treadCount = (int)Math.Round(Math.Max(0d, geometry.PrimaryRunLength) / Math.Max(1d, profile.LeftTreadWidth), MidpointRounding.AwayFromZero);
                treadWidth = Math.Max(profile.LeftTreadWidth, profile.RightTreadWidth);
            }

            /// <summary>
            /// Horizontal dimension between x1 and x2: the measured points sit at sourceY and the
            /// dimension line passes through the midpoint at dimY.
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
                AppendAlignedDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    new Point2d(x1, sourceY),
                    new Point2d(x2, sourceY),
                    new Point2d((x1 + x2) * 0.5d, dimY),
                    text);
            }

            /// <summary>
            /// Vertical dimension between y1 and y2 measured at sourceX, with the dimension line
            /// drawn at dimX through the vertical midpoint.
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
                AppendAlignedDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    new Point2d(sourceX, y1),
                    new Point2d(sourceX, y2),
                    new Point2d(dimX, (y1 + y2) * 0.5d),
                    text);
            }

            /// <summary>
            /// Creates one aligned dimension in local coordinates shifted by the base point (Z
            /// forced to 0), styles it, rotates it and adds it to the space and to ids within the
            /// caller's transaction.
            /// </summary>
            private static void AppendAlignedDimension(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                Point2d start,
                Point2d end,
                Point2d dimLinePoint,
                string textOverride)
            {
                // The dimension style is ensured on every call, so each dimension can be drawn on
                // its own without separate setup.
                var dimensionStyleId = EnsureDimensionStyle(space.Database, transaction);
                var dimension = new AlignedDimension(
                    new Point3d(basePoint.X + start.X, basePoint.Y + start.Y, 0d),
                    new Point3d(basePoint.X + end.X, basePoint.Y + end.Y, 0d),
                    new Point3d(basePoint.X + dimLinePoint.X, basePoint.Y + dimLinePoint.Y, 0d),
                    string.Empty,
                    dimensionStyleId);
                // Database defaults are set first, so the layer, colour and overrides below are not
                // reset by them.
                dimension.SetDatabaseDefaults();
                dimension.Layer = DimLayerName;
                dimension.Color = Color.FromColorIndex(ColorMethod.ByAci, DimColor);
                // Blank or whitespace text leaves the measured value on display; any other text
                // replaces it, including non-numeric labels.
                if (!string.IsNullOrWhiteSpace(textOverride))
                {
                    dimension.DimensionText = textOverride;
                }
                // No text background fill; dimension and extension lines take their colour from
                // the owning block, while text is fixed to ACI 7.
                dimension.Dimtfill = 0;
                dimension.Dimclrd = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                dimension.Dimclre = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                dimension.Dimclrt = Color.FromColorIndex(ColorMethod.ByAci, 7);
                // Rotating last keeps all the offsets above in the unrotated local frame.
                dimension.TransformBy(rotation);
                space.AppendEntity(dimension);
                transaction.AddNewlyCreatedDBObject(dimension, true);
                ids.Add(dimension.ObjectId);
            }

            /// <summary>
            /// Overload without axis positions: labels the section with fixed text labels in place
            /// of measured widths, adds two overall height dimensions on the right, and writes the
            /// top elevation and the ±0.000 base level as text.
            /// </summary>
            private static void DrawSectionDimensions(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, 0, geometry.EntryPlatformWidth, geometry.TotalHeight + 380, "入户平台宽");
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth, geometry.LandingStartX, geometry.TotalHeight + 380, "梯段宽");
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, geometry.LandingStartX, geometry.LandingStartX + geometry.LandingPlatformWidth, geometry.MiddleElevation + 420, "休息平台宽");
                DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, 0, geometry.EntryPlatformWidth, 520, "入户平台宽");
                // Two vertical dimensions measure the same 0..TotalHeight span at TotalWidth + 520
                // and + 700, and both show the height in metres, for example "3.300".
                DrawVerticalDimension(space, transaction, ids, basePoint, rotation, geometry.TotalWidth + 520, 0, geometry.TotalHeight, FormatElevationValue(geometry.TotalHeight));
                DrawVerticalDimension(space, transaction, ids, basePoint, rotation, geometry.TotalWidth + 700, 0, geometry.TotalHeight, FormatElevationValue(geometry.TotalHeight));
                // The top elevation label is placed 40 above the top level and 1120 right of the
                // section; the base label is 40 above level 0.
                AppendText(space, transaction, ids, basePoint, rotation, FormatElevationValue(geometry.TotalHeight), geometry.TotalWidth + 1120, geometry.TotalHeight + 40, 160, TextLayerName, 3, false);
                AppendText(space, transaction, ids, basePoint, rotation, "±0.000(1F)", geometry.TotalWidth + 1040, 40, 160, TextLayerName, 3, false);
            }
            /// <summary>
            /// Overload for label-style dimensions: the measured points are 220 below the dimension
            /// line at y, so the line is drawn above what it measures.
            /// </summary>
            private static void DrawHorizontalDimension(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double x1,
                double x2,
                double y,
                string text)
            {
                AppendAlignedDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    new Point2d(x1, y - 220d),
                    new Point2d(x2, y - 220d),
                    new Point2d((x1 + x2) * 0.5d, y),
                    text);
            }

            /// <summary>
            /// Vertical dimension measured at x whose dimension line is offset to the right by
            /// ArrowSize.
            /// </summary>
            private static void DrawVerticalDimension(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double x,
                double y1,
                double y2,
                string text)
            {
                AppendAlignedDimension(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    new Point2d(x, y1),
                    new Point2d(x, y2),
                    new Point2d(x + ArrowSize, (y1 + y2) * 0.5d),
                    text);
            }

            /// <summary>
            /// Writes a centred title 680 above the top of the section with text height 180 and
            /// colour 8.
            /// </summary>
            private static void DrawSectionCaption(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                AppendText(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    "楼梯剖面",
                    geometry.TotalWidth * 0.5d,
                    geometry.TotalHeight + 680d,
                    180d,
                    TextLayerName,
                    8,
                    true);
            }

            /// <summary>
            /// Converts millimetres to metres with exactly three decimals: 3300 becomes "3.300" and
            /// 0 becomes "0.000".
            /// </summary>
            private static string FormatElevationValue(double millimeters)
            {
                return (millimeters / 1000d).ToString("0.000", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Section measurements in local coordinates: x runs from the entry platform through
            /// the run to the landing, y from level 0 to TotalHeight. The annotation sizes add room
            /// for spacing between inserts and for labels.
            /// </summary>
            private sealed class StairSectionGeometry
            {
                public double EntryPlatformWidth { get; private set; }

                public double LandingPlatformWidth { get; private set; }

                public double LandingStartX { get; private set; }

                public double PrimaryRunLength { get; private set; }

                public double MiddleElevation { get; private set; }

                public double TotalHeight { get; private set; }

                public double TotalWidth { get; private set; }

                public double TotalWidthWithAnnotation { get; private set; }

                public double TotalHeightWithAnnotation { get; private set; }

                /// <summary>
                /// Example: entry 1200, left 10 steps x 280 (2520), right 9 x 300 (2400), landing
                /// 1500, two runs of 1650 give LandingStartX 3720, TotalWidth 5220, MiddleElevation
                /// 1650 and TotalHeight 3300.
                /// </summary>
                public static StairSectionGeometry Create(GcadCadSmartStairProfile profile)
                {
                    var entryWidth = Math.Max(0d, profile.FloorPlatformWidth);
                    // A run has one fewer tread than steps, and step counts below 1 give zero
                    // length.
                    var leftRunLength = Math.Max(0d, Math.Max(0, profile.LeftStepCount - 1) * profile.LeftTreadWidth);
                    var rightRunLength = Math.Max(0d, Math.Max(0, profile.RightStepCount - 1) * profile.RightTreadWidth);
                    var runLength = Math.Max(leftRunLength, rightRunLength);
                    // The landing is never narrower than 600, whatever the profile says.
                    var landingWidth = Math.Max(600d, profile.LandingPlatformWidth);
                    // A run type containing "单跑" has one run, so the landing and the top both sit
                    // at the taller run height; otherwise the landing is at the left run height
                    // and the total is the sum of both runs.
                    var landingY = profile.GetEffectiveRunType().Contains("单跑")
                        ? Math.Max(profile.LeftRunHeight, profile.RightRunHeight)
                        : profile.LeftRunHeight;
                    var totalHeight = profile.GetEffectiveRunType().Contains("单跑")
                        ? Math.Max(profile.LeftRunHeight, profile.RightRunHeight)
                        : profile.LeftRunHeight + profile.RightRunHeight;
                    // LandingStartX is the end of the longer run, so the shorter run does not
                    // reach the landing in this layout.
                    return new StairSectionGeometry
                    {
                        EntryPlatformWidth = entryWidth,
                        LandingPlatformWidth = landingWidth,
                        LandingStartX = entryWidth + runLength,
                        PrimaryRunLength = runLength,
                        MiddleElevation = landingY,
                        TotalHeight = totalHeight,
                        TotalWidth = entryWidth + runLength + landingWidth,
                        TotalWidthWithAnnotation = entryWidth + runLength + landingWidth + NextInsertGap,
                        TotalHeightWithAnnotation = totalHeight + 900d
                    };
                }
            }

            /// <summary>
            /// Plan-view measurements: clear and outer sizes of the stair well including walls,
            /// flight width and the X positions of the two flights.
            /// </summary>
            private sealed class StairPlanGeometry
            {
                public double WallThickness { get; private set; }

                public double ClearWidth { get; private set; }

                public double ClearHeight { get; private set; }

                public double OuterWidth { get; private set; }

                public double OuterHeight { get; private set; }

                public double FlightWidth { get; private set; }

                public double LeftFlightX { get; private set; }

                public double RightFlightX { get; private set; }

                public double BodyHeight { get; private set; }

                /// <summary>
                /// Splits the total steps between two runs and sizes the plan body by tread depth.
                /// Example: total 20, first run 11, tread 260 give runs of 11 and 9 and a two-run
                /// body height of 11 x 260 = 2860.
                /// </summary>
                public static StairPlanGeometry Create(GcadCadSmartStairProfile profile)
                {
                    // The first run is capped at the total and at least 1; the second run takes
                    // the rest and is also at least 1, so the split can add up to more than the
                    // total.
                    var firstRunSteps = Math.Max(1d, Math.Min(profile.FirstRunStepCount, profile.TotalStepCount));
                    var secondRunSteps = Math.Max(1d, profile.TotalStepCount - firstRunSteps);
                    var runType = profile.RunType ?? string.Empty;
                    double bodyHeight;
                    // Single-run or scissor types ("单跑" or "剪刀") lay all steps in one line; other
                    // types only need the longer of the two runs. A null run type counts as
                    // neither.
                    if (runType.Contains("单跑") || runType.Contains("剪刀"))
                    {
                        bodyHeight = profile.TotalStepCount * profile.TreadDepth;
                    }
                    else
                    {
                        bodyHeight = Math.Max(firstRunSteps, secondRunSteps) * profile.TreadDepth;
                    }

                    // Width left after two flights and the well is split evenly to both sides and
                    // clamped at 0. Width 2600, flights 1200 and well 100 give a 50 gap.
                    var sideGap = Math.Max(0d, (profile.TotalStairWidth - (profile.FlightWidth * 2d + profile.WellWidth)) * 0.5d);
                    return new StairPlanGeometry
                    {
                        WallThickness = profile.WallThickness,
                        ClearWidth = profile.TotalStairWidth,
                        ClearHeight = bodyHeight + profile.RestPlatformDepth,
                        OuterWidth = profile.TotalStairWidth + profile.WallThickness * 2d,
                        OuterHeight = bodyHeight + profile.RestPlatformDepth + profile.WallThickness * 2d,
                        FlightWidth = profile.FlightWidth,
                        LeftFlightX = profile.WallThickness + sideGap,
                        RightFlightX = profile.WallThickness + sideGap + profile.FlightWidth + profile.WellWidth,
                        BodyHeight = bodyHeight
                    };
                }
            }
        }
        private static partial class OpenSourceSectionRenderer
        {
            /// <summary>
            /// Layer names and ACI colours used by the section insert; the layers are created with
            /// these colours before any entity is drawn on them.
            /// </summary>
            private const string PlanLayerName = "jz-楼梯";
            private const string TextLayerName = "jz-楼梯标注";
            private const short PlanColor = 142;
            private const short TextColor = 8;
            private const short LowerRunColor = 7;
            private const short UpperRunColor = 2;
            /// <summary>
            /// Spacing left below one inserted section before the next base point.
            /// </summary>
            private const double NextInsertGap = 1500d;

            /// <summary>
            /// Inserts one stair section at basePoint in the active drawing and returns its count,
            /// annotated size and the base point for the next insert.
            /// </summary>
            public static InsertSectionResult InsertSection(GcadCadSmartStairProfile profile, Point3d basePoint)
            {
                var document = AcApp.DocumentManager.MdiActiveDocument;
                // Without an active document nothing is drawn and a zero result is returned that
                // keeps the same base point.
                if (document == null)
                {
                    return new InsertSectionResult(0, 0d, 0d, basePoint);
                }

                // The profile is normalised first so the geometry and the drawing steps read the
                // same adjusted values.
                profile = GcadCadSmartStairProfile.Normalize(profile);
                var geometry = OpenSourceSectionGeometry.Create(profile);
                var ids = new ObjectIdCollection();
                // The document lock must be held while the transaction writes to the database;
                // both are released by the using blocks even if drawing throws.
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    // Returning here leaves the transaction uncommitted, so nothing from this call
                    // stays in the drawing.
                    if (space == null)
                    {
                        return new InsertSectionResult(0, 0d, 0d, basePoint);
                    }

                    // Layers are ensured before drawing so entities can be assigned to them.
                    EnsureLayer(document.Database, transaction, PlanLayerName, PlanColor);
                    EnsureLayer(document.Database, transaction, TextLayerName, TextColor);

                    // The profile angle is in degrees and is converted to radians; the pivot is
                    // basePoint because every helper adds basePoint before rotating.
                    var rotation = Matrix3d.Rotation(profile.OpenSourceRotationAngle * Math.PI / 180d, Vector3d.ZAxis, basePoint);
                    // Level lines first, then platforms at the base, at the landing and at the
                    // top, then the runs, so the runs are drawn between existing platforms.
                    DrawBaseLevels(space, transaction, ids, basePoint, rotation, geometry);
                    DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, 0d, 0d, geometry.EntryPlatformWidth, profile, LowerRunColor);
                    DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, geometry.LandingStartX, geometry.MiddleElevation, geometry.LandingPlatformWidth, profile, LowerRunColor);
                    DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, 0d, geometry.TotalHeight, geometry.EntryPlatformWidth, profile, LowerRunColor);
                    // The lower run climbs from the end of the entry platform at level 0 to the
                    // landing start at the landing elevation.
                    DrawAscendingRun(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth, 0d, geometry.LandingStartX, geometry.MiddleElevation, profile.OpenSourceLowerStepCount, profile.OpenSourceLowerTreadWidth, profile.GetOpenSourceRiserHeight(), profile.OpenSourceSlabThickness, LowerRunColor);
                    // Run types containing "单跑" have no upper run, so only two-run sections draw
                    // the run coming down from the top platform to the landing.
                    if (!profile.OpenSourceRunType.Contains("单跑"))
                    {
                        DrawDescendingRun(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth, geometry.TotalHeight, geometry.LandingStartX, geometry.MiddleElevation, profile.OpenSourceUpperStepCount, profile.OpenSourceUpperTreadWidth, profile.GetOpenSourceRiserHeight(), profile.OpenSourceSlabThickness, UpperRunColor);
                    }
                    DrawCaption(space, transaction, ids, basePoint, rotation, geometry);
                    // Grouping happens before commit and after all drawing, so ids already holds
                    // every created entity.
                    if (profile.AsBlock)
                    {
                        CreateStairGroup(transaction, document.Database, ids);
                    }

                    transaction.Commit();
                }

                // The next base point is straight below this section: with an annotated height of
                // 4200 it is 4200 + 1500 = 5700 lower, with X unchanged and Z reset to 0, whatever
                // the rotation.
                return new InsertSectionResult(
                    1,
                    geometry.TotalWidthWithAnnotation,
                    geometry.TotalHeightWithAnnotation,
                    new Point3d(basePoint.X, basePoint.Y - geometry.TotalHeightWithAnnotation - NextInsertGap, 0d));
            }

            /// <summary>
            /// Draws the floor level line at 0 and the top level line at TotalHeight, each reaching
            /// from 400 left of the section to 1200 past its full width.
            /// </summary>
            private static void DrawBaseLevels(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, OpenSourceSectionGeometry geometry)
            {
                AppendLine(space, transaction, ids, basePoint, rotation, -400d, 0d, geometry.TotalWidth + 1200d, 0d, TextLayerName, TextColor);
                AppendLine(space, transaction, ids, basePoint, rotation, -400d, geometry.TotalHeight, geometry.TotalWidth + 1200d, geometry.TotalHeight, TextLayerName, TextColor);
            }
        }
    }
}
