/*
 * Draws stair information into the active GstarCAD drawing and reports how much space each
 * insertion used. StairDataStore only builds three JSON file paths under the runtime data
 * directory. StairRenderer lays out fixed-size summary cards in rows, each holding a title, a
 * parameter table and a simplified stepped diagram. StairPlanRenderer draws one profile as a
 * section or a plan, or stacks several sections vertically. Each insert locks the document, runs
 * in one transaction, creates missing layers first and commits at the end, so an early return
 * leaves the drawing untouched. Each result carries a next base point so the caller can chain
 * insertions downward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.Runtime;
using Bribevo.Core.Printing;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartStairService
    {
        private sealed partial class StairDataStore
        {
            /// <summary>
            /// Full paths of the item, layout and profile JSON files. They are fixed in the
            /// constructor and never reassigned.
            /// </summary>
            private readonly string _itemsPath;
            private readonly string _layoutPath;
            private readonly string _profilePath;

            #region 构造函数

            /// <summary>
            /// Only combines file names with the runtime data directory. No file is read, created
            /// or checked here, so the files may not exist yet.
            /// </summary>
            public StairDataStore()
            {
                var directory = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
                _itemsPath = Path.Combine(directory, "smartstair-items.json");
                _layoutPath = Path.Combine(directory, "smartstair-layout.json");
                _profilePath = Path.Combine(directory, "smartstair-profile.json");
            }

            #endregion
        }
        /// <summary>
        /// Renders summary cards for a list of stair items. InsertDetails draws them, and
        /// CalculateLayoutResult repeats the same placement arithmetic without drawing so callers
        /// can predict the footprint.
        /// </summary>
        private static class StairRenderer
        {
            #region 常量

            private const string OutlineLayerName = "jz-楼梯";
            private const string TableLayerName = "jz-楼梯表格";
            private const short OutlineColor = 142;
            private const short TableColor = 8;
            /// <summary>
            /// Card size and spacing are in drawing units. With a 7200 card, a 900 gap and a 32000
            /// row limit, four cards fit per row: the fourth ends at 24300 + 7200 = 31500, and a
            /// fifth would end at 39600.
            /// </summary>
            private const double CardWidth = 7200d;
            private const double CardHeight = 5200d;
            private const double HeaderHeight = 780d;
            private const double InfoRowHeight = 420d;
            private const double Padding = 420d;
            private const double Gap = 900d;
            private const double MaxRowWidth = 32000d;
            private const double TextHeight = 180d;
            private const double NextInsertGap = 1800d;

            #endregion

            #region 公共方法

            /// <summary>
            /// Draws one card per item, left to right from the base point, wrapping rows downward,
            /// and returns how many cards were drawn. It returns 0 if there is no active document
            /// or the current space cannot be opened for write.
            /// </summary>
            public static int InsertDetails(List<StairItem> items, GrxCAD.Geometry.Point3d basePoint)
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return 0;
                }

                var insertedCount = 0;
                // The lock is held for the whole transaction so the database can be written. Both
                // layers are ensured inside the same transaction before any entity references
                // them.
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // CurrentSpaceId is whichever space is active, which may be a layout rather
                    // than model space, despite the variable name.
                    var modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (modelSpace == null)
                    {
                        // Returning here disposes the transaction without Commit, so nothing from
                        // this call, including new layers, is kept.
                        return 0;
                    }

                    EnsureLayer(document.Database, transaction, OutlineLayerName, OutlineColor);
                    EnsureLayer(document.Database, transaction, TableLayerName, TableColor);

                    var currentLeft = basePoint.X;
                    var currentTop = basePoint.Y;
                    var rowHeight = 0d;

                    foreach (var item in items)
                    {
                        // The first test keeps the first card of a row from wrapping, so a row
                        // always holds at least one card. A wrap happens only when the next card's
                        // right edge would pass basePoint.X + MaxRowWidth.
                        if (currentLeft > basePoint.X && currentLeft + CardWidth > basePoint.X + MaxRowWidth)
                        {
                            currentLeft = basePoint.X;
                            // Every card has the same height, so each wrap moves down by 5200 +
                            // 900 = 6100.
                            currentTop -= rowHeight + Gap;
                            rowHeight = 0d;
                        }

                        DrawCard(modelSpace, transaction, item, currentLeft, currentTop);

                        currentLeft += CardWidth + Gap;
                        rowHeight = Math.Max(rowHeight, CardHeight);
                        insertedCount++;
                    }

                    // A single commit covers all cards, so a failure part-way through leaves none
                    // of them in the drawing.
                    transaction.Commit();
                }

                return insertedCount;
            }

            /// <summary>
            /// Predicts the footprint of inserting cards without touching the drawing, using the
            /// same wrap rule as InsertDetails. A non-negative countOverride replaces the list
            /// size. A negative one uses items.Count, or 0 for a null list.
            /// </summary>
            public static InsertLayoutResult CalculateLayoutResult(List<StairItem> items, GrxCAD.Geometry.Point3d basePoint, int countOverride)
            {
                var count = countOverride >= 0 ? countOverride : items?.Count ?? 0;
                if (count <= 0)
                {
                    // With nothing to place, the result is zero-sized and the next base point is
                    // the unchanged base point.
                    return new InsertLayoutResult(0, 0, 0d, 0d, basePoint);
                }

                var currentLeft = basePoint.X;
                var currentTop = basePoint.Y;
                var rowHeight = 0d;
                var minBottom = basePoint.Y;
                var totalRows = 1;

                for (var index = 0; index < count; index++)
                {
                    if (currentLeft > basePoint.X && currentLeft + CardWidth > basePoint.X + MaxRowWidth)
                    {
                        currentLeft = basePoint.X;
                        currentTop -= rowHeight + Gap;
                        rowHeight = 0d;
                        totalRows++;
                    }

                    // Tracks the lowest card bottom reached. For 5 cards the second row's top is y
                    // − 6100, so minBottom is y − 11300, TotalHeight is 11300 and the next base
                    // point is y − 13100 after the 1800 gap.
                    minBottom = Math.Min(minBottom, currentTop - CardHeight);
                    currentLeft += CardWidth + Gap;
                    rowHeight = Math.Max(rowHeight, CardHeight);
                }

                // floor((32000 + 900) / (7200 + 900)) = 4 columns, which agrees with the loop's
                // wrapping. For 5 cards, totalWidth is 4 × 7200 + 3 × 900 = 31500. For 2 cards it
                // is 2 × 7200 + 900 = 15300.
                var maxColumnsPerRow = Math.Max(1, (int)Math.Floor((MaxRowWidth + Gap) / (CardWidth + Gap)));
                var totalColumns = Math.Min(count, maxColumnsPerRow);
                var totalWidth = CardWidth * totalColumns + Gap * Math.Max(0, totalColumns - 1);
                return new InsertLayoutResult(
                    count,
                    totalRows,
                    basePoint.Y - minBottom,
                    totalWidth,
                    new GrxCAD.Geometry.Point3d(basePoint.X, minBottom - NextInsertGap, 0d));
            }

            #endregion

            #region 私有方法

            /// <summary>
            /// Lays out one card from its top-left corner. There is a 780-tall header band with the
            /// title centred at top − 390. The table at the bottom has three 420-tall rows, bounded
            /// by lines at bottom + 420, 840 and 1260. The diagram fills the space between header
            /// and table.
            /// </summary>
            private static void DrawCard(BlockTableRecord space, Transaction transaction, StairItem item, double left, double top)
            {
                var right = left + CardWidth;
                var bottom = top - CardHeight;
                var headerBottom = top - HeaderHeight;
                var infoBottom = bottom + 1260.0d;
                DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);
                DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(left, headerBottom, 0), new GrxCAD.Geometry.Point3d(right, headerBottom, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(left, infoBottom, 0), new GrxCAD.Geometry.Point3d(right, infoBottom, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(left, bottom + 840.0d, 0), new GrxCAD.Geometry.Point3d(right, bottom + 840.0d, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(left, bottom + 420.0d, 0), new GrxCAD.Geometry.Point3d(right, bottom + 420.0d, 0), TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.StairNo + "  " + item.StairType, (left + right) * 0.5, top - 390.0d, 220.0d, TableLayerName, TableColor);

                // Column dividers at offsets 900, 2600, 3500, 5200 and 6100 from the card's left
                // edge create six columns. Labels sit in the narrow columns and values in the
                // column to their right.
                var columnXs = new double[]
                {
                    left + Gap,
                    left + 2600d,
                    left + 3500d,
                    left + CardHeight,
                    left + 6100d
                };

                foreach (var x in columnXs)
                {
                    // Vertical dividers run only from the card bottom up to the top of the table,
                    // so the diagram area stays open.
                    DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(x, bottom, 0), new GrxCAD.Geometry.Point3d(x, infoBottom, 0), TableLayerName, TableColor);
                }

                // Row centres are bottom + 1050, 630 and 210, the middles of the three table rows.
                // Values are printed as whole numbers with invariant culture, so output does not
                // depend on the machine's locale.
                AddCenteredText(space, transaction, "层高", Mid(left, columnXs[0]), bottom + 1050.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.FloorHeight.ToString("0", CultureInfo.InvariantCulture), Mid(columnXs[0], columnXs[1]), bottom + 1050.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "梯宽", Mid(columnXs[1], columnXs[2]), bottom + 1050.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.StairWidth.ToString("0", CultureInfo.InvariantCulture), Mid(columnXs[2], columnXs[3]), bottom + 1050.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "平台宽", Mid(columnXs[3], columnXs[4]), bottom + 1050.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.LandingWidth.ToString("0", CultureInfo.InvariantCulture), (columnXs[4] + right) * 0.5, bottom + 1050.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "踏步宽", (left + columnXs[0]) * 0.5, bottom + 630.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.TreadDepth.ToString("0", CultureInfo.InvariantCulture), (columnXs[0] + columnXs[1]) * 0.5, bottom + 630.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "踏步高", (columnXs[1] + columnXs[2]) * 0.5, bottom + 630.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.RiserHeight.ToString("0", CultureInfo.InvariantCulture), (columnXs[2] + columnXs[3]) * 0.5, bottom + 630.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "梁宽", (columnXs[3] + columnXs[4]) * 0.5, bottom + 630.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.BeamWidth.ToString("0", CultureInfo.InvariantCulture), (columnXs[4] + right) * 0.5, bottom + 630.0d, TextHeight, TableLayerName, TableColor);
                // The third row fills only four of the six cells. The last two stay empty.
                AddCenteredText(space, transaction, "梁高", (left + columnXs[0]) * 0.5, bottom + 210.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.BeamHeight.ToString("0", CultureInfo.InvariantCulture), (columnXs[0] + columnXs[1]) * 0.5, bottom + 210.0d, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "踏面数", (columnXs[1] + columnXs[2]) * 0.5, bottom + 210.0d, TextHeight, TableLayerName, TableColor);
                // The tread count shown is the same derived value the diagram uses, so an explicit
                // TreadCount on the item is reflected here.
                AddCenteredText(space, transaction, ComputeTreadCount(item).ToString(CultureInfo.InvariantCulture), (columnXs[2] + columnXs[3]) * 0.5, bottom + 210.0d, TextHeight, TableLayerName, TableColor);

                // The diagram box is inset by Padding on every side. For a 7200 × 5200 card it is
                // 6360 wide and 5200 − 1200 − 1680 = 2320 tall.
                DrawStairDiagram(space, transaction, item, left + Padding, infoBottom + Padding, right - Padding, headerBottom - Padding);
            }

            /// <summary>
            /// Draws a two-flight profile inside the given box. The first flight climbs from the
            /// left edge to the landing. A flat landing of LandingWidth follows, then the second
            /// flight continues to the right edge. LandingWidth and BeamHeight are subtracted
            /// directly from the box size in drawing units.
            /// </summary>
            private static void DrawStairDiagram(BlockTableRecord space, Transaction transaction, StairItem item, double left, double bottom, double right, double top)
            {
                DrawRectangle(space, transaction, left, bottom, right, top, OutlineLayerName, OutlineColor);

                // riserCount is at least 4 and goingCount is at least 2 steps per flight. Integer
                // division halves the tread count. With FloorHeight 3000 and RiserHeight 150,
                // risers = 20 and treads = 19, so each flight draws 9 steps.
                var riserCount = Math.Max(ComputeRiserCount(item), 4);
                var goingCount = Math.Max(Math.Max(ComputeTreadCount(item), 4) / 2, 2);
                var halfRunWidth = (right - left - item.LandingWidth) * 0.5d;
                var treadWidth = halfRunWidth / goingCount;
                // Continuing the example with a 6360 × 2320 box, landing 1200 and beam 400:
                // halfRunWidth = 2580, treadWidth = 2580 / 9 ≈ 286.7 and treadHeight = (2320 −
                // 400) / 20 = 96.
                var treadHeight = (top - bottom - item.BeamHeight) / riserCount;
                var midLeft = left + halfRunWidth;
                var midRight = midLeft + item.LandingWidth;
                var startY = bottom + item.BeamHeight;

                // The base line sits BeamHeight above the box bottom and spans the full box width.
                // Both flights start from it.
                DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(left, startY, 0), new GrxCAD.Geometry.Point3d(right, startY, 0), OutlineLayerName, OutlineColor);

                var runX = left;
                var runY = startY;
                for (var rise = 0; rise < goingCount; rise++)
                {
                    DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(runX, runY, 0), new GrxCAD.Geometry.Point3d(runX + treadWidth, runY, 0), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(runX + treadWidth, runY, 0), new GrxCAD.Geometry.Point3d(runX + treadWidth, runY + treadHeight, 0), OutlineLayerName, OutlineColor);
                    runX += treadWidth;
                    runY += treadHeight;
                }

                // After the first loop runX equals left + goingCount × treadWidth, which is
                // exactly midLeft, so the landing line joins the last tread of the first flight.
                DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(midLeft, runY, 0), new GrxCAD.Geometry.Point3d(midRight, runY, 0), OutlineLayerName, OutlineColor);
                runX = midRight;
                for (var rise = 0; rise < goingCount; rise++)
                {
                    DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(runX, runY, 0), new GrxCAD.Geometry.Point3d(runX + treadWidth, runY, 0), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(runX + treadWidth, runY, 0), new GrxCAD.Geometry.Point3d(runX + treadWidth, runY + treadHeight, 0), OutlineLayerName, OutlineColor);
                    runX += treadWidth;
                    runY += treadHeight;
                }

                DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(left, bottom, 0), new GrxCAD.Geometry.Point3d(left, startY, 0), OutlineLayerName, OutlineColor);
                // The right edge rises to startY + treadHeight × riserCount, which equals the top
                // of the diagram box.
                DrawLine(space, transaction, new GrxCAD.Geometry.Point3d(right, bottom, 0), new GrxCAD.Geometry.Point3d(right, startY + treadHeight * riserCount, 0), OutlineLayerName, OutlineColor);
            }

            /// <summary>
            /// An explicit positive TreadCount wins. Otherwise it is round(FloorHeight /
            /// RiserHeight) − 1, with half values rounded away from zero, and never below 2.
            /// RiserHeight is clamped to at least 1 to keep the division finite. Example: 3000 /
            /// 175 = 17.14 → 17 → 16 treads.
            /// </summary>
            private static int ComputeTreadCount(StairItem item)
            {
                if (item.TreadCount > 0)
                {
                    return item.TreadCount;
                }

                return Math.Max((int)Math.Round(item.FloorHeight / Math.Max(item.RiserHeight, 1d), MidpointRounding.AwayFromZero) - 1, 2);
            }

            private static int ComputeRiserCount(StairItem item)
            {
                var treadCount = ComputeTreadCount(item);
                // The rounded ratio is at least 1 and is raised to treadCount + 1 when needed. An
                // explicit TreadCount of 22 with a computed ratio of 20 therefore gives 23 risers.
                return Math.Max(Math.Max((int)Math.Round(item.FloorHeight / Math.Max(item.RiserHeight, 1d), MidpointRounding.AwayFromZero), 1), treadCount + 1);
            }

            private static double Mid(double left, double right)
            {
                return (left + right) * 0.5;
            }

            /// <summary>
            /// Builds a closed four-vertex polyline with zero bulge and width. AppendEntity puts it
            /// in the space, and AddNewlyCreatedDBObject ties it to the transaction so it is saved
            /// on commit.
            /// </summary>
            private static void DrawRectangle(BlockTableRecord space, Transaction transaction, double left, double bottom, double right, double top, string layerName, short colorIndex)
            {
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new GrxCAD.Geometry.Point2d(left, bottom), 0d, 0d, 0d);
                polyline.AddVertexAt(1, new GrxCAD.Geometry.Point2d(right, bottom), 0d, 0d, 0d);
                polyline.AddVertexAt(2, new GrxCAD.Geometry.Point2d(right, top), 0d, 0d, 0d);
                polyline.AddVertexAt(3, new GrxCAD.Geometry.Point2d(left, top), 0d, 0d, 0d);
                polyline.Closed = true;
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            /// <summary>
            /// Draws a segment as a two-vertex polyline instead of a line entity. The Z of both
            /// points is dropped.
            /// </summary>
            private static void DrawLine(BlockTableRecord space, Transaction transaction, GrxCAD.Geometry.Point3d start, GrxCAD.Geometry.Point3d end, string layerName, short colorIndex)
            {
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new GrxCAD.Geometry.Point2d(start.X, start.Y), 0d, 0d, 0d);
                polyline.AddVertexAt(1, new GrxCAD.Geometry.Point2d(end.X, end.Y), 0d, 0d, 0d);
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            /// <summary>
            /// Null text becomes an empty string. With centre and middle alignment the alignment
            /// point sets the text's placement, and Position is given the same point.
            /// </summary>
            private static void AddCenteredText(BlockTableRecord space, Transaction transaction, string text, double centerX, double centerY, double height, string layerName, short colorIndex)
            {
                var dbText = new DBText
                {
                    TextString = text ?? string.Empty,
                    Height = height
                };
                dbText.Layer = layerName;
                dbText.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                dbText.HorizontalMode = TextHorizontalMode.TextCenter;
                dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
                dbText.AlignmentPoint = new GrxCAD.Geometry.Point3d(centerX, centerY, 0d);
                dbText.Position = new GrxCAD.Geometry.Point3d(centerX, centerY, 0d);
                space.AppendEntity(dbText);
                transaction.AddNewlyCreatedDBObject(dbText, true);
            }

            /// <summary>
            /// Adds the layer only if no layer of that name exists. An existing layer keeps its own
            /// colour and settings. The table is opened for read and upgraded only when a layer has
            /// to be added.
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
                    return;
                }

                layerTable.UpgradeOpen();
                var layer = new LayerTableRecord
                {
                    Name = name,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
                };
                layerTable.Add(layer);
                transaction.AddNewlyCreatedDBObject(layer, true);
            }

            #endregion

            #region 内部类型

            /// <summary>
            /// Immutable summary of a card layout: cards placed, rows used, overall height and
            /// width, and where the next insertion should start.
            /// </summary>
            public sealed class InsertLayoutResult
            {
                #region 构造函数

                public InsertLayoutResult(int count, int totalRows, double totalHeight, double totalWidth, GrxCAD.Geometry.Point3d nextBasePoint)
                {
                    Count = count;
                    TotalRows = totalRows;
                    TotalHeight = totalHeight;
                    TotalWidth = totalWidth;
                    NextBasePoint = nextBasePoint;
                }

                #endregion

                #region 属性

                public int Count { get; }

                public int TotalRows { get; }

                public double TotalHeight { get; }

                public double TotalWidth { get; }

                /// <summary>
                /// Sits directly below the lowest card, with the base point's X, leaving
                /// NextInsertGap of space.
                /// </summary>
                public GrxCAD.Geometry.Point3d NextBasePoint { get; }

                #endregion
            }
            #endregion
        }
        private static partial class StairPlanRenderer
        {
            #region 常量

            /// <summary>
            /// The same layer name and colour as the card renderer's outline layer, so plan
            /// linework and card diagrams share one layer.
            /// </summary>
            private const string PlanLayerName = "jz-楼梯";
            private const string TextLayerName = "jz-楼梯标注";
            private const short PlanColor = 142;
            private const short TextColor = 8;
            private const string WallLayerName = "jz-wall";
            private const string AxisLayerName = "jz-axis";
            private const string DimLayerName = "jz-stair-dim";
            private const string ConcreteHatchLayerName = "jz-stair-concrete";
            private const string HandrailLayerName = "jz-stair-handrail";
            private const string HandrailCapLayerName = "jz-stair-handrail-cap";
            private const string SectionOpeningLayerName = "jz-stair-opening";
            private const string DimStyleName = "BRIBEVO_STAIR_DIM_1_50";
            private const string PreferredDimTextStyleName = "A-DIM_T3";
            private const string PreferredDimArrowName = "ArchTick";
            private const string ConcretePatternName = "钢筋混凝土";
            private const double ConcretePatternScale = 50.0d;
            private const short WallColor = 7;
            private const short AxisColor = 1;
            private const short DimLayerColor = 3;
            private const short ConcreteHatchColor = 251;
            private const short DimColor = 3;
            private const short HandrailColor = 3;
            private const short BalusterColor = 163;
            private const short HandrailCapColor = 7;
            private const short SectionOpeningColor = 4;
            private const short LowerRunColor = 9;
            private const short UpperRunColor = 2;
            private const double NextInsertGap = 1500d;
            private const double ArrowSize = 120.0d;
            private const double SectionSideAxisOffset = 100.0d;
            private const double SectionWallAxisToFace = 100.0d;

            #endregion
            #region 公共方法

            /// <summary>
            /// Normalizes the profile, then draws it either as a section or as a plan about the
            /// base point, rotated by RotationAngle. Returns a count of 1 with the unrotated
            /// extents. With no document or no writable current space it returns a zero result and
            /// the unchanged base point.
            /// </summary>
            public static InsertPlanResult InsertPlan(GcadCadSmartStairProfile profile, GrxCAD.Geometry.Point3d basePoint)
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return new InsertPlanResult(0, 0d, 0d, basePoint);
                }

                profile = GcadCadSmartStairProfile.Normalize(profile);
                // The section path ensures every section layer and the dimension style before
                // drawing, because the section helpers use them. The plan path below only ensures
                // two layers.
                if (ShouldUseSectionRenderer(profile))
                {
                    var sectionGeometry = StairSectionGeometry.Create(profile);
                    var sectionIds = new ObjectIdCollection();
                    using (document.LockDocument())
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        var modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                        if (modelSpace == null)
                        {
                            return new InsertPlanResult(0, 0d, 0d, basePoint);
                        }

                        EnsureLayer(document.Database, transaction, PlanLayerName, PlanColor);
                        EnsureLayer(document.Database, transaction, TextLayerName, TextColor);
                        EnsureLayer(document.Database, transaction, WallLayerName, WallColor);
                        EnsureLayer(document.Database, transaction, AxisLayerName, AxisColor);
                        EnsureLayer(document.Database, transaction, DimLayerName, DimLayerColor);
                        EnsureLayer(document.Database, transaction, ConcreteHatchLayerName, ConcreteHatchColor);
                        EnsureLayer(document.Database, transaction, HandrailLayerName, HandrailColor);
                        EnsureLayer(document.Database, transaction, HandrailCapLayerName, HandrailCapColor);
                        EnsureLayer(document.Database, transaction, SectionOpeningLayerName, SectionOpeningColor);
                        EnsureDimensionStyle(document.Database, transaction);

                        // RotationAngle is in degrees, converted to radians, and the rotation is
                        // about the base point around Z. The same matrix goes to every drawing
                        // helper.
                        var transform = GrxCAD.Geometry.Matrix3d.Rotation(profile.RotationAngle * Math.PI / 180.0d, GrxCAD.Geometry.Vector3d.ZAxis, basePoint);
                        DrawSectionLevels(modelSpace, transaction, sectionIds, basePoint, transform, sectionGeometry, profile);
                        var type = profile.GetEffectiveRunType();
                        // GetEffectiveRunType decides the layout. A type containing 单跑 draws
                        // platforms and then a single run. Any other type draws the double-run
                        // section.
                        if (type.Contains("单跑"))
                        {
                            DrawSectionPlatforms(modelSpace, transaction, sectionIds, basePoint, transform, sectionGeometry, profile);
                            DrawSingleRunSection(modelSpace, transaction, sectionIds, basePoint, transform, sectionGeometry, profile);
                        }
                        else
                        {
                            DrawDoubleRunSection(modelSpace, transaction, sectionIds, basePoint, transform, sectionGeometry, profile);
                        }

                        // sectionIds goes to every drawing helper and then to CreateStairGroup.
                        // The grouping happens before the commit, in the same transaction.
                        if (profile.AsBlock)
                        {
                            CreateStairGroup(transaction, document.Database, sectionIds);
                        }

                        transaction.Commit();
                    }

                    // The next base point drops by the section's annotated height plus
                    // NextInsertGap, keeping the base point's X.
                    return new InsertPlanResult(1, sectionGeometry.TotalWidthWithAnnotation, sectionGeometry.TotalHeightWithAnnotation, new GrxCAD.Geometry.Point3d(basePoint.X, basePoint.Y - sectionGeometry.TotalHeightWithAnnotation - NextInsertGap, 0d));
                }

                var geometry = StairPlanGeometry.Create(profile);
                var ids = new ObjectIdCollection();
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (modelSpace == null)
                    {
                        return new InsertPlanResult(0, 0d, 0d, basePoint);
                    }

                    EnsureLayer(document.Database, transaction, PlanLayerName, PlanColor);
                    EnsureLayer(document.Database, transaction, TextLayerName, TextColor);
                    var transform = GrxCAD.Geometry.Matrix3d.Rotation(profile.RotationAngle * Math.PI / 180d, GrxCAD.Geometry.Vector3d.ZAxis, basePoint);
                    DrawWalls(modelSpace, transaction, ids, basePoint, transform, geometry);
                    // The plan path reads RunType directly rather than the effective run type. A
                    // null value becomes empty and so falls through to the double-run plan.
                    var runType = profile.RunType ?? string.Empty;
                    // 剪刀 is tested before 单跑, so a type string containing both is drawn as the
                    // scissors plan.
                    if (runType.Contains("剪刀"))
                    {
                        DrawScissorsPlan(modelSpace, transaction, ids, basePoint, transform, geometry, profile);
                    }
                    else if (runType.Contains("单跑"))
                    {
                        DrawSingleRunPlan(modelSpace, transaction, ids, basePoint, transform, geometry, profile);
                    }
                    else
                    {
                        DrawDoubleRunPlan(modelSpace, transaction, ids, basePoint, transform, geometry, profile);
                    }

                    if (profile.AsBlock)
                    {
                        CreateStairGroup(transaction, document.Database, ids);
                    }

                    transaction.Commit();
                }

                // Plan extents are OuterWidth × OuterHeight, before rotation. The next plan starts
                // that height plus 1500 below the base point.
                return new InsertPlanResult(1, geometry.OuterWidth, geometry.OuterHeight, new GrxCAD.Geometry.Point3d(basePoint.X, basePoint.Y - geometry.OuterHeight - NextInsertGap, 0d));
            }

            /// <summary>
            /// Draws several profiles as sections stacked top to bottom, aligned on their landing
            /// start. It returns a zero result for no document, a null or empty list, or an
            /// unopenable current space.
            /// </summary>
            public static InsertPlanResult InsertStackedSections(IReadOnlyList<GcadCadSmartStairProfile> profiles, GrxCAD.Geometry.Point3d basePoint)
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null || profiles == null || profiles.Count == 0)
                {
                    return new InsertPlanResult(0, 0d, 0d, basePoint);
                }

                var normalizedProfiles = new List<GcadCadSmartStairProfile>();
                var geometries = new List<StairSectionGeometry>();
                var maxLandingStartX = 0.0d;
                var maxSectionWidth = 0.0d;
                // Every profile is normalized and its geometry built before the transaction opens.
                // This is needed because the alignment offset depends on the largest LandingStartX
                // across all profiles.
                foreach (var source in profiles)
                {
                    var p = GcadCadSmartStairProfile.Normalize(source);
                    var g = StairSectionGeometry.Create(p);
                    normalizedProfiles.Add(p);
                    geometries.Add(g);
                    maxLandingStartX = Math.Max(maxLandingStartX, g.LandingStartX);
                    maxSectionWidth = Math.Max(maxSectionWidth, g.TotalWidthWithAnnotation);
                }

                var currentY = 0.0d;
                var sectionIds = new ObjectIdCollection();
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (modelSpace == null)
                    {
                        return new InsertPlanResult(0, 0d, 0d, basePoint);
                    }

                    EnsureLayer(document.Database, transaction, PlanLayerName, PlanColor);
                    EnsureLayer(document.Database, transaction, TextLayerName, TextColor);
                    EnsureLayer(document.Database, transaction, WallLayerName, WallColor);
                    EnsureLayer(document.Database, transaction, AxisLayerName, AxisColor);
                    EnsureLayer(document.Database, transaction, DimLayerName, DimLayerColor);
                    EnsureLayer(document.Database, transaction, ConcreteHatchLayerName, ConcreteHatchColor);
                    EnsureLayer(document.Database, transaction, HandrailLayerName, HandrailColor);
                    EnsureLayer(document.Database, transaction, HandrailCapLayerName, HandrailCapColor);
                    EnsureLayer(document.Database, transaction, SectionOpeningLayerName, SectionOpeningColor);
                    EnsureDimensionStyle(document.Database, transaction);

                    for (var index = 0; index < normalizedProfiles.Count; index++)
                    {
                        var profile = normalizedProfiles[index];
                        var geometry = geometries[index];
                        // Shifts each section right so its landing starts at the same X as the
                        // furthest one. Landing starts of 2400 and 3000 shift the first section by
                        // 600 and the second by 0.
                        var offsetX = maxLandingStartX - geometry.LandingStartX;
                        var sectionBase = new GrxCAD.Geometry.Point3d(
                            basePoint.X + offsetX,
                            basePoint.Y + currentY,
                            0d);
                        // Each section rotates about its own shifted base point, not the shared
                        // one.
                        var transform = GrxCAD.Geometry.Matrix3d.Rotation(profile.RotationAngle * Math.PI / 180.0d, GrxCAD.Geometry.Vector3d.ZAxis, sectionBase);

                        DrawSectionLevels(modelSpace, transaction, sectionIds, sectionBase, transform, geometry, profile);
                        var type = profile.GetEffectiveRunType();
                        if (type.Contains("单跑"))
                        {
                            DrawSectionPlatforms(modelSpace, transaction, sectionIds, sectionBase, transform, geometry, profile);
                            DrawSingleRunSection(modelSpace, transaction, sectionIds, sectionBase, transform, geometry, profile);
                        }
                        else
                        {
                            DrawDoubleRunSection(modelSpace, transaction, sectionIds, sectionBase, transform, geometry, profile);
                        }

                        // Sections are stacked with no gap, each directly below the previous one's
                        // annotated height.
                        currentY -= geometry.TotalHeightWithAnnotation;
                    }

                    // Whether all sections are grouped depends only on the first profile's AsBlock
                    // flag.
                    if (normalizedProfiles[0].AsBlock)
                    {
                        CreateStairGroup(transaction, document.Database, sectionIds);
                    }

                    transaction.Commit();
                }

                // currentY is the negative sum of all section heights, so its absolute value is
                // the stack height. The reported width is the widest section, excluding the
                // alignment shift.
                var totalHeight = Math.Abs(currentY);
                return new InsertPlanResult(
                    normalizedProfiles.Count,
                    maxSectionWidth,
                    totalHeight,
                    new GrxCAD.Geometry.Point3d(basePoint.X, basePoint.Y - totalHeight - NextInsertGap, 0d));
            }
            #endregion

            #region 私有方法

            /// <summary>
            /// Draws the enclosure as two rectangles in coordinates relative to the base point. The
            /// outer one spans OuterWidth × OuterHeight. The inner one is inset by WallThickness
            /// and spans ClearWidth × ClearHeight, so the band between them is the wall.
            /// </summary>
            private static void DrawWalls(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, GrxCAD.Geometry.Point3d basePoint, GrxCAD.Geometry.Matrix3d rotation, StairPlanGeometry geometry)
            {
                AppendRectangle(space, transaction, ids, basePoint, rotation, 0.0d, 0.0d, geometry.OuterWidth, geometry.OuterHeight, PlanLayerName, PlanColor);
                AppendRectangle(space, transaction, ids, basePoint, rotation, geometry.WallThickness, geometry.WallThickness, geometry.WallThickness + geometry.ClearWidth, geometry.WallThickness + geometry.ClearHeight, PlanLayerName, PlanColor);
            }
            #endregion
        }
    }
}
