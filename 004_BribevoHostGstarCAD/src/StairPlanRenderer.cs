/*
 * Draws stair plans and stacked stair sections into the active drawing as lines, closed polylines
 * and text. Each drawing helper offsets local coordinates by a base point, applies a rotation
 * matrix, appends the entity to the given space, registers it with the open transaction and
 * records its id in a shared ObjectIdCollection. InsertAlignedStackedSections drives the section
 * path. It normalizes each profile, builds its geometry, makes sure the layers and dimension style
 * exist, then draws each section inside one locked transaction. It can also group every collected
 * id before committing. The plan methods take the same space, transaction, id list, base point and
 * rotation, so the caller must supply an open transaction and a writable space.
 */
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.Colors;
using GrxCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

#pragma warning disable CS0618
namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartStairService
    {
        private static partial class StairPlanRenderer
        {
            /// <summary>
            /// Draws a two-flight plan. Two flight outlines sit side by side. The first run climbs
            /// from the wall line and the second run descends from the landing edge. Each run gets
            /// an arrow with a label.
            /// </summary>
            private static void DrawDoubleRunPlan(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // Local Y of the far edge of the stair body. Flights start at WallThickness and
                // extend BodyHeight from there.
                double bodyTop = geometry.WallThickness + geometry.BodyHeight;
                // The landing edge line spans the whole clear width between the walls, not just
                // the two flights.
                AppendLine(space, transaction, ids, basePoint, rotation,
                    geometry.WallThickness, bodyTop,
                    geometry.WallThickness + geometry.ClearWidth, bodyTop,
                    PlanLayerName, 142);

                AppendRectangle(space, transaction, ids, basePoint, rotation,
                    geometry.LeftFlightX, geometry.WallThickness,
                    geometry.LeftFlightX + geometry.FlightWidth, bodyTop,
                    PlanLayerName, 142);
                AppendRectangle(space, transaction, ids, basePoint, rotation,
                    geometry.RightFlightX, geometry.WallThickness,
                    geometry.RightFlightX + geometry.FlightWidth, bodyTop,
                    PlanLayerName, 142);

                // Only "Left" in any letter case puts the first run on the left. Null or any other
                // value falls through to the right-hand branch.
                bool firstRunLeft = string.Equals(profile.FirstRunSide, "Left", StringComparison.OrdinalIgnoreCase);
                // Clamps the first run to the total and then to at least 1. For example, total 20
                // with first 25 gives 20, and total 0 gives 1.
                int stepsA = Math.Max(1, Math.Min(profile.FirstRunStepCount, profile.TotalStepCount));
                // The second run also never drops below one step. With total 20 and stepsA 20 it
                // is 1, so the two runs together can exceed the total.
                int stepsB = Math.Max(1, profile.TotalStepCount - stepsA);

                // The two branches differ only in which flight X gets the rising run and which
                // gets the descending one.
                if (firstRunLeft)
                {
                    // The first run counts treads upward from the wall line.
                    DrawStepRun(space, transaction, ids, basePoint, rotation,
                        geometry.LeftFlightX,
                        geometry.LeftFlightX + geometry.FlightWidth,
                        geometry.WallThickness,
                        profile.TreadDepth,
                        stepsA,
                        true);
                    // The second run is anchored at bodyTop with fromBottom false, so its treads
                    // count downward from the landing edge.
                    DrawStepRun(space, transaction, ids, basePoint, rotation,
                        geometry.RightFlightX,
                        geometry.RightFlightX + geometry.FlightWidth,
                        bodyTop,
                        profile.TreadDepth,
                        stepsB,
                        false);
                    // The up arrow runs along the flight centre from 180 above the wall line to
                    // 180 below bodyTop. Its head is at the landing end.
                    DrawDirectionalArrow(space, transaction, ids, basePoint, rotation,
                        geometry.LeftFlightX + geometry.FlightWidth * 0.5,
                        geometry.WallThickness + 180,
                        geometry.LeftFlightX + geometry.FlightWidth * 0.5,
                        bodyTop - 180,
                        ResolveUpLabel(profile), PlanLayerName, 142);
                    // The down arrow on the other flight points the opposite way, with its head
                    // 180 above the wall line.
                    DrawDirectionalArrow(space, transaction, ids, basePoint, rotation,
                        geometry.RightFlightX + geometry.FlightWidth * 0.5,
                        bodyTop - 180,
                        geometry.RightFlightX + geometry.FlightWidth * 0.5,
                        geometry.WallThickness + 180,
                        ResolveDownLabel(profile), PlanLayerName, 142);
                }
                else
                {
                    DrawStepRun(space, transaction, ids, basePoint, rotation,
                        geometry.RightFlightX,
                        geometry.RightFlightX + geometry.FlightWidth,
                        geometry.WallThickness,
                        profile.TreadDepth,
                        stepsA,
                        true);
                    DrawStepRun(space, transaction, ids, basePoint, rotation,
                        geometry.LeftFlightX,
                        geometry.LeftFlightX + geometry.FlightWidth,
                        bodyTop,
                        profile.TreadDepth,
                        stepsB,
                        false);
                    DrawDirectionalArrow(space, transaction, ids, basePoint, rotation,
                        geometry.RightFlightX + geometry.FlightWidth * 0.5,
                        geometry.WallThickness + 180,
                        geometry.RightFlightX + geometry.FlightWidth * 0.5,
                        bodyTop - 180,
                        ResolveUpLabel(profile), PlanLayerName, 142);
                    DrawDirectionalArrow(space, transaction, ids, basePoint, rotation,
                        geometry.LeftFlightX + geometry.FlightWidth * 0.5,
                        bodyTop - 180,
                        geometry.LeftFlightX + geometry.FlightWidth * 0.5,
                        geometry.WallThickness + 180,
                        ResolveDownLabel(profile), PlanLayerName, 142);
                }
            }

            /// <summary>
            /// Draws a one-flight plan with the flight centred across the clear width, all treads
            /// counted from the wall line and one up arrow.
            /// </summary>
            private static void DrawSingleRunPlan(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // Centres the flight in the clear width. For example, wall 200, clear width 2600
                // and flight 1200 give startX = 200 + 700 = 900.
                double startX = geometry.WallThickness + (geometry.ClearWidth - geometry.FlightWidth) * 0.5;
                double bodyTop = geometry.WallThickness + geometry.BodyHeight;
                AppendRectangle(space, transaction, ids, basePoint, rotation,
                    startX, geometry.WallThickness,
                    startX + geometry.FlightWidth, bodyTop,
                    PlanLayerName, 142);
                AppendLine(space, transaction, ids, basePoint, rotation,
                    geometry.WallThickness, bodyTop,
                    geometry.WallThickness + geometry.ClearWidth, bodyTop,
                    PlanLayerName, 142);
                // The total step count is floored at 1, so at least one tread line is always
                // drawn.
                DrawStepRun(space, transaction, ids, basePoint, rotation,
                    startX,
                    startX + geometry.FlightWidth,
                    geometry.WallThickness,
                    profile.TreadDepth,
                    Math.Max(1, profile.TotalStepCount),
                    true);
                DrawDirectionalArrow(space, transaction, ids, basePoint, rotation,
                    startX + geometry.FlightWidth * 0.5,
                    geometry.WallThickness + 180,
                    startX + geometry.FlightWidth * 0.5,
                    bodyTop - 180,
                    ResolveUpLabel(profile), PlanLayerName, 142);
            }

            /// <summary>
            /// Draws two parallel flights over the full body height. Both climb from the wall line
            /// with the full step count and both carry up arrows; there is no descending run.
            /// </summary>
            private static void DrawScissorsPlan(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                double bodyTop = geometry.WallThickness + geometry.BodyHeight;
                AppendLine(space, transaction, ids, basePoint, rotation,
                    geometry.WallThickness, bodyTop,
                    geometry.WallThickness + geometry.ClearWidth, bodyTop,
                    PlanLayerName, 142);
                AppendRectangle(space, transaction, ids, basePoint, rotation,
                    geometry.LeftFlightX, geometry.WallThickness,
                    geometry.LeftFlightX + geometry.FlightWidth, bodyTop,
                    PlanLayerName, 142);
                AppendRectangle(space, transaction, ids, basePoint, rotation,
                    geometry.RightFlightX, geometry.WallThickness,
                    geometry.RightFlightX + geometry.FlightWidth, bodyTop,
                    PlanLayerName, 142);

                // Both runs use TotalStepCount rather than splitting it the way the two-flight
                // plan does.
                DrawStepRun(space, transaction, ids, basePoint, rotation,
                    geometry.LeftFlightX,
                    geometry.LeftFlightX + geometry.FlightWidth,
                    geometry.WallThickness,
                    profile.TreadDepth,
                    Math.Max(1, profile.TotalStepCount),
                    true);
                DrawStepRun(space, transaction, ids, basePoint, rotation,
                    geometry.RightFlightX,
                    geometry.RightFlightX + geometry.FlightWidth,
                    geometry.WallThickness,
                    profile.TreadDepth,
                    Math.Max(1, profile.TotalStepCount),
                    true);

                DrawDirectionalArrow(space, transaction, ids, basePoint, rotation,
                    geometry.LeftFlightX + geometry.FlightWidth * 0.5,
                    geometry.WallThickness + 180,
                    geometry.LeftFlightX + geometry.FlightWidth * 0.5,
                    bodyTop - 180,
                    ResolveUpLabel(profile), PlanLayerName, 142);
                DrawDirectionalArrow(space, transaction, ids, basePoint, rotation,
                    geometry.RightFlightX + geometry.FlightWidth * 0.5,
                    geometry.WallThickness + 180,
                    geometry.RightFlightX + geometry.FlightWidth * 0.5,
                    bodyTop - 180,
                    ResolveUpLabel(profile), PlanLayerName, 142);
            }

            /// <summary>
            /// Draws one horizontal tread line per step between left and right. Each line is inset
            /// from both sides by a lead.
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
                // The inset is 8% of the flight width, clamped to 18..40. For example, a width of
                // 1200 gives 96, clamped to 40; 300 gives 24; 100 gives 8, raised to 18.
                double lead = Math.Min(40d, Math.Max((right - left) * 0.08, 18d));
                // Starts at 1, so no line is drawn at the anchor itself. A stepCount of zero or
                // less draws nothing.
                for (int i = 1; i <= stepCount; i++)
                {
                    // Lines step away from anchorY by treadDepth each time: upward when fromBottom
                    // is true, downward otherwise.
                    double y = fromBottom ? anchorY + treadDepth * i : anchorY - treadDepth * i;
                    AppendLine(space, transaction, ids, basePoint, rotation,
                        left + lead, y,
                        right - lead, y,
                        PlanLayerName, 142);
                }
            }

            /// <summary>
            /// Draws a shaft from start to end, two head strokes at the end and an optional label
            /// near the head.
            /// </summary>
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
                AppendLine(space, transaction, ids, basePoint, rotation,
                    startX, startY, endX, endY,
                    layerName, colorIndex);

                // The shaft direction in radians, in local coordinates before rotation.
                double angle = Math.Atan2(endY - startY, endX - startX);
                // Adding PI points back along the shaft. The head strokes then splay 30 degrees
                // (PI/6) to either side of that back direction.
                double left = angle + Math.PI - (Math.PI / 6.0);
                double right = angle + Math.PI + (Math.PI / 6.0);
                // Each head stroke is ArrowSize long and starts at the shaft end.
                AppendLine(space, transaction, ids, basePoint, rotation,
                    endX, endY,
                    endX + Math.Cos(left) * ArrowSize,
                    endY + Math.Sin(left) * ArrowSize,
                    layerName, colorIndex);
                AppendLine(space, transaction, ids, basePoint, rotation,
                    endX, endY,
                    endX + Math.Cos(right) * ArrowSize,
                    endY + Math.Sin(right) * ArrowSize,
                    layerName, colorIndex);

                // Empty or whitespace labels are skipped. This is how top-floor up arrows and
                // first-floor down arrows end up unlabelled.
                if (!string.IsNullOrWhiteSpace(label))
                {
                    // The label is centred at 60 units right of and 60 units above the arrow end,
                    // with text height 160.
                    AppendText(space, transaction, ids, basePoint, rotation,
                        label,
                        endX + 60,
                        endY + 60,
                        160,
                        layerName,
                        colorIndex,
                        true);
                }
            }

            /// <summary>
            /// Places a single centred caption above the plan. It reads the run type, two spaces,
            /// then the floor caption.
            /// </summary>
            private static void DrawPlanCaption(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairPlanGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // A null RunType falls back to the fixed literal shown here.
                string caption = (profile.RunType ?? "楼梯") + "  " + ResolveFloorCaption(profile);
                // The caption sits at mid outer width, 220 above the outer height, with height 180
                // on the text layer.
                AppendText(space, transaction, ids, basePoint, rotation,
                    caption,
                    geometry.OuterWidth * 0.5,
                    geometry.OuterHeight + 220,
                    180,
                    TextLayerName,
                    8,
                    true);
            }

            private static string ResolveUpLabel(GcadCadSmartStairProfile profile)
            {
                // Returns an empty string for a top floor, compared case-insensitively. Every
                // other value, including null, gets the fixed label.
                return string.Equals(profile.FloorType, "Top", StringComparison.OrdinalIgnoreCase) ? string.Empty : "上";
            }

            private static string ResolveDownLabel(GcadCadSmartStairProfile profile)
            {
                // Returns an empty string for a first floor. Every other value, including null,
                // gets the fixed label.
                return string.Equals(profile.FloorType, "First", StringComparison.OrdinalIgnoreCase) ? string.Empty : "下";
            }

            /// <summary>
            /// Maps "First" and "Top" (any case) to their captions. Anything else, including null,
            /// gets the third caption.
            /// </summary>
            private static string ResolveFloorCaption(GcadCadSmartStairProfile profile)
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
            /// Adds a closed four-vertex polyline for the axis-aligned box left..right by
            /// bottom..top, in local coordinates relative to basePoint.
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
                Polyline polyline = new Polyline();
                // Vertices run counter-clockwise from bottom-left. Zero bulge and zero widths keep
                // every edge straight and thin.
                polyline.AddVertexAt(0, new Point2d(basePoint.X + left, basePoint.Y + bottom), 0, 0, 0);
                polyline.AddVertexAt(1, new Point2d(basePoint.X + right, basePoint.Y + bottom), 0, 0, 0);
                polyline.AddVertexAt(2, new Point2d(basePoint.X + right, basePoint.Y + top), 0, 0, 0);
                polyline.AddVertexAt(3, new Point2d(basePoint.X + left, basePoint.Y + top), 0, 0, 0);
                polyline.Closed = true;
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                // The rotation is applied after the base offset, so it must be built around a
                // world point such as the section base.
                polyline.TransformBy(rotation);
                // The entity is appended to the space and then registered with the transaction. It
                // is committed or discarded with everything else in that transaction.
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
                // The id is recorded so the caller can later group every entity drawn in this
                // pass.
                ids.Add(polyline.ObjectId);
            }

            /// <summary>
            /// Adds one straight segment at Z = 0, offset by basePoint and rotated, on the given
            /// layer with an ACI colour.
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
                Line line = new Line(
                    new Point3d(basePoint.X + startX, basePoint.Y + startY, 0d),
                    new Point3d(basePoint.X + endX, basePoint.Y + endY, 0d));
                line.Layer = layerName;
                line.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                line.TransformBy(rotation);
                space.AppendEntity(line);
                transaction.AddNewlyCreatedDBObject(line, true);
                ids.Add(line.ObjectId);
            }

            /// <summary>
            /// Adds single-line text at basePoint + (x, y), optionally centred both ways on that
            /// point.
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
                // A null string becomes empty text rather than being passed through.
                DBText textEntity = new DBText
                {
                    TextString = text ?? string.Empty,
                    Height = height,
                    Layer = layerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                    Position = new Point3d(basePoint.X + x, basePoint.Y + y, 0d)
                };

                if (centered)
                {
                    textEntity.HorizontalMode = TextHorizontalMode.TextCenter;
                    textEntity.VerticalMode = TextVerticalMode.TextVerticalMid;
                    // For a centred DBText, placement follows AlignmentPoint. It is set to the
                    // same point as Position so the text centres on (x, y).
                    textEntity.AlignmentPoint = new Point3d(basePoint.X + x, basePoint.Y + y, 0d);
                }

                textEntity.TransformBy(rotation);
                space.AppendEntity(textEntity);
                transaction.AddNewlyCreatedDBObject(textEntity, true);
                ids.Add(textEntity.ObjectId);
            }

            /// <summary>
            /// Ensures a layer exists with the given ACI colour and can be drawn on. If the layer
            /// table cannot be opened, the method returns without changes.
            /// </summary>
            private static void EnsureLayer(Database database, Transaction transaction, string name, short colorIndex)
            {
                LayerTable table = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (table == null)
                {
                    return;
                }

                if (table.Has(name))
                {
                    // An existing layer is opened for write so its colour and state can be reset.
                    LayerTableRecord existing = transaction.GetObject(table[name], OpenMode.ForWrite, false) as LayerTableRecord;
                    if (existing == null)
                    {
                        return;
                    }

                    // The colour is overwritten on every call, so a user's colour change on this
                    // layer is replaced.
                    existing.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                    // The layer is turned on, thawed and unlocked so newly drawn entities are
                    // visible and editable.
                    if (existing.IsOff)
                    {
                        existing.IsOff = false;
                    }

                    if (existing.IsFrozen)
                    {
                        existing.IsFrozen = false;
                    }

                    if (existing.IsLocked)
                    {
                        existing.IsLocked = false;
                    }
                    return;
                }

                // The table was opened for read. It must be upgraded before a new record can be
                // added.
                table.UpgradeOpen();
                LayerTableRecord record = new LayerTableRecord
                {
                    Name = name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                    IsOff = false,
                    IsFrozen = false,
                    IsLocked = false
                };
                table.Add(record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }

            /// <summary>
            /// Creates or updates the named dimension style and returns its id. If the table or
            /// record cannot be opened, it returns the database's current dimension style. Null
            /// arguments give ObjectId.Null.
            /// </summary>
            private static ObjectId EnsureDimensionStyle(Database database, Transaction transaction)
            {
                if (database == null || transaction == null)
                {
                    return ObjectId.Null;
                }

                DimStyleTable table = transaction.GetObject(database.DimStyleTableId, OpenMode.ForRead, false) as DimStyleTable;
                if (table == null)
                {
                    return database.Dimstyle;
                }

                DimStyleTableRecord record;
                ObjectId styleId;
                if (table.Has(DimStyleName))
                {
                    styleId = table[DimStyleName];
                    // An existing style is opened for write, and every setting below is reapplied
                    // on each call.
                    record = transaction.GetObject(styleId, OpenMode.ForWrite, false) as DimStyleTableRecord;
                    if (record == null)
                    {
                        return database.Dimstyle;
                    }
                }
                else
                {
                    // The new record is added to the table and registered with the transaction
                    // before its properties are set below.
                    table.UpgradeOpen();
                    record = new DimStyleTableRecord
                    {
                        Name = DimStyleName
                    };
                    styleId = table.Add(record);
                    transaction.AddNewlyCreatedDBObject(record, true);
                }

                // Dimscale multiplies the size settings that follow, so text height is 3.0 times
                // ConcretePatternScale.
                record.Dimscale = ConcretePatternScale;
                record.Dimtxt = 3.0;
                record.Dimasz = 1.0;
                record.Dimexo = 1.0;
                record.Dimexe = 3.0;
                record.Dimdle = 0.0;
                record.Dimgap = 1.0;
                // Dimtad 1 puts text above the dimension line, Dimjust 0 centres it, and Dimdec 0
                // shows whole numbers.
                record.Dimtad = 1;
                record.Dimjust = 0;
                record.Dimdec = 0;
                // Dimtmove 0 keeps the dimension line moving with the text. Turning off Dimtih and
                // Dimtoh aligns text with the line rather than keeping it horizontal.
                record.Dimtmove = 0;
                record.Dimtih = false;
                record.Dimtoh = false;
                // Both extension lines stay visible, and all three arrow settings use the same
                // block name.
                record.Dimse1 = false;
                record.Dimse2 = false;
                record.Dimblks = PreferredDimArrowName;
                record.Dimblk1s = PreferredDimArrowName;
                record.Dimblk2s = PreferredDimArrowName;

                // The text style is assigned only when it already exists. Otherwise the style
                // keeps whatever Dimtxsty it had.
                ObjectId textStyleId = ResolveTextStyleId(database, transaction, PreferredDimTextStyleName);
                if (!textStyleId.IsNull)
                {
                    record.Dimtxsty = textStyleId;
                }

                return styleId;
            }

            /// <summary>
            /// Looks up a text style by name. A missing name, a null argument or an unreadable
            /// table gives ObjectId.Null.
            /// </summary>
            private static ObjectId ResolveTextStyleId(Database database, Transaction transaction, string styleName)
            {
                if (database == null || transaction == null || string.IsNullOrWhiteSpace(styleName))
                {
                    return ObjectId.Null;
                }

                TextStyleTable textStyles = transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead, false) as TextStyleTable;
                return textStyles != null && textStyles.Has(styleName)
                    ? textStyles[styleName]
                    : ObjectId.Null;
            }

            /// <summary>
            /// Puts all collected entities into one new group. Null or empty id lists create
            /// nothing.
            /// </summary>
            private static void CreateStairGroup(Transaction transaction, Database database, ObjectIdCollection ids)
            {
                if (ids == null || ids.Count == 0)
                {
                    return;
                }

                try
                {
                    // The group dictionary is opened for write because a new entry is added to it.
                    DBDictionary groupDictionary = transaction.GetObject(database.GroupDictionaryId, OpenMode.ForWrite, false) as DBDictionary;
                    if (groupDictionary == null)
                    {
                        return;
                    }

                    // The key is a prefix plus the local time to the millisecond, formatted with
                    // the invariant culture. Separate inserts therefore get distinct entries.
                    string groupName = "BRIBEVO_STAIR_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                    // The second argument marks the group selectable, so picking one member
                    // selects the whole stair.
                    Group group = new Group("智慧楼梯", true);
                    // The group is added to the dictionary and the transaction first, and members
                    // are appended only after that.
                    groupDictionary.SetAt(groupName, group);
                    transaction.AddNewlyCreatedDBObject(group, true);
                    group.Append(ids);
                }
                catch
                {
                }
            }

            private static bool ShouldUseSectionRenderer(GcadCadSmartStairProfile profile)
            {
                // Returns true for any non-null profile.
                return profile != null;
            }

            /// <summary>
            /// Draws one section per profile, stacked upward from basePoint. It returns the count,
            /// overall width and height, and a suggested next insertion point.
            /// </summary>
            public static InsertPlanResult InsertAlignedStackedSections(
                IReadOnlyList<GcadCadSmartStairProfile> profiles,
                Point3d basePoint)
            {
                Document document = Application.DocumentManager.MdiActiveDocument;
                // With no active document or no profiles, nothing is drawn and the result echoes
                // basePoint with zero sizes.
                if (document == null || profiles == null || profiles.Count == 0)
                {
                    return new InsertPlanResult(0, 0, 0, basePoint);
                }

                List<GcadCadSmartStairProfile> normalizedProfiles = new List<GcadCadSmartStairProfile>();
                List<StairSectionGeometry> geometries = new List<StairSectionGeometry>();
                double maxLandingStartX = 0;
                double maxTotalWidthWithAnnotation = 0;
                double maxSectionExtent = 0;
                // The first pass normalizes every profile and measures its geometry. This gives
                // the widest landing offset before any drawing starts.
                foreach (GcadCadSmartStairProfile rawProfile in profiles)
                {
                    GcadCadSmartStairProfile normalized = GcadCadSmartStairProfile.Normalize(rawProfile);
                    StairSectionGeometry geometry = StairSectionGeometry.Create(normalized);
                    normalizedProfiles.Add(normalized);
                    geometries.Add(geometry);
                    maxLandingStartX = Math.Max(maxLandingStartX, geometry.LandingStartX);
                    maxTotalWidthWithAnnotation = Math.Max(maxTotalWidthWithAnnotation, geometry.TotalWidthWithAnnotation);
                }

                double cumulativeHeight = 0;
                ObjectIdCollection createdIds = new ObjectIdCollection();
                List<double> boundaries = new List<double> { 0 };

                // Locking the document is needed to write to it. The transaction holds every
                // layer, style and entity change, so they commit together.
                using (document.LockDocument())
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (space == null)
                    {
                        // Returning here disposes the transaction without a commit, so nothing is
                        // written.
                        return new InsertPlanResult(0, 0, 0, basePoint);
                    }

                    // Layers and the dimension style are prepared before any entity is drawn on
                    // them.
                    EnsureLayer(document.Database, transaction, StairPlanRenderer.PlanLayerName, 142);
                    EnsureLayer(document.Database, transaction, StairPlanRenderer.TextLayerName, 8);
                    EnsureLayer(document.Database, transaction, StairPlanRenderer.WallLayerName, 7);
                    EnsureLayer(document.Database, transaction, StairPlanRenderer.AxisLayerName, 1);
                    EnsureLayer(document.Database, transaction, StairPlanRenderer.DimLayerName, 3);
                    EnsureLayer(document.Database, transaction, StairPlanRenderer.HandrailLayerName, 3);
                    EnsureLayer(document.Database, transaction, StairPlanRenderer.HandrailCapLayerName, 7);
                    EnsureLayer(document.Database, transaction, StairPlanRenderer.SectionOpeningLayerName, 4);
                    EnsureDimensionStyle(document.Database, transaction);

                    for (int index = 0; index < normalizedProfiles.Count; index++)
                    {
                        GcadCadSmartStairProfile profile = normalizedProfiles[index];
                        StairSectionGeometry geometry = geometries[index];
                        // Shifts each section right so all landings start at the same X. For
                        // example, landings at 3000 and 2400 give the second section an offset of
                        // 600.
                        double offsetX = maxLandingStartX - geometry.LandingStartX;
                        // Each section sits on top of the previous ones. Its Y is basePoint.Y plus
                        // the summed heights so far.
                        Point3d sectionBase = new Point3d(basePoint.X + offsetX, basePoint.Y + cumulativeHeight, 0);

                        // RotationAngle is in degrees. It is converted to radians and the section
                        // turns about its own base point.
                        Matrix3d rotation = Matrix3d.Rotation(profile.RotationAngle * Math.PI / 180.0, Vector3d.ZAxis, sectionBase);

                        // Tracks the rightmost drawn X, offset included, for the width in the
                        // result.
                        maxSectionExtent = Math.Max(maxSectionExtent, offsetX + geometry.TotalWidth);

                        // 始终先画楼板线（封闭墙体）
                        DrawSectionLevels(space, transaction, createdIds, sectionBase, rotation, geometry, profile);

                        // Only run types containing the single-run literal take the platform and
                        // single-run path.
                        if (profile.GetEffectiveRunType().Contains("单跑"))
                        {
                            DrawSectionPlatforms(space, transaction, createdIds, sectionBase, rotation, geometry, profile);
                            DrawSingleRunSection(space, transaction, createdIds, sectionBase, rotation, geometry, profile);
                        }
                        else
                        {
                            // 其他楼梯类型：统一使用双跑楼梯绘制
                            DrawDoubleRunSection(space, transaction, createdIds, sectionBase, rotation, geometry, profile);
                        }

                        // Advances the stacking height for the next section.
                        cumulativeHeight += geometry.TotalHeight;
                        boundaries.Add(cumulativeHeight);
                    }

                    // The first profile's AsBlock decides whether every section drawn in this call
                    // goes into one group.
                    if (normalizedProfiles[0].AsBlock)
                    {
                        CreateStairGroup(transaction, document.Database, createdIds);
                    }

                    transaction.Commit();
                }

                double stackedHeight = Math.Max(0, cumulativeHeight);
                // The width is the larger of the widest annotated section and the drawn extent
                // plus 1200.
                StairPlanRenderer.InsertPlanResult result = new StairPlanRenderer.InsertPlanResult(
                    normalizedProfiles.Count,
                    Math.Max(maxTotalWidthWithAnnotation, maxSectionExtent + 1200),
                    stackedHeight,
                    new Point3d(basePoint.X, basePoint.Y - stackedHeight - NextInsertGap, 0));
                return result;
            }

            /// <summary>
            /// This overload has an empty body and adds no entities. The loop above passes a
            /// profile, so it binds to the seven-parameter overload.
            /// </summary>
            private static void DrawSectionLevels(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry)
            {
            }

            /// <summary>
            /// Draws the two flanking walls with their openings, the two axis lines, the floor
            /// lines and then the section dimensions.
            /// </summary>
            private static void DrawSectionLevels(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // The walls extend below zero and above the top by the larger of slab thickness
                // and beam height.
                double slabThickness = Math.Max(profile.StairSlabThickness, profile.BeamHeight);

                // 墙体定位线位于 x=-100 和 x=TotalWidth+100
                // 但墙体矩形的外边界向外偏移 100mm
                double axisLeftX = -100d;
                // For example, a TotalWidth of 3000 puts the right axis at 3100. The right wall
                // then spans 3000..3200, and the left wall spans -200..0.
                double axisRightX = geometry.TotalWidth + 100d;

                double outerWallLeft = axisLeftX - 100d;       // 外侧墙体左边界（轴线左侧100mm）
                double innerWallLeft = axisLeftX + 100d;       // 内侧墙体左边界（轴线右侧100mm）
                double innerWallRight = axisRightX - 100d;     // 内侧墙体右边界
                double outerWallRight = axisRightX + 100d;     // 外侧墙体右边界

                double wallBottom = -slabThickness;
                // Each wall runs from one slab depth below the first level to one slab depth above
                // the total height.
                double wallTop = geometry.TotalHeight + slabThickness;

                // 左侧墙体（矩形）
                DrawWallWithOpenings(space, transaction, ids, basePoint, rotation,
                    outerWallLeft, innerWallLeft, wallBottom, wallTop,
                    BuildSectionWallOpenings(geometry, profile, slabThickness, true));

                // 右侧墙体（矩形）
                DrawWallWithOpenings(space, transaction, ids, basePoint, rotation,
                    innerWallRight, outerWallRight, wallBottom, wallTop,
                    BuildSectionWallOpenings(geometry, profile, slabThickness, false));

                // 绘制定位轴线（贯穿楼板厚度）
                DrawAxisLine(space, transaction, ids, basePoint, rotation, axisLeftX, wallBottom, wallTop);
                // Both axis lines span the same wall height, so they run through the slabs at both
                // ends.
                DrawAxisLine(space, transaction, ids, basePoint, rotation, axisRightX, wallBottom, wallTop);

                // The floor lines are raised by the same thickness as slabThickness above.
                double floorOffset = Math.Max(profile.BeamHeight, profile.StairSlabThickness);
                List<double> lineElevations = new List<double>
                {
                    floorOffset,
                    geometry.TotalHeight + floorOffset
                };

                // A middle line is added only when its elevation lies strictly inside the section
                // height.
                if (geometry.MiddleElevation > 0 && geometry.MiddleElevation < geometry.TotalHeight)
                {
                    lineElevations.Add(geometry.MiddleElevation + floorOffset);
                }

                // Distinct removes duplicate elevations and the order is ascending. With
                // TotalHeight 3000, middle 1500 and offset 120, the lines fall at 120, 1620 and
                // 3120.
                foreach (double elevation in lineElevations.Distinct().OrderBy(value => value))
                {
                    // 楼板线从外墙左边界延伸到外墙右边界
                    AppendLine(space, transaction, ids, basePoint, rotation,
                        outerWallLeft, elevation, outerWallRight, elevation,
                        AxisLayerName, 1);
                }

                // The dimensions receive the two axis X values so they can measure from the axis
                // positions.
                DrawSectionDimensions(space, transaction, ids, basePoint, rotation, geometry, profile, axisLeftX, axisRightX);
            }
        }
    }
}
