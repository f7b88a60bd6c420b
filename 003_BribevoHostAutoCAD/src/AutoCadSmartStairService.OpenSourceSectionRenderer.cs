// GstarCAD builds this file too, under its define.
#if GSTARCAD
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using AutoCadSmartStairProfile = Bribevo.Host.GstarCAD.GcadCadSmartStairProfile;
#else
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
#endif
using System;
using System.Collections.Generic;

#if GSTARCAD
namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartStairService
#else
namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartStairService
#endif
    {
        private static partial class OpenSourceSectionRenderer
        {
            private static void AppendText(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                string text,
                double x,
                double y,
                double height,
                string layerName,
                short colorIndex,
                bool centered)
            {
                var baseText = new DBText
                {
                    TextString = text ?? string.Empty,
                    Height = height,
                    Layer = layerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                    Position = new Point3d(basePoint.X + x, basePoint.Y + y, 0d),
                };
                var entity = baseText;

                if (centered)
                {
                    entity.HorizontalMode = TextHorizontalMode.TextCenter;
                    entity.VerticalMode = TextVerticalMode.TextVerticalMid;
                    // Center alignment positions text by AlignmentPoint rather than Position, so
                    // the same offset point is set again here.
                    entity.AlignmentPoint = new Point3d(basePoint.X + x, basePoint.Y + y, 0d);
                }

                // Offsets are applied before rotating, so the rotation matrix acts on world
                // coordinates; it must carry its own origin for the result to turn about the base
                // point.
                entity.TransformBy(rotation);
                space.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                // The caller's id collection gathers every appended entity so they can be grouped
                // afterwards.
                ids.Add(entity.ObjectId);
            }

            private static void AppendPolyline(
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
                // A polyline needs at least two vertices; null or shorter lists draw nothing and
                // add no id.
                if (points == null || points.Count < 2)
                {
                    return;
                }

                var polyline = new Polyline();
                for (var i = 0; i < points.Count; i++)
                {
                    // Vertices are placed in the XY plane at zero elevation with no bulge or
                    // width.
                    polyline.AddVertexAt(i, new Point2d(basePoint.X + points[i].X, basePoint.Y + points[i].Y), 0d, 0d, 0d);
                }

                polyline.Closed = closed;
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                polyline.TransformBy(rotation);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
                ids.Add(polyline.ObjectId);
            }

            private static void EnsureLayer(Database database, Transaction transaction, string name, short colorIndex)
            {
                // An existing layer is left as is, keeping its current color rather than
                // reapplying colorIndex.
                var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null || layerTable.Has(name))
                {
                    return;
                }

                // Opened read-only first and upgraded only when a layer must be added, to avoid
                // write-locking the table on the common path.
                layerTable.UpgradeOpen();
                var record = new LayerTableRecord
                {
                    Name = name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                };
                layerTable.Add(record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }

            private static void CreateStairGroup(Transaction transaction, Database database, ObjectIdCollection ids)
            {
                if (ids == null || ids.Count == 0)
                {
                    return;
                }

                try
                {
                    var groups = transaction.GetObject(database.GroupDictionaryId, OpenMode.ForWrite, false) as DBDictionary;
                    if (groups == null)
                    {
                        return;
                    }

                    // The millisecond timestamp keeps the dictionary key distinct across calls;
                    // SetAt with a key that already exists replaces that entry rather than adding
                    // a second group.
                    var groupName = "BRIBEVO_OPEN_STAIR_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
                    // The group is selectable, so picking any member selects the whole stair.
                    var group = new Group("开源楼梯", true);
                    groups.SetAt(groupName, group);
                    transaction.AddNewlyCreatedDBObject(group, true);
                    // Members are appended only after the group is added to the dictionary and the
                    // transaction, since a group not yet in the database cannot take entity
                    // references.
                    group.Append(ids);
                }
                catch
                {
                }
            }

            public sealed class InsertSectionResult
            {
                public InsertSectionResult(int count, double totalWidth, double totalHeight, Point3d nextBasePoint)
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

            private sealed class OpenSourceSectionGeometry
            {
                public double EntryPlatformWidth { get; private set; }
                public double LandingPlatformWidth { get; private set; }
                public double LandingStartX { get; private set; }
                public double MiddleElevation { get; private set; }
                public double TotalHeight { get; private set; }
                public double TotalWidth { get; private set; }
                public double TotalWidthWithAnnotation { get; private set; }
                public double TotalHeightWithAnnotation { get; private set; }

                public static OpenSourceSectionGeometry Create(AutoCadSmartStairProfile profile)
                {
                    // Widths are floored at 600 drawing units, so a zero, negative or smaller
                    // profile value still yields a drawable platform; a configured 450 becomes
                    // 600.
                    var entryPlatformWidth = Math.Max(600d, profile.OpenSourceEntryPlatformWidth);
                    var landingPlatformWidth = Math.Max(600d, profile.OpenSourceLandingWidth);
                    // The landing begins where the entry platform and the dominant run end; with a
                    // 1200 entry and a 3600 run it starts at x = 4800.
                    var landingStartX = entryPlatformWidth + profile.GetOpenSourceDominantRunLength();
                    var middleElevation = profile.GetOpenSourceLowerRunHeight();
                    // Total height is never less than the middle elevation, so the upper part of
                    // the section cannot come out with negative height.
                    var totalHeight = Math.Max(profile.OpenSourceTotalHeight, middleElevation);

                    return new OpenSourceSectionGeometry
                    {
                        EntryPlatformWidth = entryPlatformWidth,
                        LandingPlatformWidth = landingPlatformWidth,
                        LandingStartX = landingStartX,
                        MiddleElevation = middleElevation,
                        TotalHeight = totalHeight,
                        TotalWidth = landingStartX + landingPlatformWidth,
                        TotalWidthWithAnnotation = landingStartX + landingPlatformWidth + NextInsertGap,
                        TotalHeightWithAnnotation = totalHeight + 900d,
                    };
                }
            }
        }
    }
}
