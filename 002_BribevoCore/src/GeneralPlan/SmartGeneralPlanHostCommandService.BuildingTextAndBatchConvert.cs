/*
 * Matches CAD text labels to building outlines and parses building data from them. It also saves
 * or draws batch-convert results and opens the summary and economic-indicator panels.
 * FindBestTextForEntity picks or merges the label for one outline, and RemoveMatchedTextInfos
 * takes those texts out of the shared pool so the next outline cannot reuse them.
 * ParseBuildingEntryFromText turns a label into a building entry whose set fields
 * ApplyPrefillRecord can copy onto another entry. Batch rows are written to the marked-entity,
 * building-entry and batch-group stores, or drawn as a two-column table at a picked point. Each
 * panel is kept in a field and reused until disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.GeneralPlan
{
    /// <summary>
    /// 智能总图宿主独立命令入口。
    /// 职责：为总图宿主会话提供当前图纸可执行的框选和标记能力。
    /// 项目：Bribevo.Core
    /// </summary>
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Picks the label for one outline entity. It first takes every text whose center lies
        /// inside the entity's extents grown by 120 units on each side, and merges all such hits
        /// into one label read top row first, then left to right. If there are none, it widens the
        /// margin and returns only the single text whose center is nearest the entity's center.
        /// Returns null for a null entity, a null or empty list, or an entity without extents.
        /// </summary>
        private static CadSelectedEntityInfo FindBestTextForEntity(
            CadSelectedEntityInfo entity,
            IReadOnlyList<CadSelectedEntityInfo> availableTexts)
        {
            if (entity == null || availableTexts == null || availableTexts.Count == 0 || !HasSelectedEntityExtents(entity))
            {
                return null;
            }

            // The box is built through a marked-entity record so the existing
            // GeneralPlanBoundingBox.From conversion can be reused.
            GeneralPlanBoundingBox box = GeneralPlanBoundingBox.From(new GeneralPlanMarkedEntityRecord
            {
                MinX = entity.MinPoint.X,
                MinY = entity.MinPoint.Y,
                MaxX = entity.MaxPoint.X,
                MaxY = entity.MaxPoint.Y
            });

            List<CadSelectedEntityInfo> directMatches = availableTexts
                .Where(item => HasSelectedEntityExtents(item) && IsCenterInsideBox(item, box, 120d))
                .OrderByDescending(item => GetCenter(item).Y)
                .ThenBy(item => GetCenter(item).X)
                .ToList();

            if (directMatches.Count > 0)
            {
                return MergeTextInfos(directMatches);
            }

            // Fallback margin example: a 4000 by 2000 box gives max(4000, 2000) * 0.45 + 800 =
            // 2600 units. The floors of 1 keep a degenerate box from getting a zero base, so the
            // margin is never below 800.45.
            double width = Math.Max(1d, box.MaxX - box.MinX);
            double height = Math.Max(1d, box.MaxY - box.MinY);
            double tolerance = Math.Max(width, height) * 0.45d + 800d;

            // Unlike the direct pass, this returns one unmerged text. Ties in distance keep their
            // list order because OrderBy is stable.
            return availableTexts
                .Where(item => HasSelectedEntityExtents(item) && IsCenterInsideBox(item, box, tolerance))
                .OrderBy(item => DistanceSquared(GetCenter(entity), GetCenter(item)))
                .FirstOrDefault();
        }

        /// <summary>
        /// Combines text pieces into one synthetic entry. Pieces with blank content are dropped,
        /// and the rest are ordered by descending center Y, then ascending X. Their trimmed
        /// contents are joined with no separator, handles are joined with '|', and the extents
        /// become the union. The layer comes from the first piece, and the type becomes "TextGroup"
        /// when there is more than one piece. For example, "1#车间" placed above "3F" becomes
        /// "1#车间3F". Returns null when no piece has content.
        /// </summary>
        private static CadSelectedEntityInfo MergeTextInfos(IReadOnlyList<CadSelectedEntityInfo> texts)
        {
            List<CadSelectedEntityInfo> ordered = (texts ?? Array.Empty<CadSelectedEntityInfo>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.TextContent))
                .OrderByDescending(item => GetCenter(item).Y)
                .ThenBy(item => GetCenter(item).X)
                .ToList();

            if (ordered.Count == 0)
            {
                return null;
            }

            return new CadSelectedEntityInfo
            {
                LayerName = ordered[0].LayerName,
                Handle = string.Join("|", ordered.Select(item => item.Handle).Where(item => !string.IsNullOrWhiteSpace(item))),
                EntityType = ordered.Count == 1 ? ordered[0].EntityType : "TextGroup",
                TextContent = string.Concat(ordered.Select(item => (item.TextContent ?? string.Empty).Trim())),
                MinPoint = new CadPoint(ordered.Min(item => item.MinPoint.X), ordered.Min(item => item.MinPoint.Y)),
                MaxPoint = new CadPoint(ordered.Max(item => item.MaxPoint.X), ordered.Max(item => item.MaxPoint.Y))
            };
        }

        /// <summary>
        /// Removes the texts consumed by a match so later entities cannot pick them again. A merged
        /// entry carries '|'-joined handles, so every list item whose handle equals any of them
        /// (ignoring case) is removed. With no handles, only the matched object itself is removed
        /// via List.Remove.
        /// </summary>
        private static void RemoveMatchedTextInfos(List<CadSelectedEntityInfo> availableTexts, CadSelectedEntityInfo matchedText)
        {
            if (availableTexts == null || availableTexts.Count == 0 || matchedText == null)
            {
                return;
            }

            string[] handles = (matchedText.Handle ?? string.Empty)
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (handles.Length == 0)
            {
                availableTexts.Remove(matchedText);
                return;
            }

            availableTexts.RemoveAll(item => handles.Contains(item.Handle ?? string.Empty, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Overlays prefill onto target, copying only values that count as set: nonblank strings
        /// (trimmed), positive counts and heights, and standard-floor bounds of zero or more. Unset
        /// prefill fields leave the target's current values untouched.
        /// </summary>
        private static void ApplyPrefillRecord(
            GeneralPlanBuildingEntryRecord target,
            GeneralPlanBuildingEntryRecord prefill)
        {
            if (target == null || prefill == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(prefill.BuildingName))
            {
                target.BuildingName = prefill.BuildingName.Trim();
            }

            if (prefill.FloorCount > 0)
            {
                target.FloorCount = prefill.FloorCount;
            }

            if (prefill.FirstFloorHeight > 0d)
            {
                target.FirstFloorHeight = prefill.FirstFloorHeight;
            }

            // Zero passes here, matching the 0/0 standard-floor range that
            // ParseBuildingEntryFromText writes for a single-storey label.
            if (prefill.StandardFloorStart >= 0)
            {
                target.StandardFloorStart = prefill.StandardFloorStart;
            }

            if (prefill.StandardFloorEnd >= 0)
            {
                target.StandardFloorEnd = prefill.StandardFloorEnd;
            }

            if (prefill.StandardFloorHeight > 0d)
            {
                target.StandardFloorHeight = prefill.StandardFloorHeight;
            }

            if (prefill.RoofHeight > 0d)
            {
                target.RoofHeight = prefill.RoofHeight;
            }

            if (!string.IsNullOrWhiteSpace(prefill.FireCategory))
            {
                target.FireCategory = prefill.FireCategory.Trim();
            }

            if (!string.IsNullOrWhiteSpace(prefill.FireResistanceLevel))
            {
                target.FireResistanceLevel = prefill.FireResistanceLevel.Trim();
            }

            if (prefill.H1 > 0d)
            {
                target.H1 = prefill.H1;
            }

            if (prefill.H2 > 0d)
            {
                target.H2 = prefill.H2;
            }
        }

        /// <summary>
        /// Parses a label into a building entry. The fire resistance level starts as "二级", even
        /// when the text is empty. The floor count comes from the first "&lt;digits&gt;F"
        /// (lower-case or full-width F also match), and H1/H2 come from ExtractHeightValue. The
        /// name is the text before the earliest floor or H marker, and the fire category is
        /// resolved last. Example: "3#仓库丙类4FH1=12.5" gives 4 floors, standard floors 2 to 4, H1
        /// 12.5, name "3#仓库丙类" and category "丙类仓库".
        /// </summary>
        private static GeneralPlanBuildingEntryRecord ParseBuildingEntryFromText(CadSelectedEntityInfo textInfo)
        {
            string normalized = NormalizeGeneralPlanText(textInfo?.TextContent);
            GeneralPlanBuildingEntryRecord record = new GeneralPlanBuildingEntryRecord
            {
                FireResistanceLevel = "二级"
            };

            if (string.IsNullOrWhiteSpace(normalized))
            {
                return record;
            }

            // Only the first floor marker counts. A parsed value of 0 leaves FloorCount and the
            // standard-floor range unset.
            Match floorMatch = Regex.Match(normalized, @"(?<count>\d+)\s*[FfＦ]");
            if (floorMatch.Success && int.TryParse(floorMatch.Groups["count"].Value, out int floorCount) && floorCount > 0)
            {
                record.FloorCount = floorCount;
                if (floorCount <= 1)
                {
                    record.StandardFloorStart = 0;
                    record.StandardFloorEnd = 0;
                }
                else
                {
                    record.StandardFloorStart = 2;
                    record.StandardFloorEnd = floorCount;
                }
            }

            record.H1 = ExtractHeightValue(normalized, "H1");
            record.H2 = ExtractHeightValue(normalized, "H2");

            // nameEnd starts at the full length and the loop keeps the smallest marker index, so
            // text with no markers becomes the whole name.
            int nameEnd = normalized.Length;
            foreach (Match markerMatch in Regex.Matches(normalized, @"\d+\s*[FfＦ]|H\s*1\s*[:=：]|H\s*2\s*[:=：]"))
            {
                if (markerMatch.Index < nameEnd)
                {
                    nameEnd = markerMatch.Index;
                }
            }

            string buildingName = NormalizeBuildingName(normalized.Substring(0, Math.Max(0, nameEnd)));
            // When the text opens with a marker, such as "5F…", the prefix is empty and the whole
            // normalized text is used as the name instead.
            if (string.IsNullOrWhiteSpace(buildingName))
            {
                buildingName = NormalizeBuildingName(normalized);
            }

            record.BuildingName = buildingName;
            record.FireCategory = ResolveFireCategoryFromText(normalized, buildingName, record.FloorCount);

            return record;
        }

        /// <summary>
        /// Removes the two-character \P sequence (an MText paragraph break), line breaks, and ASCII
        /// and full-width spaces. Labels split over lines then read as one string, and markers such
        /// as "4 F" become "4F".
        /// </summary>
        private static string NormalizeGeneralPlanText(string text)
        {
            return (text ?? string.Empty)
                .Replace("\\P", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Replace(" ", string.Empty)
                .Replace("　", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Turns full-width parentheses into ASCII ones, trims, and strips a trailing run of
        /// commas, semicolons or enumeration marks. For example, "2#车间（一），" becomes "2#车间(一)".
        /// </summary>
        private static string NormalizeBuildingName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Regex.Replace(
                    text.Replace("（", "(").Replace("）", ")").Trim(),
                    @"[，,;；、]+$",
                    string.Empty)
                .Trim();
        }

        /// <summary>
        /// Reads the number after "&lt;tag&gt;" followed by ':', '=' or '：', ignoring case, so
        /// "h2：8.4" gives 8.4. The tag becomes part of the regex pattern, so it should be a plain
        /// literal such as "H1". Returns 0 when the tag is absent or the number does not parse, and
        /// ApplyPrefillRecord's positive-value checks then treat the height as not given.
        /// </summary>
        private static double ExtractHeightValue(string rawText, string tagName)
        {
            if (string.IsNullOrWhiteSpace(rawText) || string.IsNullOrWhiteSpace(tagName))
            {
                return 0d;
            }

            Match match = Regex.Match(
                rawText,
                tagName + @"\s*[:=：]\s*(?<value>-?\d+(?:\.\d+)?)",
                RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return 0d;
            }

            return double.TryParse(match.Groups["value"].Value, out double value)
                ? value
                : 0d;
        }

        /// <summary>
        /// Resolves the category in order. First, any known category appearing anywhere in name
        /// plus text wins. Next, a "&lt;甲…戊&gt;类" letter is combined with a type taken from the
        /// name, checked in this order: 车间 or prefix "10", 仓库 or "20", 液体罐, 堆场. Next, a name
        /// starting with "40" gives a civil category by floor count. Otherwise the result is empty.
        /// "高层民用建筑" is returned only when it appears literally.
        /// </summary>
        private static string ResolveFireCategoryFromText(string rawText, string buildingName, int floorCount)
        {
            string[] knownCategories = new[]
            {
                "甲类车间", "乙类车间", "丙类车间", "丁类车间", "戊类车间",
                "甲类仓库", "乙类仓库", "丙类仓库", "丁类仓库", "戊类仓库",
                "甲类液体罐", "乙类液体罐", "丙类液体罐", "丁类液体罐", "戊类液体罐",
                "甲类固体堆场", "乙类固体堆场", "丙类固体堆场", "丁类固体堆场", "戊类固体堆场",
                "单层民用建筑", "多层民用建筑", "高层民用建筑"
            };

            // The name comes first, so a 类 letter found in the name wins the regex match over one
            // elsewhere in the text.
            string merged = (buildingName ?? string.Empty) + (rawText ?? string.Empty);
            // Priority follows array order, not position in the text: text containing both "乙类仓库"
            // and "甲类车间" yields "甲类车间".
            string exact = knownCategories.FirstOrDefault(item => merged.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }

            Match kindMatch = Regex.Match(merged, @"(?<kind>[甲乙丙丁戊])类");
            string kind = kindMatch.Success ? kindMatch.Groups["kind"].Value : string.Empty;
            if (!string.IsNullOrWhiteSpace(kind))
            {
                if ((buildingName ?? string.Empty).Contains("车间") || (buildingName ?? string.Empty).StartsWith("10", StringComparison.OrdinalIgnoreCase))
                {
                    return kind + "类车间";
                }

                if ((buildingName ?? string.Empty).Contains("仓库") || (buildingName ?? string.Empty).StartsWith("20", StringComparison.OrdinalIgnoreCase))
                {
                    return kind + "类仓库";
                }

                if ((buildingName ?? string.Empty).Contains("液体罐"))
                {
                    return kind + "类液体罐";
                }

                if ((buildingName ?? string.Empty).Contains("堆场"))
                {
                    return kind + "类固体堆场";
                }
            }

            if ((buildingName ?? string.Empty).StartsWith("40", StringComparison.OrdinalIgnoreCase))
            {
                // A floor count of 0, meaning no floor marker was parsed, also lands here and
                // gives "单层民用建筑".
                if (floorCount <= 1)
                {
                    return "单层民用建筑";
                }

                return "多层民用建筑";
            }

            return string.Empty;
        }

        /// <summary>
        /// Persists every batch row that has a display name; blank-name rows are skipped in all
        /// three stores. Each row upserts a marked-entity record keyed by display name. It then
        /// overwrites the building entry's name and fire category, keeping the other loaded fields,
        /// and saves it. Finally it adds one group record with Count 1. The collected groups then
        /// replace this drawing's batch groups in one call, and the message reports how many rows
        /// were saved.
        /// </summary>
        private void ConfirmBatchConvertItems(IReadOnlyList<GeneralPlanBatchRecognitionItem> items)
        {
            string drawingKey = BuildDrawingKey();
            List<GeneralPlanBatchGroupRecord> groupRecords = new List<GeneralPlanBatchGroupRecord>();

            foreach (GeneralPlanBatchRecognitionItem item in items ?? Array.Empty<GeneralPlanBatchRecognitionItem>())
            {
                if (string.IsNullOrWhiteSpace(item.DisplayName))
                {
                    continue;
                }

                _markedEntityStore.AddOrReplaceByDisplayName(new GeneralPlanMarkedEntityRecord
                {
                    DrawingKey = drawingKey,
                    LayerName = item.LayerName,
                    DisplayName = item.DisplayName.Trim(),
                    Category = "批量转换-" + ResolveRefinedCategory(item.LayerName),
                    EntityHandle = item.EntityHandle,
                    EntityType = item.EntityType,
                    MinX = item.MinX,
                    MinY = item.MinY,
                    MaxX = item.MaxX,
                    MaxY = item.MaxY,
                    HasExtents = item.HasExtents,
                    OutlinePoints = CloneCadPoints(item.OutlinePoints),
                    IsClosedOutline = item.IsClosedOutline,
                    MarkedAt = DateTime.Now
                });

                // The lookup uses the trimmed name, the same value stored as DisplayName on the
                // marked record above.
                GeneralPlanBuildingEntryRecord buildingRecord = _buildingEntryStore.LoadByDrawingAndName(drawingKey, item.DisplayName.Trim());
                buildingRecord.DrawingKey = drawingKey;
                buildingRecord.BuildingName = item.DisplayName.Trim();
                // The row's fire category replaces the stored one even when it is blank, unlike
                // ApplyPrefillRecord, which skips blanks.
                buildingRecord.FireCategory = (item.FireCategory ?? string.Empty).Trim();
                buildingRecord.UpdatedAt = DateTime.Now;
                _buildingEntryStore.Save(buildingRecord);

                groupRecords.Add(new GeneralPlanBatchGroupRecord
                {
                    DrawingKey = drawingKey,
                    LayerName = item.LayerName,
                    Category = "批量转换-" + ResolveRefinedCategory(item.LayerName),
                    EntityType = item.EntityType,
                    Count = 1,
                    SampleNames = new List<string> { item.DisplayName.Trim() },
                    Handles = new List<string> { item.EntityHandle },
                    UpdatedAt = DateTime.Now
                });
            }

            // The drawing's groups are replaced once, after the loop, with the full list built
            // from this batch.
            _batchGroupStore.ReplaceDrawingGroups(drawingKey, groupRecords);
            _environment.MessageService.WriteMessage("批量转换入库完成，共保存 " + groupRecords.Count.ToString() + " 条记录。");
        }

        /// <summary>
        /// Uses the same blank-name filter as ConfirmBatchConvertItems, so the table lists the rows
        /// that would be saved. A null point from the prompt is treated as a cancel. The layer is
        /// ensured before drawing so the table entities can be placed on it.
        /// </summary>
        private void InsertBatchConvertItemsIntoCad(IReadOnlyList<GeneralPlanBatchRecognitionItem> items)
        {
            List<GeneralPlanBatchRecognitionItem> rows = (items ?? Array.Empty<GeneralPlanBatchRecognitionItem>())
                .Where(item => !string.IsNullOrWhiteSpace(item.DisplayName))
                .ToList();

            if (rows.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前没有可插入 CAD 的批量转换表数据。");
                return;
            }

            CadPoint insertionPoint = _environment.DraftingService.PromptForPoint("请选择批量转换表插入点:");
            if (insertionPoint == null)
            {
                _environment.MessageService.WriteMessage("批量转换表插入已取消。");
                return;
            }

            _environment.LayerService.EnsureLayer(new CadLayerDefinition(BatchConvertTableLayerName, 2));
            DrawBatchConvertTable(insertionPoint, rows);
            _environment.MessageService.WriteMessage("批量转换表已插入 CAD。");
        }

        /// <summary>
        /// Draws a grid downward and rightward from the insertion point as its top-left corner. Row
        /// 0 holds the headers and each item gets one row below, each row 900 units tall, with two
        /// columns 6000 units wide. Each cell is a closed four-point polyline plus text centered in
        /// it. Example: 3 items give 4 rows spanning Y down to Y - 3600 and X across to X + 12000.
        /// </summary>
        private void DrawBatchConvertTable(CadPoint insertionPoint, IReadOnlyList<GeneralPlanBatchRecognitionItem> rows)
        {
            double originX = insertionPoint.X;
            double originY = insertionPoint.Y;
            double[] columnWidths = new[] { 6000d, 6000d };
            string[] headers = new[] { "建筑物名字", "火灾危险类别" };

            // The loop runs to rows.Count inclusive because row 0 is the header, which is also why
            // items are read at row - 1.
            for (int row = 0; row <= rows.Count; row++)
            {
                double top = originY - row * 900d;
                double bottom = top - 900d;
                double left = originX;

                for (int col = 0; col < columnWidths.Length; col++)
                {
                    double right = left + columnWidths[col];

                    _environment.DraftingService.DrawPolyline(new[]
                    {
                        new CadPoint(left, top),
                        new CadPoint(right, top),
                        new CadPoint(right, bottom),
                        new CadPoint(left, bottom)
                    }, true, BatchConvertTableLayerName, 2);

                    string text = row == 0
                        ? headers[col]
                        : (col == 0 ? rows[row - 1].DisplayName : rows[row - 1].FireCategory);

                    _environment.DraftingService.DrawText(
                        text,
                        new CadPoint((left + right) / 2d, (top + bottom) / 2d),
                        320d,
                        BatchConvertTableLayerName,
                        2,
                        CadTextAlignment.Center);

                    // Each column starts at the previous column's right edge.
                    left = right;
                }
            }
        }

        /// <summary>
        /// Takes the midpoint of the min/max corners. A missing corner counts as (0, 0), which
        /// pulls the center toward the origin. FindBestTextForEntity passes only texts that pass
        /// HasSelectedEntityExtents.
        /// </summary>
        private static CadPoint GetCenter(CadSelectedEntityInfo info)
        {
            double x = ((info.MinPoint?.X ?? 0d) + (info.MaxPoint?.X ?? 0d)) / 2d;
            double y = ((info.MinPoint?.Y ?? 0d) + (info.MaxPoint?.Y ?? 0d)) / 2d;
            return new CadPoint(x, y);
        }

        /// <summary>
        /// An inclusive bounds test against the box grown by tolerance on every side. A box
        /// spanning X 0 to 1000 with tolerance 120 accepts center X from -120 to 1120.
        /// </summary>
        private static bool IsCenterInsideBox(CadSelectedEntityInfo info, GeneralPlanBoundingBox box, double tolerance)
        {
            CadPoint center = GetCenter(info);
            return center.X >= box.MinX - tolerance &&
                   center.X <= box.MaxX + tolerance &&
                   center.Y >= box.MinY - tolerance &&
                   center.Y <= box.MaxY + tolerance;
        }

        /// <summary>
        /// The squared distance keeps the same order as the true distance without a square root,
        /// which is all the nearest-text sort needs. A null point counts as the origin.
        /// </summary>
        private static double DistanceSquared(CadPoint left, CadPoint right)
        {
            double dx = (left?.X ?? 0d) - (right?.X ?? 0d);
            double dy = (left?.Y ?? 0d) - (right?.Y ?? 0d);
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// 弹出智能总图标记汇总确认面板。
        /// </summary>
        public void ShowMarkSummary()
        {
            // This load only tests for emptiness; BuildMarkSummaryItems loads the records again
            // itself.
            string drawingKey = BuildDrawingKey();
            IReadOnlyList<GeneralPlanMarkedEntityRecord> sourceRecords = LoadCanonicalMarkedRecords(drawingKey, true);
            if (sourceRecords.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸暂无标记记录。");
                return;
            }

            List<GeneralPlanMarkSummaryItem> items = BuildMarkSummaryItems();

            if (items.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸暂无可汇总的标记数据。");
                return;
            }

            // One panel instance is reused across calls and rebuilt only when it was never created
            // or has been disposed. Its confirm and insert actions are routed back to
            // ConfirmMarkSummaryItems and InsertMarkSummaryItemsIntoCad.
            if (_markSummaryDialog == null || _markSummaryDialog.IsDisposed)
            {
                _markSummaryDialog = new Ui.SmartGeneralPlanMarkSummaryDialog(
                    ConfirmMarkSummaryItems,
                    InsertMarkSummaryItemsIntoCad);
            }

            // Items are rebuilt on every call, so an already open panel is refreshed with current
            // data. Show runs only when the panel is hidden, and the panel is then raised and
            // focused.
            _markSummaryDialog.LoadItems(items);
            if (!_markSummaryDialog.Visible)
            {
                _markSummaryDialog.Show();
            }

            _markSummaryDialog.BringToFront();
            _markSummaryDialog.Focus();
            _environment.MessageService.WriteMessage("标记汇总确认面板已打开，可直接核查并修改名称、火灾危险类别、层数。");
        }

        /// <summary>
        /// Follows the same single-instance panel pattern as ShowMarkSummary, but gates only on the
        /// built indicator items, not on the marked records.
        /// </summary>
        public void ShowEconomicIndicatorDialog()
        {
            List<GeneralPlanEconomicIndicatorItem> items = BuildEconomicIndicatorItems();

            if (items.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸暂无可用于经济指标统计的建筑物标记数据。");
                return;
            }

            if (_economicIndicatorDialog == null || _economicIndicatorDialog.IsDisposed)
            {
                _economicIndicatorDialog = new Ui.SmartGeneralPlanEconomicIndicatorDialog(
                    ConfirmEconomicIndicatorItems,
                    InsertEconomicIndicatorItemsIntoCad);
            }

            _economicIndicatorDialog.LoadItems(items);
            if (!_economicIndicatorDialog.Visible)
            {
                _economicIndicatorDialog.Show();
            }

            _economicIndicatorDialog.BringToFront();
            _economicIndicatorDialog.Focus();
            _environment.MessageService.WriteMessage("经济指标明细面板已打开，可直接修改建、构筑物面积数据。");
        }

        /// <summary>
        /// Follows the same single-instance panel pattern for the summary rows, with
        /// ConfirmEconomicSummaryRows and InsertEconomicSummaryRowsIntoCad as its callbacks.
        /// </summary>
        public void ShowSummary()
        {
            List<GeneralPlanEconomicSummaryRow> rows = BuildEconomicSummaryRows();

            if (rows.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸暂无可汇总的经济指标数据。");
                return;
            }

            if (_economicSummaryDialog == null || _economicSummaryDialog.IsDisposed)
            {
                _economicSummaryDialog = new Ui.SmartGeneralPlanEconomicSummaryDialog(
                    ConfirmEconomicSummaryRows,
                    InsertEconomicSummaryRowsIntoCad);
            }

            _economicSummaryDialog.LoadRows(rows);
            if (!_economicSummaryDialog.Visible)
            {
                _economicSummaryDialog.Show();
            }

            _economicSummaryDialog.BringToFront();
            _economicSummaryDialog.Focus();
            _environment.MessageService.WriteMessage("总平面经济技术指标面板已打开，可直接修改总表数据。");
        }

        /// <summary>
        /// 直接插入总图标记汇总表。
        /// </summary>
        public void InsertMarkSummaryDirectly()
        {
            // Applies the same saved-record guard as ShowMarkSummary, but skips the panel and
            // hands the built items straight to InsertMarkSummaryItemsIntoCad.
            string currentDrawingKey = BuildDrawingKey();
            if (LoadCanonicalMarkedRecords(currentDrawingKey, true).Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸还没有已保存的总图标记信息，无法插入汇总。");
                return;
            }

            List<GeneralPlanMarkSummaryItem> items = BuildMarkSummaryItems();

            InsertMarkSummaryItemsIntoCad(items);
        }

        /// <summary>
        /// 把当前图纸已保存的标记记录整理成可编辑的汇总数据。
        /// </summary>
        private List<GeneralPlanMarkSummaryItem> BuildMarkSummaryItems()
        {
            // Builds one item per canonical record, ordered by marking time, then by name ignoring
            // case, and numbered from 1 in that order. For each field the stored building entry
            // wins and the parsed display name fills the gaps. The name falls back to the record's
            // name, the fire category to the parsed one, and the floor count to the parsed one
            // when the stored count is not positive. OriginalDisplayName always keeps the record's
            // own name, even when DisplayName shows the stored building name.
            string currentDrawingKey = BuildDrawingKey();
            IReadOnlyList<GeneralPlanMarkedEntityRecord> records = LoadCanonicalMarkedRecords(currentDrawingKey, true);
            List<GeneralPlanMarkSummaryItem> items = new List<GeneralPlanMarkSummaryItem>();
            int sequenceNumber = 1;

            foreach (GeneralPlanMarkedEntityRecord record in records
                .OrderBy(item => item.MarkedAt)
                .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                GeneralPlanBuildingEntryRecord buildingRecord = _buildingEntryStore.LoadByDrawingAndName(
                    currentDrawingKey,
                    record.DisplayName ?? string.Empty);
                // The display name is wrapped in a bare CadSelectedEntityInfo, because
                // ParseBuildingEntryFromText reads only its TextContent.
                GeneralPlanBuildingEntryRecord prefilledRecord = ParseBuildingEntryFromText(new CadSelectedEntityInfo
                {
                    TextContent = record.DisplayName ?? string.Empty
                });

                items.Add(new GeneralPlanMarkSummaryItem
                {
                    SequenceNumber = sequenceNumber++,
                    DisplayName = string.IsNullOrWhiteSpace(buildingRecord.BuildingName)
                        ? (record.DisplayName ?? string.Empty)
                        : buildingRecord.BuildingName,
                    FireCategory = string.IsNullOrWhiteSpace(buildingRecord.FireCategory)
                        ? (prefilledRecord.FireCategory ?? string.Empty)
                        : buildingRecord.FireCategory,
                    FloorCount = buildingRecord.FloorCount > 0
                        ? buildingRecord.FloorCount
                        : prefilledRecord.FloorCount,
                    OriginalDisplayName = record.DisplayName ?? string.Empty,
                    LayerName = record.LayerName,
                    Category = record.Category,
                    EntityHandle = record.EntityHandle,
                    EntityType = record.EntityType,
                    MinX = record.MinX,
                    MinY = record.MinY,
                    MaxX = record.MaxX,
                    MaxY = record.MaxY,
                    HasExtents = record.HasExtents,
                    OutlinePoints = CloneCadPoints(record.OutlinePoints),
                    IsClosedOutline = record.IsClosedOutline,
                    MarkedAt = record.MarkedAt
                });
            }

            return items;
        }
    }
}
