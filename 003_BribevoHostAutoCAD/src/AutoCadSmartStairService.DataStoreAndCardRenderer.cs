/*
 * Saves the next insert point as JSON, draws stair detail cards into the active AutoCAD drawing,
 * predicts their grid layout, and draws a stair plan or section from a profile. StairDataStore
 * writes whole preference objects with DataContractJsonSerializer; its reader turns every failure
 * into null. StairRenderer.InsertDetails and CalculateLayoutResult share the same row-wrapping
 * rule, so the predicted size and next base point match what is actually drawn. Each drawing path
 * locks the document, opens the current space for write inside one transaction, creates its
 * layers, draws, and commits only at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Host.AutoCAD;

internal sealed partial class AutoCadSmartStairService
{
    private sealed partial class StairDataStore
    {
        /// <summary>
        /// File paths are built once per store instance, all under the same runtime data directory.
        /// </summary>
        private readonly string _itemsPath = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "smartstair-items.json");
        private readonly string _layoutPath = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "smartstair-layout.json");
        private readonly string _profilePath = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "smartstair-profile.json");

        /// <summary>
        /// Overwrites the whole layout file. A null point is stored as HasNextInsertPoint = false
        /// with zero coordinates, so a reader can tell "no point" apart from a real point at the
        /// origin.
        /// </summary>
        public void SaveNextInsertPoint(CadPoint point)
        {
            WriteJson(
                _layoutPath,
                typeof(StairLayoutPreference),
                new StairLayoutPreference
                {
                    HasNextInsertPoint = point != null,
                    NextInsertPointX = point?.X ?? 0d,
                    NextInsertPointY = point?.Y ?? 0d
                });
        }

        /// <summary>
        /// Returns null for a blank path, a missing file, or any exception while opening or
        /// deserializing, so callers must treat null as "no stored data" rather than as an error.
        /// </summary>
        private static object? ReadJson(string path, Type type)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return null;
                }

                using var stream = File.OpenRead(path);
                return new DataContractJsonSerializer(type).ReadObject(stream);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike ReadJson this has no catch, so IO and serialization exceptions reach the caller.
        /// The directory is created first because File.Create fails when the folder does not exist,
        /// and File.Create truncates any existing file.
        /// </summary>
        private static void WriteJson(string path, Type type, object value)
        {
            var directoryPath = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            using var stream = File.Create(path);
            new DataContractJsonSerializer(type).WriteObject(stream, value);
        }
    }

    private static class StairRenderer
    {
        /// <summary>
        /// Layer names and ACI colour indexes are used both when creating the layers and on every
        /// entity drawn here.
        /// </summary>
        private const string OutlineLayerName = "jz-楼梯";
        private const string TableLayerName = "jz-楼梯表格";
        private const short OutlineColor = 142;
        private const short TableColor = 8;
        /// <summary>
        /// Sizes are in drawing units; the card geometry in DrawCard and DrawStairDiagram is built
        /// from these values.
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

        /// <summary>
        /// Draws one card per item, left to right from basePoint, and returns how many were drawn.
        /// It returns 0 when there is no active document or the current space cannot be opened as a
        /// BlockTableRecord. Cards advance 8100 units each (7200 + 900), so offsets 0, 8100, 16200
        /// and 24300 fit, since 24300 + 7200 = 31500 ≤ 32000. The fifth card would end at 39600 and
        /// wraps to a new row 6100 units lower (5200 + 900).
        /// </summary>
        public static int InsertDetails(List<StairItem> items, Point3d basePoint)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return 0;
            }

            var inserted = 0;
            // The document lock is needed to change the database outside a command context; it is
            // held until the transaction is disposed.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Returning here disposes the transaction without committing, so layers created
                // earlier are not kept either.
                if (transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) is not BlockTableRecord space)
                {
                    return 0;
                }

                EnsureLayer(document.Database, transaction, OutlineLayerName, OutlineColor);
                EnsureLayer(document.Database, transaction, TableLayerName, TableColor);

                var originX = basePoint.X;
                var originY = basePoint.Y;
                var rowHeight = 0d;

                foreach (var item in items)
                {
                    // The originX > basePoint.X test stops the first card of a row from wrapping,
                    // so a card wider than MaxRowWidth still gets drawn instead of looping into
                    // empty rows.
                    if (originX > basePoint.X && originX + CardWidth > basePoint.X + MaxRowWidth)
                    {
                        originX = basePoint.X;
                        originY -= rowHeight + Gap;
                        rowHeight = 0d;
                    }

                    DrawCard(space, transaction, item, originX, originY);
                    originX += CardWidth + Gap;
                    // Every card has the same height, so rowHeight becomes CardHeight after the
                    // first card of each row.
                    rowHeight = Math.Max(rowHeight, CardHeight);
                    inserted++;
                }

                // Commit comes only after all cards are drawn; if any drawing call throws, the
                // transaction is disposed and none of the cards appear.
                transaction.Commit();
            }

            return inserted;
        }

        /// <summary>
        /// Repeats InsertDetails' placement without drawing. A countOverride of zero or more
        /// replaces the item count; a negative override uses items.Count, and null items count as
        /// 0. For 6 cards the second row starts at Y − 6100, so the lowest bottom is Y − 11300.
        /// That gives TotalHeight 11300 and a next base point at Y − 13100 (the extra 1800 is
        /// NextInsertGap).
        /// </summary>
        public static InsertLayoutResult CalculateLayoutResult(List<StairItem> items, Point3d basePoint, int countOverride)
        {
            var count = countOverride >= 0 ? countOverride : items?.Count ?? 0;
            if (count <= 0)
            {
                // With nothing to place, the next base point is the base point itself.
                return new InsertLayoutResult(0, 0, 0d, 0d, basePoint);
            }

            var originX = basePoint.X;
            var originY = basePoint.Y;
            var rowHeight = 0d;
            var minOriginY = basePoint.Y;
            var totalRows = 1;

            for (var index = 0; index < count; index++)
            {
                if (originX > basePoint.X && originX + CardWidth > basePoint.X + MaxRowWidth)
                {
                    originX = basePoint.X;
                    originY -= rowHeight + Gap;
                    rowHeight = 0d;
                    totalRows++;
                }

                // Tracks the lowest card bottom reached so far; this gives both the total height
                // and where the next insertion starts.
                minOriginY = Math.Min(minOriginY, originY - CardHeight);
                originX += CardWidth + Gap;
                rowHeight = Math.Max(rowHeight, CardHeight);
            }

            // floor((32000 + 900) / 8100) = 4, which matches the wrap rule above. Adding one Gap
            // to the numerator is needed because a row of n cards has only n − 1 gaps.
            var maxCardsPerRow = Math.Max(1, (int)Math.Floor((MaxRowWidth + Gap) / (CardWidth + Gap)));
            var rowCardCount = Math.Min(count, maxCardsPerRow);
            // Width of the widest row. For 6 cards this is 4 × 7200 + 3 × 900 = 31500; for 2 cards
            // it is 2 × 7200 + 900 = 15300.
            var rowWidth = CardWidth * rowCardCount + Gap * Math.Max(0, rowCardCount - 1);

            return new InsertLayoutResult(
                count,
                totalRows,
                basePoint.Y - minOriginY,
                rowWidth,
                new Point3d(basePoint.X, minOriginY - NextInsertGap, 0d));
        }

        /// <summary>
        /// Immutable summary returned by CalculateLayoutResult; NextBasePoint sits below the lowest
        /// row with X reset to the base point.
        /// </summary>
        public sealed class InsertLayoutResult
        {
            public InsertLayoutResult(int count, int totalRows, double totalHeight, double totalWidth, Point3d nextBasePoint)
            {
                Count = count;
                TotalRows = totalRows;
                TotalHeight = totalHeight;
                TotalWidth = totalWidth;
                NextBasePoint = nextBasePoint;
            }

            public int Count { get; }

            public int TotalRows { get; }

            public double TotalHeight { get; }

            public double TotalWidth { get; }

            public Point3d NextBasePoint { get; }
        }

        /// <summary>
        /// Draws one card whose top-left corner is (left, top). A 780-unit header band sits at the
        /// top and three 420-unit info rows at the bottom (1260 units in all). The stair diagram
        /// fills the space between them.
        /// </summary>
        private static void DrawCard(BlockTableRecord space, Transaction transaction, StairItem item, double left, double top)
        {
            var right = left + CardWidth;
            var bottom = top - CardHeight;

            DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);

            // info1Bottom is the top edge of the info block, at bottom + 1260; the three
            // horizontal lines split that block into equal rows.
            var headerBottom = top - HeaderHeight;
            var info1Bottom = bottom + InfoRowHeight * 3d;
            DrawLine(space, transaction, new Point3d(left, headerBottom, 0d), new Point3d(right, headerBottom, 0d), TableLayerName, TableColor);
            DrawLine(space, transaction, new Point3d(left, info1Bottom, 0d), new Point3d(right, info1Bottom, 0d), TableLayerName, TableColor);
            DrawLine(space, transaction, new Point3d(left, bottom + InfoRowHeight * 2d, 0d), new Point3d(right, bottom + InfoRowHeight * 2d, 0d), TableLayerName, TableColor);
            DrawLine(space, transaction, new Point3d(left, bottom + InfoRowHeight, 0d), new Point3d(right, bottom + InfoRowHeight, 0d), TableLayerName, TableColor);

            // Header text is 220 high, larger than the 180 used in the table, and places StairNo
            // and StairType two spaces apart.
            AddCenteredText(space, transaction, item.StairNo + "  " + item.StairType, (left + right) * 0.5, top - HeaderHeight * 0.5, 220d, TableLayerName, TableColor);

            // Column dividers sit at fixed offsets from the card's left edge (900, 2600, 3500,
            // 5200, 6100), making six cells that alternate label and value. They are drawn only
            // down through the info rows, not through the diagram.
            var columns = new[] { left + Gap, left + 2600d, left + 3500d, left + 5200d, left + 6100d };
            foreach (var x in columns)
            {
                DrawLine(space, transaction, new Point3d(x, bottom, 0d), new Point3d(x, info1Bottom, 0d), TableLayerName, TableColor);
            }

            // The multipliers 2.5, 1.5 and 0.5 put text at the vertical centre of the top, middle
            // and bottom info rows. The "0" format rounds values to whole numbers with invariant
            // culture, so there are no group separators.
            AddCenteredText(space, transaction, "层高", Mid(left, columns[0]), bottom + InfoRowHeight * 2.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, item.FloorHeight.ToString("0", CultureInfo.InvariantCulture), Mid(columns[0], columns[1]), bottom + InfoRowHeight * 2.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, "梯宽", Mid(columns[1], columns[2]), bottom + InfoRowHeight * 2.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, item.StairWidth.ToString("0", CultureInfo.InvariantCulture), Mid(columns[2], columns[3]), bottom + InfoRowHeight * 2.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, "平台宽", Mid(columns[3], columns[4]), bottom + InfoRowHeight * 2.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, item.LandingWidth.ToString("0", CultureInfo.InvariantCulture), Mid(columns[4], right), bottom + InfoRowHeight * 2.5d, TextHeight, TableLayerName, TableColor);

            AddCenteredText(space, transaction, "踏步宽", Mid(left, columns[0]), bottom + InfoRowHeight * 1.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, item.TreadDepth.ToString("0", CultureInfo.InvariantCulture), Mid(columns[0], columns[1]), bottom + InfoRowHeight * 1.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, "踏步高", Mid(columns[1], columns[2]), bottom + InfoRowHeight * 1.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, item.RiserHeight.ToString("0", CultureInfo.InvariantCulture), Mid(columns[2], columns[3]), bottom + InfoRowHeight * 1.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, "梁宽", Mid(columns[3], columns[4]), bottom + InfoRowHeight * 1.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, item.BeamWidth.ToString("0", CultureInfo.InvariantCulture), Mid(columns[4], right), bottom + InfoRowHeight * 1.5d, TextHeight, TableLayerName, TableColor);

            // The bottom row fills only four of the six cells; the last two stay empty.
            AddCenteredText(space, transaction, "梁高", Mid(left, columns[0]), bottom + InfoRowHeight * 0.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, item.BeamHeight.ToString("0", CultureInfo.InvariantCulture), Mid(columns[0], columns[1]), bottom + InfoRowHeight * 0.5d, TextHeight, TableLayerName, TableColor);
            AddCenteredText(space, transaction, "踏面数", Mid(columns[1], columns[2]), bottom + InfoRowHeight * 0.5d, TextHeight, TableLayerName, TableColor);
            // Uses the same tread count the diagram uses, so an estimated count shows here when
            // TreadCount is not set.
            AddCenteredText(space, transaction, ComputeTreadCount(item).ToString(CultureInfo.InvariantCulture), Mid(columns[2], columns[3]), bottom + InfoRowHeight * 0.5d, TextHeight, TableLayerName, TableColor);

            // The diagram box is inset by Padding on every side. On a standard card that gives
            // 7200 − 840 = 6360 wide and 5200 − 780 − 1260 − 840 = 2320 high.
            DrawStairDiagram(space, transaction, item, left + Padding, info1Bottom + Padding, right - Padding, headerBottom - Padding);
        }

        /// <summary>
        /// Draws a schematic of two flights joined by a landing inside the given box. LandingWidth
        /// and BeamHeight from the item are used directly as lengths in the box, without scaling.
        /// Each flight gets the same number of treads and spans runWidth, so the first flight ends
        /// at middleLeft and the second ends exactly at right.
        /// </summary>
        private static void DrawStairDiagram(BlockTableRecord space, Transaction transaction, StairItem item, double left, double bottom, double right, double top)
        {
            DrawRectangle(space, transaction, left, bottom, right, top, OutlineLayerName, OutlineColor);

            // Both counts are at least 4, which keeps the diagram readable for very short stairs.
            var steps = Math.Max(ComputeRiserCount(item), 4);
            var stairSteps = Math.Max(ComputeTreadCount(item), 4);
            var spanRunCount = Math.Max(stairSteps / 2, 2);
            var runWidth = (right - left - item.LandingWidth) * 0.5;
            var treadPixelWidth = runWidth / spanRunCount;
            // Example: FloorHeight 3000 and RiserHeight 150 give 20 risers and 19 treads, so
            // spanRunCount is 9. With landing 1200 and beam 300 in a 6360 × 2320 box, runWidth is
            // 2580, each tread is about 286.7 and each riser is 2020 / 20 = 101.
            var riserPixelHeight = (top - bottom - item.BeamHeight) / steps;
            var middleLeft = left + runWidth;
            var middleRight = middleLeft + item.LandingWidth;

            // Beam top line across the full box width; both flights start from this level.
            DrawLine(space, transaction, new Point3d(left, bottom + item.BeamHeight, 0d), new Point3d(right, bottom + item.BeamHeight, 0d), OutlineLayerName, OutlineColor);

            var leftStart = new Point3d(left, bottom + item.BeamHeight, 0d);
            var currentPoint = leftStart;
            for (var index = 0; index < spanRunCount; index++)
            {
                var next = new Point3d(currentPoint.X + treadPixelWidth, currentPoint.Y, 0d);
                DrawLine(space, transaction, currentPoint, next, OutlineLayerName, OutlineColor);
                var upPoint = new Point3d(next.X, currentPoint.Y + riserPixelHeight, 0d);
                DrawLine(space, transaction, next, upPoint, OutlineLayerName, OutlineColor);
                currentPoint = upPoint;
            }

            // The landing is drawn at the height the first flight reached and spans exactly
            // LandingWidth.
            var middleStart = new Point3d(middleLeft, currentPoint.Y, 0d);
            var middleEnd = new Point3d(middleRight, currentPoint.Y, 0d);
            DrawLine(space, transaction, middleStart, middleEnd, OutlineLayerName, OutlineColor);

            // The second flight starts from the landing's right end and keeps climbing, so the
            // schematic reads as one continuous rise.
            currentPoint = middleEnd;
            for (var index = 0; index < spanRunCount; index++)
            {
                var next = new Point3d(currentPoint.X + treadPixelWidth, currentPoint.Y, 0d);
                DrawLine(space, transaction, currentPoint, next, OutlineLayerName, OutlineColor);
                var upPoint = new Point3d(next.X, currentPoint.Y + riserPixelHeight, 0d);
                DrawLine(space, transaction, next, upPoint, OutlineLayerName, OutlineColor);
                currentPoint = upPoint;
            }

            // Closing verticals. The right one runs up to bottom + BeamHeight + riserPixelHeight ×
            // steps, which equals the box top by the way riserPixelHeight is derived.
            DrawLine(space, transaction, new Point3d(left, bottom, 0d), new Point3d(left, bottom + item.BeamHeight, 0d), OutlineLayerName, OutlineColor);
            DrawLine(space, transaction, new Point3d(right, bottom, 0d), new Point3d(right, bottom + item.BeamHeight + riserPixelHeight * steps, 0d), OutlineLayerName, OutlineColor);
        }

        /// <summary>
        /// An explicit TreadCount above zero wins. Otherwise risers = round(FloorHeight /
        /// RiserHeight), rounding halves away from zero, and treads = risers − 1 with a floor of 2.
        /// Clamping the divisor to at least 1 avoids dividing by zero or by tiny riser heights.
        /// Example: 3000 / 175 = 17.14, so 17 risers and 16 treads.
        /// </summary>
        private static int ComputeTreadCount(StairItem item)
        {
            if (item.TreadCount > 0)
            {
                return item.TreadCount;
            }

            var estimatedRisers = Math.Max((int)Math.Round(item.FloorHeight / Math.Max(item.RiserHeight, 1d), MidpointRounding.AwayFromZero), 1);
            return Math.Max(estimatedRisers - 1, 2);
        }

        /// <summary>
        /// Takes the larger of the height estimate and treads + 1, so an explicit TreadCount can
        /// raise the riser count. Example: TreadCount 22 with 3000 / 150 gives max(20, 23) = 23.
        /// </summary>
        private static int ComputeRiserCount(StairItem item)
        {
            var estimatedRisers = Math.Max((int)Math.Round(item.FloorHeight / Math.Max(item.RiserHeight, 1d), MidpointRounding.AwayFromZero), 1);
            return Math.Max(estimatedRisers, ComputeTreadCount(item) + 1);
        }

        private static double Mid(double left, double right)
        {
            return (left + right) * 0.5;
        }

        /// <summary>
        /// A closed four-vertex polyline running from bottom-left around to top-left, with zero
        /// widths and bulges. The entity must be appended to the space and registered with the
        /// transaction, or it is not kept on commit.
        /// </summary>
        private static void DrawRectangle(BlockTableRecord space, Transaction transaction, double left, double bottom, double right, double top, string layerName, short colorIndex)
        {
            var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(left, bottom), 0d, 0d, 0d);
            polyline.AddVertexAt(1, new Point2d(right, bottom), 0d, 0d, 0d);
            polyline.AddVertexAt(2, new Point2d(right, top), 0d, 0d, 0d);
            polyline.AddVertexAt(3, new Point2d(left, top), 0d, 0d, 0d);
            polyline.Closed = true;
            polyline.Layer = layerName;
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// Uses a two-vertex lightweight polyline instead of a Line entity; the Z of both points is
        /// dropped.
        /// </summary>
        private static void DrawLine(BlockTableRecord space, Transaction transaction, Point3d start, Point3d end, string layerName, short colorIndex)
        {
            var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(start.X, start.Y), 0d, 0d, 0d);
            polyline.AddVertexAt(1, new Point2d(end.X, end.Y), 0d, 0d, 0d);
            polyline.Layer = layerName;
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// Sets both Position and AlignmentPoint. With centre/middle justification AutoCAD places
        /// the text by AlignmentPoint, so the text is centred on (centerX, centerY). Null text
        /// becomes an empty string.
        /// </summary>
        private static void AddCenteredText(BlockTableRecord space, Transaction transaction, string text, double centerX, double centerY, double height, string layerName, short colorIndex)
        {
            var dbText = new DBText
            {
                TextString = text ?? string.Empty,
                Height = height,
                Layer = layerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = new Point3d(centerX, centerY, 0d),
                Position = new Point3d(centerX, centerY, 0d)
            };

            space.AppendEntity(dbText);
            transaction.AddNewlyCreatedDBObject(dbText, true);
        }

        /// <summary>
        /// Opens the layer table for read and upgrades to write only when the layer is missing. An
        /// existing layer keeps its current colour. The method returns quietly if the table cannot
        /// be opened.
        /// </summary>
        private static void EnsureLayer(Database database, Transaction transaction, string name, short colorIndex)
        {
            if (transaction.GetObject(database.LayerTableId, OpenMode.ForRead) is not LayerTable table)
            {
                return;
            }

            if (table.Has(name))
            {
                return;
            }

            table.UpgradeOpen();
            var record = new LayerTableRecord
            {
                Name = name,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
            };
            table.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
    }

    // ========== StairPlanRenderer ==========

    private static partial class StairPlanRenderer
    {
        /// <summary>
        /// Same name and colour as the card outline layer, so plan and card geometry share one
        /// layer.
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

        /// <summary>
        /// Name of the dimension style set up by EnsureDimensionStyle on the section path.
        /// </summary>
        private const string DimStyleName = "BRIBEVO_STAIR_DIM_1_50";

        private const string PreferredDimTextStyleName = "A-DIM_T3";
        private const string PreferredDimArrowName = "ArchTick";

        /// <summary>
        /// Hatch pattern name with scale 50, used for concrete fill.
        /// </summary>
        private const string ConcretePatternName = "钢筋混凝土";
        private const double ConcretePatternScale = 50.0;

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

        /// <summary>
        /// Smaller than the card renderer's 1800 gap; this only sets the spacing before the next
        /// insertion.
        /// </summary>
        private const double NextInsertGap = 1500;
        private const double ArrowSize = 120.0;
        private const double SectionSideAxisOffset = 100.0;
        private const double SectionWallAxisToFace = 100.0;

        /// <summary>
        /// Draws one stair from a profile and returns its size and the next base point below it. It
        /// returns a zero result, unchanged base point, when there is no active document or the
        /// current space cannot be opened. The profile is normalized first, then
        /// ShouldUseSectionRenderer picks either the section path or the plan path. Every entity
        /// drawn is collected in an ObjectIdCollection so it can be grouped when AsBlock is set.
        /// </summary>
        public static InsertPlanResult InsertPlan(AutoCadSmartStairProfile profile, Point3d basePoint)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return new InsertPlanResult(0, 0, 0, basePoint);

            profile = AutoCadSmartStairProfile.Normalize(profile);
            if (ShouldUseSectionRenderer(profile))
            {
                var section = StairSectionGeometry.Create(profile);
                var entityIds = new ObjectIdCollection();
                using (doc.LockDocument())
                using (var transaction = doc.Database.TransactionManager.StartTransaction())
                {
                    var space = transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (space == null)
                        return new InsertPlanResult(0, 0, 0, basePoint);

                    // The section path creates all nine layers and the dimension style before
                    // drawing, because the section drawing methods assign entities to them.
                    EnsureLayer(doc.Database, transaction, PlanLayerName, PlanColor);
                    EnsureLayer(doc.Database, transaction, TextLayerName, TextColor);
                    EnsureLayer(doc.Database, transaction, WallLayerName, WallColor);
                    EnsureLayer(doc.Database, transaction, AxisLayerName, AxisColor);
                    EnsureLayer(doc.Database, transaction, DimLayerName, DimLayerColor);
                    EnsureLayer(doc.Database, transaction, ConcreteHatchLayerName, ConcreteHatchColor);
                    EnsureLayer(doc.Database, transaction, HandrailLayerName, HandrailColor);
                    EnsureLayer(doc.Database, transaction, HandrailCapLayerName, HandrailCapColor);
                    EnsureLayer(doc.Database, transaction, SectionOpeningLayerName, SectionOpeningColor);
                    EnsureDimensionStyle(doc.Database, transaction);

                    // Converts RotationAngle from degrees to radians and rotates about the Z axis
                    // through basePoint, so the base point stays fixed under the transform.
                    var sectionTransform = Matrix3d.Rotation(profile.RotationAngle * System.Math.PI / 180.0, Vector3d.ZAxis, basePoint);

                    DrawSectionLevels(space, transaction, entityIds, basePoint, sectionTransform, section, profile);
                    var runType = profile.GetEffectiveRunType();
                    // The section path uses GetEffectiveRunType. Only run types containing "单跑"
                    // draw the separate platforms; every other run type goes to the double-run
                    // section.
                    if (runType.Contains("单跑"))
                    {
                        DrawSectionPlatforms(space, transaction, entityIds, basePoint, sectionTransform, section, profile);
                        DrawSingleRunSection(space, transaction, entityIds, basePoint, sectionTransform, section, profile);
                    }
                    else
                    {
                        DrawDoubleRunSection(space, transaction, entityIds, basePoint, sectionTransform, section, profile);
                    }

                    // Grouping happens inside the same transaction before commit, so the group and
                    // its entities are saved together.
                    if (profile.AsBlock)
                    {
                        CreateStairGroup(transaction, doc.Database, entityIds);
                    }

                    transaction.Commit();
                }

                // The count is 1. The next base point drops by the section's total annotated
                // height plus 1500, with X kept at the base point.
                return new InsertPlanResult(
                    1,
                    section.TotalWidthWithAnnotation,
                    section.TotalHeightWithAnnotation,
                    new Point3d(basePoint.X, basePoint.Y - section.TotalHeightWithAnnotation - NextInsertGap, 0));
            }

            // The plan path creates only the plan and text layers here before drawing walls and
            // runs.
            var geo = StairPlanGeometry.Create(profile);
            var allEntityIds = new ObjectIdCollection();

            using (doc.LockDocument())
            using (var transaction = doc.Database.TransactionManager.StartTransaction())
            {
                var space = transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (space == null)
                    return new InsertPlanResult(0, 0, 0, basePoint);

                EnsureLayer(doc.Database, transaction, PlanLayerName, PlanColor);
                EnsureLayer(doc.Database, transaction, TextLayerName, TextColor);

                var transform = Matrix3d.Rotation(profile.RotationAngle * Math.PI / 180.0, Vector3d.ZAxis, basePoint);

                DrawWalls(space, transaction, allEntityIds, basePoint, transform, geo);

                // The plan path reads the raw RunType, with null treated as empty. "剪刀" is tested
                // before "单跑", so a value containing both goes to the scissors plan; anything else
                // becomes a double-run plan.
                var runType = profile.RunType ?? string.Empty;
                if (runType.Contains("剪刀"))
                {
                    DrawScissorsPlan(space, transaction, allEntityIds, basePoint, transform, geo, profile);
                }
                else if (runType.Contains("单跑"))
                {
                    DrawSingleRunPlan(space, transaction, allEntityIds, basePoint, transform, geo, profile);
                }
                else
                {
                    DrawDoubleRunPlan(space, transaction, allEntityIds, basePoint, transform, geo, profile);
                }

                if (profile.AsBlock)
                {
                    CreateStairGroup(transaction, doc.Database, allEntityIds);
                }

                transaction.Commit();
            }

            // The size comes from the plan geometry's outer extents; the next base point lies
            // OuterHeight + 1500 below basePoint.
            return new InsertPlanResult(
                1,
                geo.OuterWidth,
                geo.OuterHeight,
                new Point3d(basePoint.X, basePoint.Y - geo.OuterHeight - NextInsertGap, 0));
        }
    }
}
