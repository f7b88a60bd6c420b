/*
 * Lets the user keep a list of stair records in a panel and insert a grid of stair detail cards
 * for the checked ones into the active ZWCAD drawing. The service sits between the dialog, a JSON
 * store and a static renderer. Items are normalized on every load, save and insert, so defaults
 * and trimming are applied on all three paths. An insert asks for a base point, seeded by the
 * point saved after the previous insert. The renderer then draws the cards in one transaction, and
 * the service saves a new base point below the block it drew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using ZwPoint3d = ZwSoft.ZwCAD.Geometry.Point3d;
using ZwPoint2d = ZwSoft.ZwCAD.Geometry.Point2d;
using ZwApplication = ZwSoft.ZwCAD.ApplicationServices.Application;
using ZwColorMethod = ZwSoft.ZwCAD.Colors.ColorMethod;
using ZwDBText = ZwSoft.ZwCAD.DatabaseServices.DBText;
using ZwEntityColor = ZwSoft.ZwCAD.Colors.Color;
using ZwLayerTable = ZwSoft.ZwCAD.DatabaseServices.LayerTable;
using ZwLayerTableRecord = ZwSoft.ZwCAD.DatabaseServices.LayerTableRecord;
using ZwOpenMode = ZwSoft.ZwCAD.DatabaseServices.OpenMode;
using ZwPolyline = ZwSoft.ZwCAD.DatabaseServices.Polyline;
using ZwTextHorizontalMode = ZwSoft.ZwCAD.DatabaseServices.TextHorizontalMode;
using ZwTextVerticalMode = ZwSoft.ZwCAD.DatabaseServices.TextVerticalMode;
using ZwTransaction = ZwSoft.ZwCAD.DatabaseServices.Transaction;

namespace Bribevo.Host.ZWCAD
{
    internal sealed class ZwCadSmartStairService
    {
        /// <summary>
        /// Static, so every service instance shares one dialog; it is rebuilt only when missing or
        /// disposed.
        /// </summary>
        private static ZwCadSmartStairDialog _dialog;
        private readonly ZwCadHostEnvironment _environment;
        private readonly StairDataStore _store;

        public ZwCadSmartStairService(ZwCadHostEnvironment environment)
        {
            // A null environment is replaced with a new default one, so later calls never need a
            // null check.
            _environment = environment ?? new ZwCadHostEnvironment();
            _store = new StairDataStore();
        }

        /// <summary>
        /// Reloads items from disk on every call, so a panel that is already open shows the file's
        /// current contents. Show() opens it modeless, and a minimized window is restored before it
        /// is focused.
        /// </summary>
        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new ZwCadSmartStairDialog(this);
            }

            _dialog.LoadItems(LoadItems());
            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            if (_dialog.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                _dialog.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }

            _dialog.BringToFront();
            _dialog.Focus();
        }

        public List<StairItem> LoadItems()
        {
            return _store.Load();
        }

        public void SaveItems(List<StairItem> items)
        {
            _store.Save(items ?? new List<StairItem>());
        }

        public void ClearNextInsertPoint()
        {
            _store.SaveNextInsertPoint(null);
        }

        public CadPoint GetNextInsertPoint()
        {
            return _store.LoadNextInsertPoint();
        }

        /// <summary>
        /// Supplies the same default values that Normalize uses as fallbacks. The number is always
        /// "LT-01"; AddDefaultItem replaces it with a unique one.
        /// </summary>
        public StairItem CreateDefaultItem()
        {
            return new StairItem
            {
                StairNo = "LT-01",
                StairType = "双跑楼梯",
                FloorHeight = 3600,
                StairWidth = 1100,
                TreadDepth = 260,
                RiserHeight = 150,
                LandingWidth = 1200,
                BeamWidth = 200,
                BeamHeight = 300,
                IsChecked = true,
                UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }

        /// <summary>
        /// Returns the normalized list with the new item added and saves it. Items with a blank
        /// number are dropped here, so the caller should replace its list with the result.
        /// </summary>
        public List<StairItem> AddDefaultItem(List<StairItem> items)
        {
            var merged = Normalize(items);
            var item = CreateDefaultItem();
            item.StairNo = BuildNextNo(merged);
            merged.Add(item);
            SaveItems(merged);
            return merged;
        }

        /// <summary>
        /// Returns the number of cards drawn, or 0 when nothing is checked or the point prompt
        /// returns null. Sorting is ordinal and case-insensitive, so "LT-10" comes before "LT-2".
        /// </summary>
        public int InsertCheckedDetails(List<StairItem> items)
        {
            var selected = Normalize(items)
                .Where(item => item.IsChecked && !string.IsNullOrWhiteSpace(item.StairNo))
                .OrderBy(item => item.StairNo, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (selected.Count == 0)
            {
                _environment.MessageService.WriteMessage("没有勾选可插入的楼梯。");
                return 0;
            }

            // The base point saved after the last insert is passed as the preferred point; it is
            // null when none is stored or the layout file can't be read.
            var preferredBasePoint = _store.LoadNextInsertPoint();
            var pickedPoint = _environment.DraftingService.PromptForPoint("请选择楼梯详图插入基点", preferredBasePoint);
            if (pickedPoint == null)
            {
                return 0;
            }

            // Z is forced to 0 because the cards are laid out in the XY plane.
            var basePoint = new ZwPoint3d(pickedPoint.X, pickedPoint.Y, 0);
            var insertedCount = StairRenderer.InsertDetails(selected, basePoint);
            _environment.MessageService.WriteMessage($"智慧楼梯详图插入完成，共 {insertedCount} 樘。");
            if (insertedCount > 0)
            {
                // Gets the same list and count that InsertDetails used, so the saved next point
                // matches the rows actually drawn. No point is saved when nothing was drawn, for
                // example when no document is active.
                var layoutResult = StairRenderer.CalculateLayoutResult(selected, basePoint, insertedCount);
                _store.SaveNextInsertPoint(new CadPoint(layoutResult.NextBasePoint.X, layoutResult.NextBasePoint.Y));
                _environment.MessageService.WriteMessage(
                    $"行数: {layoutResult.TotalRows}{Environment.NewLine}" +
                    $"总高: {Math.Round(layoutResult.TotalHeight).ToString("0", CultureInfo.InvariantCulture)}{Environment.NewLine}" +
                    $"建议下一基点: {Math.Round(layoutResult.NextBasePoint.X).ToString("0", CultureInfo.InvariantCulture)},{Math.Round(layoutResult.NextBasePoint.Y).ToString("0", CultureInfo.InvariantCulture)}");
            }

            return insertedCount;
        }

        /// <summary>
        /// Builds new StairItem copies and leaves the caller's objects unchanged. Null items and
        /// items with a blank number are dropped, while duplicate numbers are kept. Every dimension
        /// goes through Sanitize, and a blank UpdatedTime gets the current time.
        /// </summary>
        private static List<StairItem> Normalize(List<StairItem> items)
        {
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return (items ?? new List<StairItem>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.StairNo))
                .Select(item => new StairItem
                {
                    StairNo = (item.StairNo ?? string.Empty).Trim(),
                    StairType = string.IsNullOrWhiteSpace(item.StairType) ? "双跑楼梯" : item.StairType.Trim(),
                    FloorHeight = Sanitize(item.FloorHeight, 3600),
                    StairWidth = Sanitize(item.StairWidth, 1100),
                    TreadDepth = Sanitize(item.TreadDepth, 260),
                    RiserHeight = Sanitize(item.RiserHeight, 150),
                    LandingWidth = Sanitize(item.LandingWidth, 1200),
                    BeamWidth = Sanitize(item.BeamWidth, 200),
                    BeamHeight = Sanitize(item.BeamHeight, 300),
                    IsChecked = item.IsChecked,
                    UpdatedTime = string.IsNullOrWhiteSpace(item.UpdatedTime) ? now : item.UpdatedTime
                })
                .ToList();
        }

        /// <summary>
        /// Turns NaN, infinity, zero and negative values into the fallback. For example, a riser
        /// height of -5 becomes 150 and 0 becomes the given default.
        /// </summary>
        private static double Sanitize(double value, double fallback)
        {
            return double.IsNaN(value) || double.IsInfinity(value) || value <= 0 ? fallback : value;
        }

        /// <summary>
        /// Takes all digits in each number as one integer and returns the largest plus one,
        /// zero-padded to two places. For example, "LT-01" and "LT-07" give "LT-08", and "A2-10"
        /// counts as 210. An empty list gives "LT-01". Digit runs too large for an int are skipped.
        /// </summary>
        private static string BuildNextNo(List<StairItem> items)
        {
            var max = 0;
            foreach (var item in items)
            {
                var digits = new string((item.StairNo ?? string.Empty).Where(char.IsDigit).ToArray());
                if (int.TryParse(digits, out var value))
                {
                    max = Math.Max(max, value);
                }
            }

            return $"LT-{(max + 1).ToString("D2", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// The record serialized to the items JSON file under its property names. The renderer
        /// treats the dimension fields as drawing units.
        /// </summary>
        [DataContract]
        public sealed class StairItem
        {
            [DataMember]
            public string StairNo { get; set; } = string.Empty;

            [DataMember]
            public string StairType { get; set; } = "双跑楼梯";

            [DataMember]
            public double FloorHeight { get; set; }

            [DataMember]
            public double StairWidth { get; set; }

            [DataMember]
            public double TreadDepth { get; set; }

            [DataMember]
            public double RiserHeight { get; set; }

            [DataMember]
            public double LandingWidth { get; set; }

            [DataMember]
            public double BeamWidth { get; set; }

            [DataMember]
            public double BeamHeight { get; set; }

            [DataMember]
            public bool IsChecked { get; set; } = true;

            [DataMember]
            public string UpdatedTime { get; set; } = string.Empty;
        }

        /// <summary>
        /// Holds the two JSON files in the runtime data directory: one for the item list and one
        /// for the next insert point.
        /// </summary>
        private sealed class StairDataStore
        {
            private readonly string _path = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "smartstair-items.json");
            private readonly string _layoutPath = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "smartstair-layout.json");
            /// <summary>
            /// Set when the items file exists but could not be read; Save checks it before
            /// overwriting that file.
            /// </summary>
            private bool _loadFailed;

            public List<StairItem> Load()
            {
                try
                {
                    if (!File.Exists(_path))
                    {
                        return new List<StairItem>();
                    }

                    using (var stream = File.OpenRead(_path))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(List<StairItem>));
                        // Loaded items are normalized right away, so callers never see unsanitized
                        // values or blank numbers from the file.
                        var loaded = Normalize(serializer.ReadObject(stream) as List<StairItem> ?? new List<StairItem>());
                        _loadFailed = false;
                        return loaded;
                    }
                }
                catch
                {
                    // Any read or parse failure yields an empty list without a message. The next
                    // save first keeps a copy of the unread file.
                    _loadFailed = true;
                    return new List<StairItem>();
                }
            }

            /// <summary>
            /// File.Create truncates any existing file, and items are normalized again before
            /// writing, so the file only holds cleaned records.
            /// </summary>
            public void Save(List<StairItem> items)
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                if (_loadFailed && File.Exists(_path))
                {
                    // Overwrites any earlier ".bak" file, then clears the flag so the copy is made
                    // only once per failed load.
                    File.Copy(_path, _path + ".bak", true);
                    _loadFailed = false;
                }

                using (var stream = File.Create(_path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<StairItem>));
                    serializer.WriteObject(stream, Normalize(items ?? new List<StairItem>()));
                }
            }

            /// <summary>
            /// Returns null for a missing file, an unreadable file or a stored "no point" flag, so
            /// callers can't tell these cases apart.
            /// </summary>
            public CadPoint LoadNextInsertPoint()
            {
                try
                {
                    if (!File.Exists(_layoutPath))
                    {
                        return null;
                    }

                    using (var stream = File.OpenRead(_layoutPath))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(StairLayoutPreference));
                        var preference = serializer.ReadObject(stream) as StairLayoutPreference;
                        if (preference == null || !preference.HasNextInsertPoint)
                        {
                            return null;
                        }

                        return new CadPoint(preference.NextInsertPointX, preference.NextInsertPointY);
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// A null point is written as the flag false with coordinates 0,0. This keeps "no
            /// point" apart from a real point at the origin.
            /// </summary>
            public void SaveNextInsertPoint(CadPoint point)
            {
                var directory = Path.GetDirectoryName(_layoutPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (var stream = File.Create(_layoutPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(StairLayoutPreference));
                    serializer.WriteObject(stream, new StairLayoutPreference
                    {
                        HasNextInsertPoint = point != null,
                        NextInsertPointX = point?.X ?? 0,
                        NextInsertPointY = point?.Y ?? 0
                    });
                }
            }
        }

        /// <summary>
        /// Uses explicit camelCase member names, so the layout file's keys don't follow the
        /// property names.
        /// </summary>
        [DataContract]
        private sealed class StairLayoutPreference
        {
            [DataMember(Name = "hasNextInsertPoint")]
            public bool HasNextInsertPoint { get; set; }

            [DataMember(Name = "nextInsertPointX")]
            public double NextInsertPointX { get; set; }

            [DataMember(Name = "nextInsertPointY")]
            public double NextInsertPointY { get; set; }
        }

        /// <summary>
        /// Draws one card per item, left to right, in rows of at most MaxRowWidth. With a card
        /// width of 7200 and a gap of 900, cards start at offsets 0, 8100, 16200 and 24300. The
        /// next one, at 32400, would end at 39600, past 32000, so it wraps and each row holds four
        /// cards.
        /// </summary>
        private static class StairRenderer
        {
            private const string OutlineLayerName = "jz-楼梯";
            private const string TableLayerName = "jz-楼梯表格";
            /// <summary>
            /// These are ACI color indices, used both for new layers and for each entity.
            /// </summary>
            private const short OutlineColor = 142;
            private const short TableColor = 8;
            private const double CardWidth = 7200;
            private const double CardHeight = 5200;
            private const double HeaderHeight = 780;
            private const double InfoRowHeight = 420;
            private const double Padding = 420;
            private const double Gap = 900;
            private const double MaxRowWidth = 32000;
            private const double TextHeight = 180;
            private const double NextInsertGap = 1800;

            /// <summary>
            /// Returns 0 without drawing when there is no active document or the current space
            /// can't be opened as a block table record. In the second case the transaction is
            /// disposed without a commit.
            /// </summary>
            public static int InsertDetails(List<StairItem> items, ZwPoint3d basePoint)
            {
                var document = ZwApplication.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return 0;
                }

                var insertedCount = 0;
                // The document is locked because the call can come from the modeless dialog rather
                // than from a command.
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var space = transaction.GetObject(document.Database.CurrentSpaceId, ZwOpenMode.ForWrite) as ZwSoft.ZwCAD.DatabaseServices.BlockTableRecord;
                    if (space == null)
                    {
                        return 0;
                    }

                    // Both layers are created before any entity is given these layer names.
                    EnsureLayer(document.Database, transaction, OutlineLayerName, OutlineColor);
                    EnsureLayer(document.Database, transaction, TableLayerName, TableColor);

                    var currentX = basePoint.X;
                    var currentY = basePoint.Y;
                    double rowHeight = 0;
                    foreach (var item in items)
                    {
                        // The first card of a row never wraps, even when it alone is wider than
                        // MaxRowWidth. A wrap moves down by the row height plus the gap, which is
                        // 6100 because every card is CardHeight tall.
                        if (currentX > basePoint.X && currentX + CardWidth > basePoint.X + MaxRowWidth)
                        {
                            currentX = basePoint.X;
                            currentY -= rowHeight + Gap;
                            rowHeight = 0;
                        }

                        DrawCard(space, transaction, item, currentX, currentY);
                        currentX += CardWidth + Gap;
                        rowHeight = Math.Max(rowHeight, CardHeight);
                        insertedCount++;
                    }

                    transaction.Commit();
                }

                return insertedCount;
            }

            /// <summary>
            /// Repeats InsertDetails' placement without drawing, to measure the result. A negative
            /// countOverride means use items.Count. For 5 cards there are 2 rows, the lowest edge
            /// is 11300 below the base, and the next base point is 13100 below it. The width uses
            /// min(5, 4) = 4 columns: 4·7200 + 3·900 = 31500.
            /// </summary>
            public static InsertLayoutResult CalculateLayoutResult(List<StairItem> items, ZwPoint3d basePoint, int countOverride)
            {
                var insertedCount = countOverride >= 0 ? countOverride : items?.Count ?? 0;
                if (insertedCount <= 0)
                {
                    return new InsertLayoutResult(0, 0, 0, 0, basePoint);
                }

                var currentX = basePoint.X;
                var currentY = basePoint.Y;
                double rowHeight = 0;
                var totalRows = 1;
                var lastY = currentY;

                for (var index = 0; index < insertedCount; index++)
                {
                    if (currentX > basePoint.X && currentX + CardWidth > basePoint.X + MaxRowWidth)
                    {
                        currentX = basePoint.X;
                        currentY -= rowHeight + Gap;
                        rowHeight = 0;
                        totalRows += 1;
                    }

                    lastY = Math.Min(lastY, currentY - CardHeight);
                    currentX += CardWidth + Gap;
                    rowHeight = Math.Max(rowHeight, CardHeight);
                }

                // (32000 + 900) / (7200 + 900) = 4.07, which floors to 4 and agrees with the wrap
                // test in the loop.
                var actualPerRow = Math.Max(1, (int)Math.Floor((MaxRowWidth + Gap) / (CardWidth + Gap)));
                var columns = Math.Min(insertedCount, actualPerRow);
                var totalLayoutWidth = CardWidth * columns + Gap * Math.Max(0, columns - 1);
                var totalLayoutHeight = basePoint.Y - lastY;
                return new InsertLayoutResult(
                    insertedCount,
                    totalRows,
                    totalLayoutHeight,
                    totalLayoutWidth,
                    new ZwPoint3d(basePoint.X, lastY - NextInsertGap, 0));
            }

            /// <summary>
            /// Draws a 7200 × 5200 card. It has a 780-tall header with the number and type, and
            /// three 420-tall info rows at the bottom, split by lines at bottom+420, +840 and
            /// +1260. The stair diagram fills the space between them, inset by Padding.
            /// </summary>
            private static void DrawCard(ZwSoft.ZwCAD.DatabaseServices.BlockTableRecord space, ZwTransaction transaction, StairItem item, double left, double top)
            {
                var right = left + CardWidth;
                var bottom = top - CardHeight;

                DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);

                var headerBottom = top - HeaderHeight;
                var infoRowBottom = bottom + (InfoRowHeight * 3);
                DrawLine(space, transaction, new ZwPoint3d(left, headerBottom, 0), new ZwPoint3d(right, headerBottom, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new ZwPoint3d(left, infoRowBottom, 0), new ZwPoint3d(right, infoRowBottom, 0), TableLayerName, TableColor);

                var splitRowTop = bottom + (InfoRowHeight * 2);
                var splitRowMiddle = bottom + InfoRowHeight;
                DrawLine(space, transaction, new ZwPoint3d(left, splitRowTop, 0), new ZwPoint3d(right, splitRowTop, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new ZwPoint3d(left, splitRowMiddle, 0), new ZwPoint3d(right, splitRowMiddle, 0), TableLayerName, TableColor);

                const double tableTextHeight = 220;
                AddCenteredText(space, transaction, item.StairNo + "  " + item.StairType, (left + right) * 0.5, top - (HeaderHeight * 0.5), tableTextHeight, TableLayerName, TableColor);

                // Vertical dividers sit at left+900, +2600, +3500, +5200 and +6100. They form
                // label/value column pairs, and the text is centered between neighboring edges.
                var columnEdges = new[]
                {
                    left + Gap,
                    left + 2600,
                    left + 3500,
                    left + CardHeight,
                    left + 6100
                };
                foreach (var edge in columnEdges)
                {
                    DrawLine(space, transaction, new ZwPoint3d(edge, bottom, 0), new ZwPoint3d(edge, infoRowBottom, 0), TableLayerName, TableColor);
                }

                // 1050, 630 and 210 above the bottom are the vertical centers of the top, middle
                // and bottom info rows.
                AddCenteredText(space, transaction, "层高", Mid(left, columnEdges[0]), bottom + 1050, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.FloorHeight.ToString("0", CultureInfo.InvariantCulture), Mid(columnEdges[0], columnEdges[1]), bottom + 1050, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "梯宽", Mid(columnEdges[1], columnEdges[2]), bottom + 1050, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.StairWidth.ToString("0", CultureInfo.InvariantCulture), Mid(columnEdges[2], columnEdges[3]), bottom + 1050, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "平台宽", Mid(columnEdges[3], columnEdges[4]), bottom + 1050, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.LandingWidth.ToString("0", CultureInfo.InvariantCulture), Mid(columnEdges[4], right), bottom + 1050, TextHeight, TableLayerName, TableColor);

                AddCenteredText(space, transaction, "踏步宽", Mid(left, columnEdges[0]), bottom + 630, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.TreadDepth.ToString("0", CultureInfo.InvariantCulture), Mid(columnEdges[0], columnEdges[1]), bottom + 630, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "踏步高", Mid(columnEdges[1], columnEdges[2]), bottom + 630, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.RiserHeight.ToString("0", CultureInfo.InvariantCulture), Mid(columnEdges[2], columnEdges[3]), bottom + 630, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "梁宽", Mid(columnEdges[3], columnEdges[4]), bottom + 630, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.BeamWidth.ToString("0", CultureInfo.InvariantCulture), Mid(columnEdges[4], right), bottom + 630, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "梁高", Mid(left, columnEdges[0]), bottom + 210, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, item.BeamHeight.ToString("0", CultureInfo.InvariantCulture), Mid(columnEdges[0], columnEdges[1]), bottom + 210, TextHeight, TableLayerName, TableColor);
                AddCenteredText(space, transaction, "步数", Mid(columnEdges[1], columnEdges[2]), bottom + 210, TextHeight, TableLayerName, TableColor);

                var stepCount = ComputeStepCount(item);
                AddCenteredText(space, transaction, stepCount.ToString(CultureInfo.InvariantCulture), Mid(columnEdges[2], columnEdges[3]), bottom + 210, TextHeight, TableLayerName, TableColor);

                var diagramLeft = left + Padding;
                var diagramBottom = infoRowBottom + Padding;
                var diagramRight = right - Padding;
                var diagramTop = headerBottom - Padding;
                DrawStairDiagram(space, transaction, item, diagramLeft, diagramBottom, diagramRight, diagramTop);
            }

            /// <summary>
            /// Draws two flights of stairs from the bottom left, with the landing between them,
            /// above a beam band of height BeamHeight. With defaults the box is 6360 × 2320, giving
            /// 24 steps with 12 per flight. Each flight is (6360 − 1200)/2 = 2580 long, treads are
            /// 215 wide, and risers are (2320 − 300)/24 ≈ 84.2 tall.
            /// </summary>
            private static void DrawStairDiagram(ZwSoft.ZwCAD.DatabaseServices.BlockTableRecord space, ZwTransaction transaction, StairItem item, double left, double bottom, double right, double top)
            {
                DrawRectangle(space, transaction, left, bottom, right, top, OutlineLayerName, OutlineColor);

                // At least 4 steps and 2 per flight are used, so a very low floor height still
                // draws two visible flights.
                var totalSteps = Math.Max(ComputeStepCount(item), 4);
                var stepsPerFlight = Math.Max(totalSteps / 2, 2);
                var flightLength = (right - left - item.LandingWidth) * 0.5;
                var treadLength = flightLength / stepsPerFlight;
                var riserLength = (top - bottom - item.BeamHeight) / totalSteps;
                var landingLeft = left + flightLength;
                var landingRight = landingLeft + item.LandingWidth;
                var baseY = bottom + item.BeamHeight;

                DrawLine(space, transaction, new ZwPoint3d(left, baseY, 0), new ZwPoint3d(right, baseY, 0), OutlineLayerName, OutlineColor);

                var currentX = left;
                var currentY = baseY;
                for (var index = 0; index < stepsPerFlight; index++)
                {
                    DrawLine(space, transaction, new ZwPoint3d(currentX, currentY, 0), new ZwPoint3d(currentX + treadLength, currentY, 0), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new ZwPoint3d(currentX + treadLength, currentY, 0), new ZwPoint3d(currentX + treadLength, currentY + riserLength, 0), OutlineLayerName, OutlineColor);
                    currentX += treadLength;
                    currentY += riserLength;
                }

                DrawLine(space, transaction, new ZwPoint3d(landingLeft, currentY, 0), new ZwPoint3d(landingRight, currentY, 0), OutlineLayerName, OutlineColor);

                currentX = landingRight;
                for (var index = 0; index < stepsPerFlight; index++)
                {
                    DrawLine(space, transaction, new ZwPoint3d(currentX, currentY, 0), new ZwPoint3d(currentX + treadLength, currentY, 0), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new ZwPoint3d(currentX + treadLength, currentY, 0), new ZwPoint3d(currentX + treadLength, currentY + riserLength, 0), OutlineLayerName, OutlineColor);
                    currentX += treadLength;
                    currentY += riserLength;
                }

                DrawLine(space, transaction, new ZwPoint3d(left, bottom, 0), new ZwPoint3d(left, baseY, 0), OutlineLayerName, OutlineColor);
                // The right edge rises by riserLength times totalSteps. This matches the top of
                // the last step only when totalSteps is even, because an odd count gives each
                // flight totalSteps/2 steps.
                DrawLine(space, transaction, new ZwPoint3d(right, bottom, 0), new ZwPoint3d(right, baseY + riserLength * totalSteps, 0), OutlineLayerName, OutlineColor);
            }

            /// <summary>
            /// FloorHeight divided by RiserHeight, rounded half away from zero, with a result of at
            /// least 1. For example, 3600/150 gives 24 and 3600/160 = 22.5 gives 23. The divisor is
            /// kept at 1 or more.
            /// </summary>
            private static int ComputeStepCount(StairItem item)
            {
                return Math.Max((int)Math.Round(item.FloorHeight / Math.Max(item.RiserHeight, 1), MidpointRounding.AwayFromZero), 1);
            }

            private static double Mid(double left, double right)
            {
                return (left + right) * 0.5;
            }

            private static void DrawRectangle(ZwSoft.ZwCAD.DatabaseServices.BlockTableRecord space, ZwTransaction transaction, double left, double bottom, double right, double top, string layerName, short colorIndex)
            {
                var polyline = new ZwPolyline();
                polyline.AddVertexAt(0, new ZwPoint2d(left, bottom), 0, 0, 0);
                polyline.AddVertexAt(1, new ZwPoint2d(right, bottom), 0, 0, 0);
                polyline.AddVertexAt(2, new ZwPoint2d(right, top), 0, 0, 0);
                polyline.AddVertexAt(3, new ZwPoint2d(left, top), 0, 0, 0);
                polyline.Closed = true;
                polyline.Layer = layerName;
                polyline.Color = ZwEntityColor.FromColorIndex(ZwColorMethod.ByAci, colorIndex);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            /// <summary>
            /// Each segment is a two-vertex polyline with the given layer and ACI color, appended
            /// to the current space.
            /// </summary>
            private static void DrawLine(ZwSoft.ZwCAD.DatabaseServices.BlockTableRecord space, ZwTransaction transaction, ZwPoint3d start, ZwPoint3d end, string layerName, short colorIndex)
            {
                var polyline = new ZwPolyline();
                polyline.AddVertexAt(0, new ZwPoint2d(start.X, start.Y), 0, 0, 0);
                polyline.AddVertexAt(1, new ZwPoint2d(end.X, end.Y), 0, 0, 0);
                polyline.Layer = layerName;
                polyline.Color = ZwEntityColor.FromColorIndex(ZwColorMethod.ByAci, colorIndex);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            /// <summary>
            /// With centered horizontal and middle vertical modes, the text is placed by
            /// AlignmentPoint. AdjustAlignment recomputes its geometry, so it runs after the text
            /// has been added to the database.
            /// </summary>
            private static void AddCenteredText(ZwSoft.ZwCAD.DatabaseServices.BlockTableRecord space, ZwTransaction transaction, string text, double centerX, double centerY, double height, string layerName, short colorIndex)
            {
                var entity = new ZwDBText
                {
                    TextString = text ?? string.Empty,
                    Height = height,
                    Layer = layerName,
                    Color = ZwEntityColor.FromColorIndex(ZwColorMethod.ByAci, colorIndex),
                    HorizontalMode = ZwTextHorizontalMode.TextCenter,
                    VerticalMode = ZwTextVerticalMode.TextVerticalMid,
                    AlignmentPoint = new ZwPoint3d(centerX, centerY, 0)
                };

                space.AppendEntity(entity);
                transaction.AddNewlyCreatedDBObject(entity, true);
                entity.AdjustAlignment(space.Database);
            }

            /// <summary>
            /// The table is opened for read and upgraded only when the layer must be added. An
            /// existing layer keeps its own color.
            /// </summary>
            private static void EnsureLayer(ZwSoft.ZwCAD.DatabaseServices.Database database, ZwTransaction transaction, string layerName, short colorIndex)
            {
                var layerTable = transaction.GetObject(database.LayerTableId, ZwOpenMode.ForRead) as ZwLayerTable;
                if (layerTable == null || layerTable.Has(layerName))
                {
                    return;
                }

                layerTable.UpgradeOpen();
                var layer = new ZwLayerTableRecord
                {
                    Name = layerName,
                    Color = ZwEntityColor.FromColorIndex(ZwColorMethod.ByAci, colorIndex)
                };
                layerTable.Add(layer);
                transaction.AddNewlyCreatedDBObject(layer, true);
            }

            /// <summary>
            /// Count is the number of cards. Height runs from the base point's Y down to the lowest
            /// card edge, and width is the widest possible row. NextBasePoint sits NextInsertGap
            /// below that edge, at the base's X.
            /// </summary>
            public sealed class InsertLayoutResult
            {
                public InsertLayoutResult(int count, int totalRows, double totalHeight, double totalWidth, ZwPoint3d nextBasePoint)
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
                public ZwPoint3d NextBasePoint { get; }
            }
        }
    }
}
