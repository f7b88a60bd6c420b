// The drawing helpers of the open-source section renderer; GstarCAD builds this file too,
// under its define.
using System;
using System.Collections.Generic;
#if GSTARCAD
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using AutoCadSmartStairProfile = Bribevo.Host.GstarCAD.GcadCadSmartStairProfile;

namespace Bribevo.Host.GstarCAD;

internal sealed partial class GcadCadSmartStairService
#else
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Bribevo.Host.AutoCAD;

internal sealed partial class AutoCadSmartStairService
#endif
{
    private static partial class OpenSourceSectionRenderer
    {
        private static void DrawPlatformWithBeam(
            BlockTableRecord space,
            Transaction transaction,
            ObjectIdCollection ids,
            Point3d basePoint,
            Matrix3d rotation,
            double startX,
            double elevation,
            double width,
            AutoCadSmartStairProfile profile,
            short colorIndex)
        {
            // 开源板图为结构剖面：平台主线按计算出的休息平台标高绘制，
            // 两端梁仅向下延伸，不改变与上下行梯段标高线的交点连接关系。
            var slab = Math.Max(60, profile.OpenSourceSlabThickness);
            var beamDepth = Math.Max(slab, profile.OpenSourceBeamHeight);
            // Beam width is at least 120; the two beams sit at each end of the platform, inset
            // from its edges by that width.
            var beamWidth = Math.Max(120, profile.OpenSourceBeamWidth);
            AppendLine(space, transaction, ids, basePoint, rotation, startX, elevation, startX + width, elevation, PlanLayerName, colorIndex);
            AppendLine(space, transaction, ids, basePoint, rotation, startX, elevation - slab, startX + width, elevation - slab, PlanLayerName, colorIndex);
            AppendLine(space, transaction, ids, basePoint, rotation, startX, elevation, startX, elevation - beamDepth, PlanLayerName, colorIndex);
            AppendLine(space, transaction, ids, basePoint, rotation, startX, elevation - beamDepth, startX + beamWidth, elevation - beamDepth, PlanLayerName, colorIndex);
            AppendLine(space, transaction, ids, basePoint, rotation, startX + beamWidth, elevation - beamDepth, startX + beamWidth, elevation - slab, PlanLayerName, colorIndex);
            AppendLine(space, transaction, ids, basePoint, rotation, startX + width, elevation, startX + width, elevation - beamDepth, PlanLayerName, colorIndex);
            AppendLine(space, transaction, ids, basePoint, rotation, startX + width, elevation - beamDepth, startX + width - beamWidth, elevation - beamDepth, PlanLayerName, colorIndex);
            AppendLine(space, transaction, ids, basePoint, rotation, startX + width - beamWidth, elevation - beamDepth, startX + width - beamWidth, elevation - slab, PlanLayerName, colorIndex);
        }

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
            double slabThickness,
            short colorIndex)
        {
            var topOutline = BuildAscendingTop(startX, startY, landingX, landingY, stepCount, treadWidth, riserHeight);
            DrawRunBody(space, transaction, ids, basePoint, rotation, topOutline, slabThickness, colorIndex, true);
        }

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
            double slabThickness,
            short colorIndex)
        {
            var topOutline = BuildDescendingTop(startX, startY, landingX, landingY, stepCount, treadWidth, riserHeight);
            DrawRunBody(space, transaction, ids, basePoint, rotation, topOutline, slabThickness, colorIndex, false);
        }

        private static List<Point2d> BuildAscendingTop(double startX, double startY, double landingX, double landingY, int stepCount, double treadWidth, double riserHeight)
        {
            var points = new List<Point2d>();
            var currentX = startX;
            var currentY = startY;
            points.Add(new Point2d(currentX, currentY));
            // At least one step is always drawn, so a zero or negative step count still yields a
            // single tread and riser. For example 3 steps at 280 by 170 from (0,0) end at (840,
            // 510).
            for (var index = 0; index < Math.Max(1, stepCount); index++)
            {
                currentX += treadWidth;
                points.Add(new Point2d(currentX, currentY));
                currentY += riserHeight;
                points.Add(new Point2d(currentX, currentY));
            }

            // The last tread is extended flat to the landing only when the steps stop short of it;
            // if they overshoot, no point is added and the run ends past the landing edge.
            if (currentX < landingX)
            {
                points.Add(new Point2d(landingX, currentY));
            }

            return points;
        }

        private static List<Point2d> BuildDescendingTop(double startX, double startY, double landingX, double landingY, int stepCount, double treadWidth, double riserHeight)
        {
            var points = new List<Point2d>();
            var currentX = startX;
            var currentY = startY;
            points.Add(new Point2d(currentX, currentY));
            for (var index = 0; index < Math.Max(1, stepCount); index++)
            {
                currentX += treadWidth;
                points.Add(new Point2d(currentX, currentY));
                // The descending run starts at the top floor level and drops one riser per tread
                // toward the middle landing, mirroring the ascending build.
                currentY -= riserHeight;
                points.Add(new Point2d(currentX, currentY));
            }

            if (currentX < landingX)
            {
                points.Add(new Point2d(landingX, currentY));
            }

            return points;
        }

        private static void DrawRunBody(
            BlockTableRecord space,
            Transaction transaction,
            ObjectIdCollection ids,
            Point3d basePoint,
            Matrix3d rotation,
            List<Point2d> topOutline,
            double slabThickness,
            short colorIndex,
            bool ascending)
        {
            // Fewer than two points cannot form a run body, so nothing is drawn and no id is
            // collected.
            if (topOutline == null || topOutline.Count < 2)
            {
                return;
            }

            var start = topOutline[0];
            var end = topOutline[topOutline.Count - 1];
            // An ascending run takes its soffit from the end of the first tread to the final
            // point, so the bottom line parallels the pitch line rather than starting at the flat
            // entry corner.
            var first = ascending && topOutline.Count > 2 ? topOutline[1] : start;
            // For a descending run the soffit is taken from the first riser's top to the last
            // tread's outer corner (second-to-last point), so the slab offset follows the stepped
            // slope rather than the final flat point.
            var last = ascending && topOutline.Count > 2 ? end : topOutline.Count > 2 ? topOutline[topOutline.Count - 2] : end;
            // The thickness is clamped to at least 1 so the soffit offset never collapses onto the
            // step line even for a zero or negative slab value.
            ResolveBottomSoffit(first, last, Math.Max(1, slabThickness), out var bottomStart, out var bottomEnd);
            var startLeg = new Point2d(start.X, start.Y - slabThickness);
            var endLeg = new Point2d(end.X, end.Y - slabThickness);

            // The closed outline walks the stepped top, then drops at the far end, runs back along
            // the soffit and rises at the near end; reordering these four points would produce a
            // self-crossing polyline.
            var outline = new List<Point2d>(topOutline.Count + 4);
            outline.AddRange(topOutline);
            outline.Add(endLeg);
            outline.Add(bottomEnd);
            outline.Add(bottomStart);
            outline.Add(startLeg);
            AppendPolyline(space, transaction, ids, basePoint, rotation, outline, true, PlanLayerName, colorIndex);
        }

        private static void ResolveBottomSoffit(Point2d start, Point2d end, double slabThickness, out Point2d bottomStart, out Point2d bottomEnd)
        {
            var direction = new Vector2d(end.X - start.X, end.Y - start.Y);
            var length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
            // A degenerate direction under one drawing unit has no usable normal, so both soffit
            // points simply drop straight down by the slab thickness.
            if (length < 1)
            {
                bottomStart = new Point2d(start.X, start.Y - slabThickness);
                bottomEnd = new Point2d(end.X, end.Y - slabThickness);
                return;
            }

            // The two candidate normals point to opposite sides of the soffit line; the one whose
            // offset lands lower in Y is chosen so the slab thickness always hangs below the
            // steps, whichever way the run slopes.
            var normalA = new Vector2d(-direction.Y / length, direction.X / length);
            var normalB = new Vector2d(direction.Y / length, -direction.X / length);
            var midpointY = (start.Y + end.Y) * 0.5;
            var sampleA = (midpointY + normalA.Y * slabThickness);
            var sampleB = (midpointY + normalB.Y * slabThickness);
            var useA = sampleA < sampleB;
            var normal = useA ? normalA : normalB;
            bottomStart = new Point2d(start.X + normal.X * slabThickness, start.Y + normal.Y * slabThickness);
            bottomEnd = new Point2d(end.X + normal.X * slabThickness, end.Y + normal.Y * slabThickness);
        }

        private static void DrawCaption(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, OpenSourceSectionGeometry geometry)
        {
            AppendText(space, transaction, ids, basePoint, rotation, "开源楼梯剖面", geometry.TotalWidth * 0.5, geometry.TotalHeight + 560, 180, TextLayerName, TextColor, true);
        }

        private static void AppendLine(
            BlockTableRecord space,
            Transaction transaction,
            ObjectIdCollection ids,
            Point3d basePoint,
            Matrix3d rotation,
            double startX,
            double startY,
            double endX,
            double endY,
            string layerName,
            short colorIndex)
        {
            // Points are offset from the base point before rotating, so the rotation matrix built
            // about the base point turns them in place.
            var line = new Line(new Point3d(basePoint.X + startX, basePoint.Y + startY, 0), new Point3d(basePoint.X + endX, basePoint.Y + endY, 0))
            {
                Layer = layerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
            };
            line.TransformBy(rotation);
            space.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
            ids.Add(line.ObjectId);
        }
    }
}
