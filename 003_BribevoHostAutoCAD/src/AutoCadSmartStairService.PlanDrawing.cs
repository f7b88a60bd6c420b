/*
 * Draws stair sections and stair plans into the active AutoCAD drawing as lines, closed polylines
 * and text, each placed relative to a base point and rotated about it. InsertStackedSections
 * normalizes every profile, builds its geometry, prepares the layers and dimension style, and then
 * stacks one section per profile downward inside a single locked transaction. Each drawing helper
 * appends its entities through AppendLine, AppendRectangle or AppendText. Those helpers add every
 * new ObjectId to a shared collection, which is later used to group the entities when the first
 * profile asks for a block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartStairService
    {
        private static partial class StairPlanRenderer
        {
            /// <summary>
            /// Returns how many profiles were drawn, the widest annotated width, the total stack
            /// height, and a point below the stack for the next insert. Nothing is drawn when there
            /// is no active document, the profile list is null or empty, or the current space
            /// cannot be opened as a BlockTableRecord.
            /// </summary>
            public static InsertPlanResult InsertStackedSections(
                IReadOnlyList<AutoCadSmartStairProfile> profiles,
                Point3d basePoint)
            {
                var document = AcApp.DocumentManager.MdiActiveDocument;
                if (document == null || profiles == null || profiles.Count == 0)
                {
                    return new InsertPlanResult(0, 0.0, 0.0, basePoint);
                }

                // Every profile is normalized and measured before the transaction opens, so the
                // shared alignment and width maxima are known before anything is drawn.
                var normalizedProfiles = new List<AutoCadSmartStairProfile>();
                var geometries = new List<StairSectionGeometry>();
                var maxLandingStartX = 0.0;
                var maxWidthWithAnnotation = 0.0;
                foreach (var source in profiles)
                {
                    var profile = AutoCadSmartStairProfile.Normalize(source);
                    var geometry = StairSectionGeometry.Create(profile);
                    normalizedProfiles.Add(profile);
                    geometries.Add(geometry);
                    // Both maxima start at 0, so negative geometry values never lower them.
                    maxLandingStartX = Math.Max(maxLandingStartX, geometry.LandingStartX);
                    maxWidthWithAnnotation = Math.Max(maxWidthWithAnnotation, geometry.TotalWidthWithAnnotation);
                }

                // Each section moves down by its annotated height, so this offset stays zero or
                // negative and ends as minus the total stack height.
                var stackOffsetY = 0.0;
                var renderedIds = new ObjectIdCollection();

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // Returning here leaves the transaction uncommitted, so disposing it discards
                    // the layer and style work as well.
                    var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (space == null)
                    {
                        return new InsertPlanResult(0, 0.0, 0.0, basePoint);
                    }

                    // Layers are created or reset before any entity is appended, so every entity's
                    // Layer assignment refers to a layer that exists.
                    EnsureLayer(document.Database, transaction, PlanLayerName, 142);
                    EnsureLayer(document.Database, transaction, TextLayerName, 8);
                    EnsureLayer(document.Database, transaction, WallLayerName, 7);
                    EnsureLayer(document.Database, transaction, AxisLayerName, 1);
                    EnsureLayer(document.Database, transaction, DimLayerName, 3);
                    EnsureLayer(document.Database, transaction, ConcreteHatchLayerName, 251);
                    EnsureLayer(document.Database, transaction, HandrailLayerName, 3);
                    EnsureLayer(document.Database, transaction, HandrailCapLayerName, 7);
                    EnsureLayer(document.Database, transaction, SectionOpeningLayerName, 4);
                    // The returned style id is not used here; only the side effect of creating or
                    // updating the named style matters.
                    EnsureDimensionStyle(document.Database, transaction);

                    for (var index = 0; index < normalizedProfiles.Count; index++)
                    {
                        var profile = normalizedProfiles[index];
                        var geometry = geometries[index];
                        // Shifts each section right so that all landing starts line up on the
                        // widest one; with a maximum of 3000 and a LandingStartX of 2400, this
                        // section moves 600 to the right.
                        var offsetX = maxLandingStartX - geometry.LandingStartX;
                        var sectionBasePoint = new Point3d(basePoint.X + offsetX, basePoint.Y + stackOffsetY, 0.0);
                        // RotationAngle is in degrees and is converted to radians; the rotation
                        // pivots about this section's own base point, not about the shared
                        // basePoint.
                        var rotation = Matrix3d.Rotation(profile.RotationAngle * Math.PI / 180.0, Vector3d.ZAxis, sectionBasePoint);
                        DrawSectionLevels(space, transaction, renderedIds, sectionBasePoint, rotation, geometry, profile);

                        // Any effective run type that contains this fixed marker gets platforms
                        // plus the single-run section; every other run type takes the double-run
                        // path.
                        if (profile.GetEffectiveRunType().Contains("鍗曡窇"))
                        {
                            DrawSectionPlatforms(space, transaction, renderedIds, sectionBasePoint, rotation, geometry, profile);
                            DrawSingleRunSection(space, transaction, renderedIds, sectionBasePoint, rotation, geometry, profile);
                        }
                        else
                        {
                            DrawDoubleRunSection(space, transaction, renderedIds, sectionBasePoint, rotation, geometry, profile);
                        }

                        stackOffsetY -= geometry.TotalHeightWithAnnotation;
                    }

                    // Only the first normalized profile's AsBlock flag decides whether all
                    // entities drawn in this call are grouped together.
                    if (normalizedProfiles[0].AsBlock)
                    {
                        CreateStairGroup(transaction, document.Database, renderedIds);
                    }

                    transaction.Commit();
                }

                // Next insert point keeps the original X and drops below the stack by its height
                // plus NextInsertGap; with a stack height of 5000, it sits at basePoint.Y - 5000 -
                // NextInsertGap.
                var stackHeight = Math.Abs(stackOffsetY);
                return new InsertPlanResult(
                    normalizedProfiles.Count,
                    maxWidthWithAnnotation,
                    stackHeight,
                    new Point3d(basePoint.X, basePoint.Y - stackHeight - NextInsertGap, 0.0));
            }

            /// <summary>
            /// Draws the outer outline from the local origin to OuterWidth by OuterHeight, then an
            /// inner outline inset by WallThickness on the bottom and left that spans the clear
            /// width and height.
            /// </summary>
            private static void DrawWalls(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry)
            {
                AppendRectangle(space, transaction, ids, basePoint, rotation, 0.0, 0.0, geometry.OuterWidth, geometry.OuterHeight, PlanLayerName, 142);
                AppendRectangle(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    geometry.WallThickness,
                    geometry.WallThickness,
                    geometry.WallThickness + geometry.ClearWidth,
                    geometry.WallThickness + geometry.ClearHeight,
                    PlanLayerName,
                    142);
            }

            /// <summary>
            /// Draws two side-by-side flights that both rise from the wall line up to the landing
            /// line at WallThickness + BodyHeight, then divides the steps between them according to
            /// FirstRunSide.
            /// </summary>
            private static void DrawDoubleRunPlan(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry,
                AutoCadSmartStairProfile profile)
            {
                var landingY = geometry.WallThickness + geometry.BodyHeight;
                AppendLine(space, transaction, ids, basePoint, rotation, geometry.WallThickness, landingY, geometry.WallThickness + geometry.ClearWidth, landingY, PlanLayerName, 142);
                AppendRectangle(space, transaction, ids, basePoint, rotation, geometry.LeftFlightX, geometry.WallThickness, geometry.LeftFlightX + geometry.FlightWidth, landingY, PlanLayerName, 142);
                AppendRectangle(space, transaction, ids, basePoint, rotation, geometry.RightFlightX, geometry.WallThickness, geometry.RightFlightX + geometry.FlightWidth, landingY, PlanLayerName, 142);

                var firstRunLeft = string.Equals(profile.FirstRunSide, "Left", StringComparison.OrdinalIgnoreCase);
                // The first run is clamped to 1..TotalStepCount, and to 1 when the total is zero
                // or less; the second run gets the remainder but never less than 1. A total of 20
                // with a first run of 11 gives 11 and 9, and a first run of 25 gives 20 and 1.
                var firstRunSteps = Math.Max(1, Math.Min(profile.FirstRunStepCount, profile.TotalStepCount));
                var secondRunSteps = Math.Max(1, profile.TotalStepCount - firstRunSteps);

                // The first run's tread lines climb up from the wall and the second run's lines
                // step down from the landing. The up arrow runs along the first flight's centre
                // and the down arrow runs back along the other flight, both held 180 units away
                // from each end.
                if (firstRunLeft)
                {
                    DrawStepRun(space, transaction, ids, basePoint, rotation, geometry.LeftFlightX, geometry.LeftFlightX + geometry.FlightWidth, geometry.WallThickness, profile.TreadDepth, firstRunSteps, true);
                    DrawStepRun(space, transaction, ids, basePoint, rotation, geometry.RightFlightX, geometry.RightFlightX + geometry.FlightWidth, landingY, profile.TreadDepth, secondRunSteps, false);
                    DrawDirectionalArrow(space, transaction, ids, basePoint, rotation, geometry.LeftFlightX + geometry.FlightWidth * 0.5, geometry.WallThickness + 180.0, geometry.LeftFlightX + geometry.FlightWidth * 0.5, landingY - 180.0, ResolveUpLabel(profile), PlanLayerName, 142);
                    DrawDirectionalArrow(space, transaction, ids, basePoint, rotation, geometry.RightFlightX + geometry.FlightWidth * 0.5, landingY - 180.0, geometry.RightFlightX + geometry.FlightWidth * 0.5, geometry.WallThickness + 180.0, ResolveDownLabel(profile), PlanLayerName, 142);
                }
                else
                {
                    DrawStepRun(space, transaction, ids, basePoint, rotation, geometry.RightFlightX, geometry.RightFlightX + geometry.FlightWidth, geometry.WallThickness, profile.TreadDepth, firstRunSteps, true);
                    DrawStepRun(space, transaction, ids, basePoint, rotation, geometry.LeftFlightX, geometry.LeftFlightX + geometry.FlightWidth, landingY, profile.TreadDepth, secondRunSteps, false);
                    DrawDirectionalArrow(space, transaction, ids, basePoint, rotation, geometry.RightFlightX + geometry.FlightWidth * 0.5, geometry.WallThickness + 180.0, geometry.RightFlightX + geometry.FlightWidth * 0.5, landingY - 180.0, ResolveUpLabel(profile), PlanLayerName, 142);
                    DrawDirectionalArrow(space, transaction, ids, basePoint, rotation, geometry.LeftFlightX + geometry.FlightWidth * 0.5, landingY - 180.0, geometry.LeftFlightX + geometry.FlightWidth * 0.5, geometry.WallThickness + 180.0, ResolveDownLabel(profile), PlanLayerName, 142);
                }
            }

            /// <summary>
            /// Places one flight centered within the clear width; with a wall of 200, a clear width
            /// of 2600 and a flight of 1200, its left edge is at 200 + 700 = 900.
            /// </summary>
            private static void DrawSingleRunPlan(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry,
                AutoCadSmartStairProfile profile)
            {
                var flightLeft = geometry.WallThickness + (geometry.ClearWidth - geometry.FlightWidth) * 0.5;
                var landingY = geometry.WallThickness + geometry.BodyHeight;
                AppendRectangle(space, transaction, ids, basePoint, rotation, flightLeft, geometry.WallThickness, flightLeft + geometry.FlightWidth, landingY, PlanLayerName, 142);
                AppendLine(space, transaction, ids, basePoint, rotation, geometry.WallThickness, landingY, geometry.WallThickness + geometry.ClearWidth, landingY, PlanLayerName, 142);
                // All treads are drawn climbing from the wall, with at least one tread line even
                // when TotalStepCount is zero or less.
                DrawStepRun(space, transaction, ids, basePoint, rotation, flightLeft, flightLeft + geometry.FlightWidth, geometry.WallThickness, profile.TreadDepth, Math.Max(1, profile.TotalStepCount), true);
                DrawDirectionalArrow(space, transaction, ids, basePoint, rotation, flightLeft + geometry.FlightWidth * 0.5, geometry.WallThickness + 180.0, flightLeft + geometry.FlightWidth * 0.5, landingY - 180.0, ResolveUpLabel(profile), PlanLayerName, 142);
            }

            /// <summary>
            /// Both flights receive the full tread count climbing from the wall and both carry an
            /// up arrow. Unlike the double-run plan, there is no down arrow and no split of steps.
            /// </summary>
            private static void DrawScissorsPlan(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry,
                AutoCadSmartStairProfile profile)
            {
                var landingY = geometry.WallThickness + geometry.BodyHeight;
                AppendLine(space, transaction, ids, basePoint, rotation, geometry.WallThickness, landingY, geometry.WallThickness + geometry.ClearWidth, landingY, PlanLayerName, 142);
                AppendRectangle(space, transaction, ids, basePoint, rotation, geometry.LeftFlightX, geometry.WallThickness, geometry.LeftFlightX + geometry.FlightWidth, landingY, PlanLayerName, 142);
                AppendRectangle(space, transaction, ids, basePoint, rotation, geometry.RightFlightX, geometry.WallThickness, geometry.RightFlightX + geometry.FlightWidth, landingY, PlanLayerName, 142);

                DrawStepRun(space, transaction, ids, basePoint, rotation, geometry.LeftFlightX, geometry.LeftFlightX + geometry.FlightWidth, geometry.WallThickness, profile.TreadDepth, Math.Max(1, profile.TotalStepCount), true);
                DrawStepRun(space, transaction, ids, basePoint, rotation, geometry.RightFlightX, geometry.RightFlightX + geometry.FlightWidth, geometry.WallThickness, profile.TreadDepth, Math.Max(1, profile.TotalStepCount), true);
                DrawDirectionalArrow(space, transaction, ids, basePoint, rotation, geometry.LeftFlightX + geometry.FlightWidth * 0.5, geometry.WallThickness + 180.0, geometry.LeftFlightX + geometry.FlightWidth * 0.5, landingY - 180.0, ResolveUpLabel(profile), PlanLayerName, 142);
                DrawDirectionalArrow(space, transaction, ids, basePoint, rotation, geometry.RightFlightX + geometry.FlightWidth * 0.5, geometry.WallThickness + 180.0, geometry.RightFlightX + geometry.FlightWidth * 0.5, landingY - 180.0, ResolveUpLabel(profile), PlanLayerName, 142);
            }

            /// <summary>
            /// Draws one horizontal tread line per step, offset by treadDepth times 1..stepCount
            /// from anchorY, upward when fromBottom is true and downward otherwise; a stepCount
            /// below 1 draws nothing.
            /// </summary>
            private static void DrawStepRun(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double left,
                double right,
                double anchorY,
                double treadDepth,
                int stepCount,
                bool fromBottom)
            {
                // Inset is 8% of the flight width clamped to 18..40: a width of 1200 gives 96,
                // clamped to 40; 300 gives 24; 200 gives 16, raised to 18.
                var inset = Math.Min(40.0, Math.Max((right - left) * 0.08, 18.0));
                for (var index = 1; index <= stepCount; index++)
                {
                    var y = fromBottom ? anchorY + treadDepth * index : anchorY - treadDepth * index;
                    AppendLine(space, transaction, ids, basePoint, rotation, left + inset, y, right - inset, y, PlanLayerName, 142);
                }
            }

            private static void DrawDirectionalArrow(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double startY,
                double endX,
                double endY,
                string label,
                string layerName,
                short colorIndex)
            {
                AppendLine(space, transaction, ids, basePoint, rotation, startX, startY, endX, endY, layerName, colorIndex);
                // The two head strokes point back at 150 degrees on either side of the shaft
                // direction, each ArrowSize long, meeting at the end point.
                var angle = Math.Atan2(endY - startY, endX - startX);
                var left = angle + Math.PI * 5.0 / 6.0;
                var right = angle - Math.PI * 5.0 / 6.0;
                AppendLine(space, transaction, ids, basePoint, rotation, endX, endY, endX + Math.Cos(left) * ArrowSize, endY + Math.Sin(left) * ArrowSize, layerName, colorIndex);
                AppendLine(space, transaction, ids, basePoint, rotation, endX, endY, endX + Math.Cos(right) * ArrowSize, endY + Math.Sin(right) * ArrowSize, layerName, colorIndex);
                // A blank label, such as the empty up label on a top floor, keeps the arrow and
                // drops only the text.
                if (!string.IsNullOrWhiteSpace(label))
                {
                    // The label is centered 60 units right of and above the arrow tip, at a text
                    // height of 160.
                    AppendText(space, transaction, ids, basePoint, rotation, label, endX + 60.0, endY + 60.0, 160.0, layerName, colorIndex, true);
                }
            }

            private static void DrawPlanCaption(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry,
                AutoCadSmartStairProfile profile)
            {
                // Falls back to a fixed default word when RunType is null, followed by two spaces
                // and the floor caption.
                var text = (profile.RunType ?? "楼梯") + "  " + ResolveFloorCaption(profile);
                // Centered horizontally over the outer outline and placed 220 units above its top
                // edge.
                AppendText(space, transaction, ids, basePoint, rotation, text, geometry.OuterWidth * 0.5, geometry.OuterHeight + 220.0, 180.0, TextLayerName, 8, true);
            }

            /// <summary>
            /// Returns an empty string for a Top floor so that callers skip the label; any other or
            /// null FloorType gets the fixed up label.
            /// </summary>
            private static string ResolveUpLabel(AutoCadSmartStairProfile profile)
            {
                return string.Equals(profile.FloorType, "Top", StringComparison.OrdinalIgnoreCase) ? string.Empty : "上";
            }

            /// <summary>
            /// Returns an empty string for a First floor; any other or null FloorType gets the
            /// fixed down label.
            /// </summary>
            private static string ResolveDownLabel(AutoCadSmartStairProfile profile)
            {
                return string.Equals(profile.FloorType, "First", StringComparison.OrdinalIgnoreCase) ? string.Empty : "下";
            }

            /// <summary>
            /// FloorType is compared without regard to case; anything other than First or Top, null
            /// included, yields the standard-floor caption.
            /// </summary>
            private static string ResolveFloorCaption(AutoCadSmartStairProfile profile)
            {
                if (string.Equals(profile.FloorType, "First", StringComparison.OrdinalIgnoreCase))
                {
                    return "首层";
                }

                if (string.Equals(profile.FloorType, "Top", StringComparison.OrdinalIgnoreCase))
                {
                    return "顶层";
                }

                return "标准层";
            }

            /// <summary>
            /// Corners are local offsets added to basePoint before the rotation is applied, so a
            /// section's rotation matrix turns all of its entities together about the same pivot.
            /// </summary>
            private static void AppendRectangle(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double left,
                double bottom,
                double right,
                double top,
                string layerName,
                short colorIndex)
            {
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new Point2d(basePoint.X + left, basePoint.Y + bottom), 0.0, 0.0, 0.0);
                polyline.AddVertexAt(1, new Point2d(basePoint.X + right, basePoint.Y + bottom), 0.0, 0.0, 0.0);
                polyline.AddVertexAt(2, new Point2d(basePoint.X + right, basePoint.Y + top), 0.0, 0.0, 0.0);
                polyline.AddVertexAt(3, new Point2d(basePoint.X + left, basePoint.Y + top), 0.0, 0.0, 0.0);
                // Closing the polyline adds the fourth edge back to the first vertex without
                // repeating that vertex.
                polyline.Closed = true;
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                polyline.TransformBy(rotation);
                // The entity is appended to the space and registered with the transaction before
                // its ObjectId is read, so the id recorded for grouping is a database id.
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
                ids.Add(polyline.ObjectId);
            }

            /// <summary>
            /// Same placement pattern as AppendRectangle: local coordinates are offset by
            /// basePoint, the entity is rotated, appended, registered, and its id is recorded.
            /// </summary>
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
                var line = new Line(
                    new Point3d(basePoint.X + startX, basePoint.Y + startY, 0.0),
                    new Point3d(basePoint.X + endX, basePoint.Y + endY, 0.0))
                {
                    Layer = layerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
                };
                line.TransformBy(rotation);
                space.AppendEntity(line);
                transaction.AddNewlyCreatedDBObject(line, true);
                ids.Add(line.ObjectId);
            }

            /// <summary>
            /// A null text becomes an empty string, so the text entity is still created and
            /// recorded.
            /// </summary>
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
                var dbText = new DBText
                {
                    TextString = text ?? string.Empty,
                    Height = height,
                    Layer = layerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                    Position = new Point3d(basePoint.X + x, basePoint.Y + y, 0.0)
                };

                // For DBText that is not left-justified, AutoCAD places the text by
                // AlignmentPoint, so it is set to the same point as Position to keep the text
                // centered there.
                if (centered)
                {
                    dbText.HorizontalMode = TextHorizontalMode.TextCenter;
                    dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
                    dbText.AlignmentPoint = new Point3d(basePoint.X + x, basePoint.Y + y, 0.0);
                }

                // Rotation happens after alignment so that both the position and the alignment
                // point turn together.
                dbText.TransformBy(rotation);
                space.AppendEntity(dbText);
                transaction.AddNewlyCreatedDBObject(dbText, true);
                ids.Add(dbText.ObjectId);
            }

            /// <summary>
            /// Ensures a layer exists, is on, thawed and unlocked, with the given color. An
            /// existing layer has its color overwritten on every call; a missing layer table makes
            /// the method return without doing anything.
            /// </summary>
            private static void EnsureLayer(Database database, Transaction transaction, string name, short colorIndex)
            {
                var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null)
                {
                    return;
                }

                if (layerTable.Has(name))
                {
                    var layerRecord = transaction.GetObject(layerTable[name], OpenMode.ForWrite, false) as LayerTableRecord;
                    if (layerRecord == null)
                    {
                        return;
                    }

                    layerRecord.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                    if (layerRecord.IsOff)
                    {
                        layerRecord.IsOff = false;
                    }

                    if (layerRecord.IsFrozen)
                    {
                        layerRecord.IsFrozen = false;
                    }

                    if (layerRecord.IsLocked)
                    {
                        layerRecord.IsLocked = false;
                    }

                    return;
                }

                // The table is opened for read above, so it must be upgraded before the new record
                // can be added.
                layerTable.UpgradeOpen();
                var created = new LayerTableRecord
                {
                    Name = name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                    IsOff = false,
                    IsFrozen = false,
                    IsLocked = false
                };
                layerTable.Add(created);
                transaction.AddNewlyCreatedDBObject(created, true);
            }

            /// <summary>
            /// Creates the named dimension style or reuses it, then overwrites its settings with
            /// fixed values on every call. It falls back to the drawing's current style id when the
            /// table or record cannot be opened, and returns Null when either argument is null.
            /// </summary>
            private static ObjectId EnsureDimensionStyle(Database database, Transaction transaction)
            {
                if (database == null || transaction == null)
                {
                    return ObjectId.Null;
                }

                var dimStyleTable = transaction.GetObject(database.DimStyleTableId, OpenMode.ForRead, false) as DimStyleTable;
                if (dimStyleTable == null)
                {
                    return database.Dimstyle;
                }

                DimStyleTableRecord dimStyleRecord;
                ObjectId dimStyleId;
                if (dimStyleTable.Has(DimStyleName))
                {
                    dimStyleId = dimStyleTable[DimStyleName];
                    dimStyleRecord = transaction.GetObject(dimStyleId, OpenMode.ForWrite, false) as DimStyleTableRecord;
                    if (dimStyleRecord == null)
                    {
                        return database.Dimstyle;
                    }
                }
                else
                {
                    dimStyleTable.UpgradeOpen();
                    dimStyleRecord = new DimStyleTableRecord
                    {
                        Name = DimStyleName
                    };
                    dimStyleId = dimStyleTable.Add(dimStyleRecord);
                    transaction.AddNewlyCreatedDBObject(dimStyleRecord, true);
                }

                // The dimension scale reuses ConcretePatternScale, so changing that constant also
                // rescales dimensions drawn with this style.
                dimStyleRecord.Dimscale = ConcretePatternScale;
                dimStyleRecord.Dimtxt = 3.0;
                dimStyleRecord.Dimasz = 1.0;
                dimStyleRecord.Dimexo = 1.0;
                dimStyleRecord.Dimexe = 3.0;
                dimStyleRecord.Dimdle = 0.0;
                dimStyleRecord.Dimgap = 1.0;
                dimStyleRecord.Dimtad = 1;
                dimStyleRecord.Dimjust = 0;
                dimStyleRecord.Dimdec = 0;
                dimStyleRecord.Dimtmove = 0;
                dimStyleRecord.Dimtih = false;
                dimStyleRecord.Dimtoh = false;
                dimStyleRecord.Dimse1 = false;
                dimStyleRecord.Dimse2 = false;

                // Arrow blocks and the text style are assigned only when they resolve; otherwise
                // an existing style keeps its previous values and a new style keeps its defaults.
                var arrowId = ResolveDimArrowBlockId(database, transaction, PreferredDimArrowName);
                if (!arrowId.IsNull)
                {
                    dimStyleRecord.Dimblk = arrowId;
                    dimStyleRecord.Dimblk1 = arrowId;
                    dimStyleRecord.Dimblk2 = arrowId;
                }

                var textStyleId = ResolveTextStyleId(database, transaction, PreferredDimTextStyleName);
                if (!textStyleId.IsNull)
                {
                    dimStyleRecord.Dimtxsty = textStyleId;
                }

                return dimStyleId;
            }

            /// <summary>
            /// Only looks up a text style and never creates one; a blank name, a missing table or
            /// an unknown style returns ObjectId.Null, which callers treat as "leave unchanged".
            /// </summary>
            private static ObjectId ResolveTextStyleId(Database database, Transaction transaction, string styleName)
            {
                if (database == null || transaction == null || string.IsNullOrWhiteSpace(styleName))
                {
                    return ObjectId.Null;
                }

                var textStyleTable = transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead, false) as TextStyleTable;
                return textStyleTable != null && textStyleTable.Has(styleName)
                    ? textStyleTable[styleName]
                    : ObjectId.Null;
            }
        }
    }
}
