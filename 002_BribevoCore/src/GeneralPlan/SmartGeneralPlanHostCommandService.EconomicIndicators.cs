/*
 * Builds, merges, saves and draws the economic-indicator data for the current drawing, with every
 * store read and write keyed by BuildDrawingKey(). Per-building indicator items start from marked
 * entities and building entries, then take positive or non-blank values from previously saved
 * items. The eleven summary rows are computed from those items and then overlaid with stored
 * summary rows. The Confirm methods only save, while the Insert methods filter, save, ask for an
 * insertion point, ensure a layer and draw, so data is saved even if the point prompt is
 * cancelled. Saving mark summary items also rewrites the marked-entity and building-entry stores,
 * which feed the next indicator build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Produces one indicator item per canonical marked record. Building the list also writes
        /// the canonical records back to the marked-entity store, because
        /// LoadCanonicalMarkedRecords is called with true.
        /// </summary>
        private List<GeneralPlanEconomicIndicatorItem> BuildEconomicIndicatorItems()
        {
            var drawingKey = BuildDrawingKey();
            var markedRecords = LoadCanonicalMarkedRecords(drawingKey, true);
            // Saved items are matched by identity with case ignored. When several saved items
            // share an identity, the one with the latest UpdatedAt wins.
            var savedItems = _economicIndicatorStore.LoadByDrawing(drawingKey)
                .Where(item => item != null)
                .GroupBy(item => BuildEconomicIndicatorIdentity(item), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderByDescending(item => item.UpdatedAt).First(),
                    StringComparer.OrdinalIgnoreCase);
            var items = new List<GeneralPlanEconomicIndicatorItem>();
            // Sequence numbers run from 1 in the order of the loop below, not in the order of the
            // saved items.
            var sequence = 1;
            // Records marked earlier come first. Ties on MarkedAt are broken by display name with
            // case ignored, so the numbering is stable for equal timestamps.
            foreach (var record in markedRecords.OrderBy(item => item.MarkedAt).ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                // A record with a null DisplayName is looked up under the empty string.
                var entry = _buildingEntryStore.LoadByDrawingAndName(drawingKey, record.DisplayName ?? string.Empty);
                var item = BuildDefaultEconomicIndicatorItem(record, entry, drawingKey, sequence++);
                // The default item's identity is taken from the record's handle when it has one. A
                // saved item with the same building name but a different handle therefore does not
                // match.
                if (savedItems.TryGetValue(BuildEconomicIndicatorIdentity(item), out var savedItem))
                {
                    item.FireCategory = SafeValue(savedItem.FireCategory, item.FireCategory);
                    // A saved area only overrides the default when it is above zero. A saved 0
                    // cannot clear a computed floor area; it falls back to the default.
                    item.OccupiedArea = NormalizeAreaOrDefault(savedItem.OccupiedArea, item.OccupiedArea);
                    item.FirstFloorArea = NormalizeAreaOrDefault(savedItem.FirstFloorArea, item.FirstFloorArea);
                    item.SecondFloorArea = NormalizeAreaOrDefault(savedItem.SecondFloorArea, item.SecondFloorArea);
                    item.ThirdFloorArea = NormalizeAreaOrDefault(savedItem.ThirdFloorArea, item.ThirdFloorArea);
                    item.StandardFloorArea = NormalizeAreaOrDefault(savedItem.StandardFloorArea, item.StandardFloorArea);
                    item.TopFloorArea = NormalizeAreaOrDefault(savedItem.TopFloorArea, item.TopFloorArea);
                    item.MachineRoomArea = NormalizeAreaOrDefault(savedItem.MachineRoomArea, item.MachineRoomArea);
                    item.TotalBuildingArea = NormalizeAreaOrDefault(savedItem.TotalBuildingArea, item.TotalBuildingArea);
                    item.TotalPlotArea = NormalizeAreaOrDefault(savedItem.TotalPlotArea, item.TotalPlotArea);
                    // A saved FloorCount of 0 or less leaves the default count, which is at least
                    // 1.
                    item.FloorCount = savedItem.FloorCount > 0 ? savedItem.FloorCount : item.FloorCount;
                }

                // The total is always recomputed from the six area columns, so any saved
                // TotalBuildingArea applied above is replaced. For example, 500 + 500 + 500 + 1000
                // + 500 + 0 gives 3000.
                item.TotalBuildingArea = item.FirstFloorArea
                    + item.SecondFloorArea
                    + item.ThirdFloorArea
                    + item.StandardFloorArea
                    + item.TopFloorArea
                    + item.MachineRoomArea;
                // A positive plot area, saved or default, is kept. Otherwise it becomes the total
                // minus the machine-room area, floored at 0.
                item.TotalPlotArea = item.TotalPlotArea > 0
                    ? item.TotalPlotArea
                    : Math.Max(0, item.TotalBuildingArea - item.MachineRoomArea);
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Derives a default item from the entity footprint and the building entry. Each existing
        /// floor column receives the rounded footprint area, and standard floors receive a multiple
        /// of it.
        /// </summary>
        private GeneralPlanEconomicIndicatorItem BuildDefaultEconomicIndicatorItem(
            GeneralPlanMarkedEntityRecord record,
            GeneralPlanBuildingEntryRecord entry,
            string drawingKey,
            int sequence)
        {
            // The footprint is rounded to two decimals before any multiplication, so every floor
            // column uses the same rounded value.
            var occupiedArea = Math.Round(CalculateMarkedEntityArea(record), 2);
            // With no entry or a non-positive count, the building is treated as one floor.
            var floorCount = Math.Max(entry?.FloorCount ?? 0, 1);
            // Negative range bounds are clamped to 0. A start of 0 means the loop below counts no
            // standard floors.
            var standardFloorStart = Math.Max(entry?.StandardFloorStart ?? 0, 0);
            var standardFloorEnd = Math.Max(entry?.StandardFloorEnd ?? 0, 0);
            var standardFloorCount = 0;
            if (standardFloorStart > 0 && standardFloorEnd >= standardFloorStart)
            {
                for (var floorNumber = standardFloorStart; floorNumber <= standardFloorEnd; floorNumber++)
                {
                    // Floors 1 to 3 and the top floor already have their own area columns, so they
                    // are skipped here to avoid counting them twice; floors above the top, left by a
                    // range that outlived a lower floor count, do not exist. For example, with a
                    // range of 2 to 8 and 8 floors, floors 4 to 7 count as 4 standard floors.
                    if (floorNumber <= 3 || floorNumber >= floorCount)
                    {
                        continue;
                    }

                    standardFloorCount++;
                }
            }

            // Floors 1 to 3 fill their columns as the count allows. The top-floor column is used
            // only from 4 floors up. For example, 500 m² and 6 floors with range 2 to 6 gives
            // standard floors 4 and 5 (1000), and a total of 500 × 3 + 1000 + 500 = 3000.
            var firstFloorArea = floorCount >= 1 ? occupiedArea : 0d;
            var secondFloorArea = floorCount >= 2 ? occupiedArea : 0d;
            var thirdFloorArea = floorCount >= 3 ? occupiedArea : 0d;
            var topFloorArea = floorCount >= 4 ? occupiedArea : 0d;
            var standardArea = standardFloorCount * occupiedArea;
            var machineRoomArea = 0d;
            var totalBuildingArea = firstFloorArea + secondFloorArea + thirdFloorArea + standardArea + topFloorArea + machineRoomArea;
            // The plot area here equals the total building area, because the machine-room area is
            // 0.
            return new GeneralPlanEconomicIndicatorItem
            {
                DrawingKey = drawingKey,
                SequenceNumber = sequence,
                BuildingName = SafeValue(entry?.BuildingName, record?.DisplayName),
                FireCategory = SafeValue(entry?.FireCategory, string.Empty),
                OccupiedArea = occupiedArea,
                FirstFloorArea = firstFloorArea,
                SecondFloorArea = secondFloorArea,
                ThirdFloorArea = thirdFloorArea,
                StandardFloorArea = standardArea,
                TopFloorArea = topFloorArea,
                MachineRoomArea = machineRoomArea,
                TotalBuildingArea = totalBuildingArea,
                TotalPlotArea = Math.Max(0, totalBuildingArea - machineRoomArea),
                FloorCount = floorCount,
                SourceHandle = record?.EntityHandle ?? string.Empty,
                LayerName = record?.LayerName ?? string.Empty,
                Category = record?.Category ?? string.Empty,
                UpdatedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Returns a key for matching saved items. It is "HANDLE|" plus the trimmed, upper-cased
        /// handle when a handle exists, otherwise "NAME|" plus the normalized name. A null item
        /// gives the empty string.
        /// </summary>
        private static string BuildEconomicIndicatorIdentity(GeneralPlanEconomicIndicatorItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(item.SourceHandle)
                ? "NAME|" + NormalizeBuildingName(item.BuildingName ?? string.Empty)
                : "HANDLE|" + item.SourceHandle.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Zero, negative and NaN values all fail the &gt; 0 test, so they yield the fallback.
        /// </summary>
        private static double NormalizeAreaOrDefault(double value, double fallback)
        {
            return value > 0 ? value : fallback;
        }

        /// <summary>
        /// Only persists the items and reports it; nothing is drawn.
        /// </summary>
        private void ConfirmEconomicIndicatorItems(IReadOnlyList<GeneralPlanEconomicIndicatorItem> items)
        {
            SaveEconomicIndicatorItems(items);
            _environment.MessageService.WriteMessage("经济指标明细已更新后台记录。");
        }

        /// <summary>
        /// Items that are null or have a blank name are dropped before numbering, so the stored
        /// sequence is gapless. For example, three items with a blank second name are stored as 1
        /// and 2. Numeric fields are clamped to 0 or more, strings are trimmed, and the result is
        /// handed to ReplaceDrawingItems for the drawing.
        /// </summary>
        private void SaveEconomicIndicatorItems(IReadOnlyList<GeneralPlanEconomicIndicatorItem> items)
        {
            var drawingKey = BuildDrawingKey();
            var normalizedItems = (items ?? Array.Empty<GeneralPlanEconomicIndicatorItem>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.BuildingName))
                .Select((item, index) => new GeneralPlanEconomicIndicatorItem
                {
                    DrawingKey = drawingKey,
                    SequenceNumber = index + 1,
                    BuildingName = NormalizeBuildingName(item.BuildingName),
                    FireCategory = (item.FireCategory ?? string.Empty).Trim(),
                    OccupiedArea = Math.Max(0, item.OccupiedArea),
                    FirstFloorArea = Math.Max(0, item.FirstFloorArea),
                    SecondFloorArea = Math.Max(0, item.SecondFloorArea),
                    ThirdFloorArea = Math.Max(0, item.ThirdFloorArea),
                    StandardFloorArea = Math.Max(0, item.StandardFloorArea),
                    TopFloorArea = Math.Max(0, item.TopFloorArea),
                    MachineRoomArea = Math.Max(0, item.MachineRoomArea),
                    TotalBuildingArea = Math.Max(0, item.TotalBuildingArea),
                    TotalPlotArea = Math.Max(0, item.TotalPlotArea),
                    FloorCount = Math.Max(0, item.FloorCount),
                    SourceHandle = (item.SourceHandle ?? string.Empty).Trim(),
                    LayerName = (item.LayerName ?? string.Empty).Trim(),
                    Category = (item.Category ?? string.Empty).Trim(),
                    UpdatedAt = DateTime.Now
                })
                .ToList();

            _economicIndicatorStore.ReplaceDrawingItems(drawingKey, normalizedItems);
        }

        /// <summary>
        /// Orders the valid items by their current SequenceNumber. The save then renumbers the
        /// stored copies in that same order.
        /// </summary>
        private void InsertEconomicIndicatorItemsIntoCad(IReadOnlyList<GeneralPlanEconomicIndicatorItem> items)
        {
            var normalizedItems = (items ?? Array.Empty<GeneralPlanEconomicIndicatorItem>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.BuildingName))
                .OrderBy(item => item.SequenceNumber)
                .ToList();
            if (normalizedItems.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前没有可插入 CAD 的经济指标明细。");
                return;
            }

            // Saving happens before the point prompt, so cancelling the prompt still leaves the
            // edited items stored.
            SaveEconomicIndicatorItems(normalizedItems);

            var insertPoint = _environment.DraftingService.PromptForPoint("请选择经济指标明细表插入点:");
            if (insertPoint == null)
            {
                _environment.MessageService.WriteMessage("经济指标明细表插入已取消。");
                return;
            }

            _environment.LayerService.EnsureLayer(new CadLayerDefinition(EconomicIndicatorTableLayerName, 4));
            // The table is drawn from the filtered input objects. Their SequenceNumber values are
            // the ones passed in, not the renumbered copies written to the store.
            DrawEconomicIndicatorTable(insertPoint, normalizedItems);
            _environment.MessageService.WriteMessage("经济指标明细表已插入 CAD。");
        }

        /// <summary>
        /// Recomputes indicator items on each call, which also rewrites the canonical marked
        /// records. With no items, an empty list is returned and stored rows are not read.
        /// </summary>
        private List<GeneralPlanEconomicSummaryRow> BuildEconomicSummaryRows()
        {
            var drawingKey = BuildDrawingKey();
            var indicatorItems = BuildEconomicIndicatorItems();
            if (indicatorItems.Count == 0)
            {
                return new List<GeneralPlanEconomicSummaryRow>();
            }

            var totalIndicatorOccupiedArea = indicatorItems.Sum(item => item.OccupiedArea);
            var totalIndicatorBuildingArea = indicatorItems.Sum(item => item.TotalBuildingArea);
            var totalIndicatorPlotArea = indicatorItems.Sum(item => item.TotalPlotArea);
            // Production and non-production sums split the same items by one predicate, so
            // together they equal the total occupied area.
            var productionOccupiedArea = indicatorItems
                .Where(IsProductionEconomicItem)
                .Sum(item => item.OccupiedArea);
            var nonProductionOccupiedArea = indicatorItems
                .Where(item => !IsProductionEconomicItem(item))
                .Sum(item => item.OccupiedArea);
            // Land area and green rate start at 0, so the density and plot ratio computed here are
            // 0. Non-zero values for these rows come only from stored rows below. For example, a
            // land area of 10000 and an occupied area of 3000 would give a density of 30.
            var landArea = 0d;
            var greenRate = 0d;
            var buildingDensity = landArea > 0 ? totalIndicatorOccupiedArea / landArea * 100d : 0d;
            var plotRatio = landArea > 0 ? totalIndicatorPlotArea / landArea : 0d;

            // The row keys are what stored rows are matched on. Changing a key detaches it from
            // previously saved values.
            var summaryRows = new List<GeneralPlanEconomicSummaryRow>
            {
                CreateEconomicSummaryRow(drawingKey, 1, "LAND_AREA", "规划总用地面积", landArea, "㎡", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 2, "TOTAL_BUILDING_AREA", "总建筑面积", totalIndicatorBuildingArea, "㎡", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 3, "TOTAL_PLOT_AREA", "总计容建筑面积", totalIndicatorPlotArea, "㎡", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 4, "OCCUPIED_AREA", "建筑占地面积", totalIndicatorOccupiedArea, "㎡", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 5, "PRODUCTIVE_OCCUPIED_AREA", "生产性占地面积", productionOccupiedArea, "㎡", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 6, "NON_PRODUCTIVE_OCCUPIED_AREA", "非生产性占地面积", nonProductionOccupiedArea, "㎡", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 7, "BUILDING_DENSITY", "建筑密度", buildingDensity, "%", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 8, "PLOT_RATIO", "容积率", plotRatio, string.Empty, string.Empty),
                CreateEconomicSummaryRow(drawingKey, 9, "GREEN_RATE", "绿地率", greenRate, "%", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 10, "PARKING_COUNT", "机动车停车位", 0d, "辆", string.Empty),
                CreateEconomicSummaryRow(drawingKey, 11, "NON_MOTOR_PARKING_COUNT", "非机动车停车位", 0d, "辆", string.Empty)
            };

            // Stored rows with blank keys are ignored. Duplicate keys, compared with case ignored,
            // keep the row with the lowest SortOrder.
            var storedRows = _economicSummaryStore.LoadByDrawing(drawingKey)
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.RowKey))
                .GroupBy(item => item.RowKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderBy(item => item.SortOrder).First(),
                    StringComparer.OrdinalIgnoreCase);
            foreach (var item in summaryRows)
            {
                // Stored rows whose keys are not among these eleven are not returned.
                if (storedRows.TryGetValue(item.RowKey, out var storedRow))
                {
                    // The stored value replaces the computed one unconditionally, including a
                    // stored 0. The unit and name go through SafeValue with the computed text as
                    // the fallback.
                    item.Value = storedRow.Value;
                    item.Unit = SafeValue(storedRow.Unit, item.Unit);
                    item.Remark = storedRow.Remark ?? string.Empty;
                    item.ItemName = SafeValue(storedRow.ItemName, item.ItemName);
                }
            }

            return summaryRows;
        }

        private static GeneralPlanEconomicSummaryRow CreateEconomicSummaryRow(
            string drawingKey,
            int sortOrder,
            string rowKey,
            string itemName,
            double value,
            string unit,
            string remark)
        {
            return new GeneralPlanEconomicSummaryRow
            {
                DrawingKey = drawingKey,
                SortOrder = sortOrder,
                RowKey = rowKey,
                ItemName = itemName,
                Value = value,
                Unit = unit,
                Remark = remark
            };
        }

        /// <summary>
        /// Joins the name, fire category and category with "|" and tests the result for any of the
        /// listed keywords. A null item yields "||", which matches none, so it counts as
        /// non-production.
        /// </summary>
        private static bool IsProductionEconomicItem(GeneralPlanEconomicIndicatorItem item)
        {
            var text = ((item?.BuildingName ?? string.Empty) + "|" + (item?.FireCategory ?? string.Empty) + "|" + (item?.Category ?? string.Empty)).ToUpperInvariant();
            return ContainsAny(text, "车间", "厂房", "仓库", "生产", "甲类", "乙类", "丙类", "丁类", "戊类");
        }

        private void ConfirmEconomicSummaryRows(IReadOnlyList<GeneralPlanEconomicSummaryRow> rows)
        {
            SaveEconomicSummaryRows(rows);
            _environment.MessageService.WriteMessage("总平面经济技术指标已更新后台记录。");
        }

        /// <summary>
        /// Rows without an item name are dropped before numbering. A blank RowKey becomes "ROW_"
        /// plus the row's position after filtering; for example, the third kept row becomes ROW_3.
        /// Values are stored unclamped.
        /// </summary>
        private void SaveEconomicSummaryRows(IReadOnlyList<GeneralPlanEconomicSummaryRow> rows)
        {
            var drawingKey = BuildDrawingKey();
            var normalizedRows = (rows ?? Array.Empty<GeneralPlanEconomicSummaryRow>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ItemName))
                .Select((item, index) => new GeneralPlanEconomicSummaryRow
                {
                    DrawingKey = drawingKey,
                    SortOrder = index + 1,
                    RowKey = string.IsNullOrWhiteSpace(item.RowKey) ? ("ROW_" + (index + 1)) : item.RowKey.Trim(),
                    ItemName = (item.ItemName ?? string.Empty).Trim(),
                    Value = item.Value,
                    Unit = (item.Unit ?? string.Empty).Trim(),
                    Remark = (item.Remark ?? string.Empty).Trim()
                })
                .ToList();
            _economicSummaryStore.ReplaceDrawingRows(drawingKey, normalizedRows);
        }

        /// <summary>
        /// Follows the same filter, save, prompt and draw order as the indicator insert. The rows
        /// are saved even if the point prompt is cancelled.
        /// </summary>
        private void InsertEconomicSummaryRowsIntoCad(IReadOnlyList<GeneralPlanEconomicSummaryRow> rows)
        {
            var normalizedRows = (rows ?? Array.Empty<GeneralPlanEconomicSummaryRow>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ItemName))
                .OrderBy(item => item.SortOrder)
                .ToList();
            if (normalizedRows.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前没有可插入 CAD 的经济技术指标总表。");
                return;
            }

            SaveEconomicSummaryRows(normalizedRows);

            var insertPoint = _environment.DraftingService.PromptForPoint("请选择总平面经济技术指标插入点:");
            if (insertPoint == null)
            {
                _environment.MessageService.WriteMessage("总平面经济技术指标插入已取消。");
                return;
            }

            _environment.LayerService.EnsureLayer(new CadLayerDefinition(EconomicSummaryTableLayerName, 2));
            DrawEconomicSummaryTable(insertPoint, normalizedRows);
            _environment.MessageService.WriteMessage("总平面经济技术指标表已插入 CAD。");
        }

        private void ConfirmMarkSummaryItems(IReadOnlyList<GeneralPlanMarkSummaryItem> items)
        {
            SaveMarkSummaryItems(items);
            _environment.MessageService.WriteMessage("标记汇总信息已更新后台记录。");
        }

        /// <summary>
        /// Items are filtered on the raw DisplayName here, while the save step skips names that are
        /// blank after NormalizeBuildingName.
        /// </summary>
        private void InsertMarkSummaryItemsIntoCad(IReadOnlyList<GeneralPlanMarkSummaryItem> items)
        {
            var normalizedItems = (items ?? Array.Empty<GeneralPlanMarkSummaryItem>())
                .Where(item => !string.IsNullOrWhiteSpace(item.DisplayName))
                .OrderBy(item => item.SequenceNumber)
                .ToList();
            if (normalizedItems.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前没有可插入 CAD 的标记汇总数据。");
                return;
            }

            SaveMarkSummaryItems(normalizedItems);

            var insertPoint = _environment.DraftingService.PromptForPoint("请选择标记汇总表插入点:");
            if (insertPoint == null)
            {
                _environment.MessageService.WriteMessage("标记汇总表插入已取消。");
                return;
            }

            _environment.LayerService.EnsureLayer(new CadLayerDefinition(MarkSummaryTableLayerName, 2));
            DrawMarkSummaryTable(insertPoint, normalizedItems);
            _environment.MessageService.WriteMessage("标记汇总表已插入 CAD，并同步更新后台记录。");
        }

        /// <summary>
        /// Turns each summary item into a marked-entity record and updates its building entry. All
        /// records built here are passed to ReplaceDrawingRecords for the drawing once the loop
        /// ends.
        /// </summary>
        private void SaveMarkSummaryItems(IReadOnlyList<GeneralPlanMarkSummaryItem> items)
        {
            var drawingKey = BuildDrawingKey();
            var updatedRecords = new List<GeneralPlanMarkedEntityRecord>();
            foreach (var item in items ?? Array.Empty<GeneralPlanMarkSummaryItem>())
            {
                var normalizedName = NormalizeBuildingName(item.DisplayName ?? string.Empty);
                if (string.IsNullOrWhiteSpace(normalizedName))
                {
                    continue;
                }

                updatedRecords.Add(new GeneralPlanMarkedEntityRecord
                {
                    DrawingKey = drawingKey,
                    LayerName = (item.LayerName ?? string.Empty).Trim(),
                    DisplayName = normalizedName,
                    Category = (item.Category ?? string.Empty).Trim(),
                    EntityHandle = (item.EntityHandle ?? string.Empty).Trim(),
                    EntityType = (item.EntityType ?? string.Empty).Trim(),
                    MarkedAt = DateTime.Now,
                    MinX = item.MinX,
                    MinY = item.MinY,
                    MaxX = item.MaxX,
                    MaxY = item.MaxY,
                    HasExtents = item.HasExtents,
                    OutlinePoints = CloneCadPoints(item.OutlinePoints),
                    IsClosedOutline = item.IsClosedOutline
                });

                // When the name has changed, the marked record and building entry stored under the
                // old name are removed. This keeps a renamed building from surviving under both
                // names.
                var originalName = NormalizeBuildingName(item.OriginalDisplayName ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(originalName) && !string.Equals(originalName, normalizedName, StringComparison.OrdinalIgnoreCase))
                {
                    _markedEntityStore.RemoveByDrawingAndName(drawingKey, originalName);
                    _buildingEntryStore.RemoveByDrawingAndName(drawingKey, originalName);
                }

                // The fire category and floor count are taken from the item. An existing
                // standard-floor range is kept when it is still valid.
                var entry = _buildingEntryStore.LoadByDrawingAndName(drawingKey, normalizedName);
                entry.DrawingKey = drawingKey;
                entry.BuildingName = normalizedName;
                entry.FireCategory = (item.FireCategory ?? string.Empty).Trim();
                entry.FloorCount = Math.Max(item.FloorCount, 0);
                // One floor or fewer clears the range. A multi-floor building with a missing or
                // inverted range gets 2 to FloorCount; for example, 6 floors gives 2 to 6, of
                // which the indicator build counts floors 4 and 5.
                if (entry.FloorCount <= 1)
                {
                    entry.StandardFloorStart = 0;
                    entry.StandardFloorEnd = 0;
                }
                else if (entry.StandardFloorStart <= 0 || entry.StandardFloorEnd <= 0 || entry.StandardFloorEnd < entry.StandardFloorStart)
                {
                    entry.StandardFloorStart = 2;
                    entry.StandardFloorEnd = entry.FloorCount;
                }

                entry.UpdatedAt = DateTime.Now;
                _buildingEntryStore.Save(entry);
            }

            // Canonicalization runs on the whole set before it is written, just as on the load
            // path.
            var canonicalRecords = BuildCanonicalMarkedRecords(updatedRecords);
            _markedEntityStore.ReplaceDrawingRecords(drawingKey, canonicalRecords);
        }

        /// <summary>
        /// Reloads the drawing's stored records, refreshes their geometry, and reduces them to the
        /// canonical set. When rewriteStore is true, that set is written back before being
        /// returned.
        /// </summary>
        private IReadOnlyList<GeneralPlanMarkedEntityRecord> LoadCanonicalMarkedRecords(string drawingKey, bool rewriteStore)
        {
            var refreshed = RefreshMarkedEntityGeometries(_markedEntityStore.LoadByDrawing(drawingKey)).ToList();
            var canonicalRecords = BuildCanonicalMarkedRecords(refreshed);
            if (rewriteStore)
            {
                _markedEntityStore.ReplaceDrawingRecords(drawingKey, canonicalRecords);
            }

            return canonicalRecords;
        }
    }
}
