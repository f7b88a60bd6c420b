/*
 * Builds, refreshes and deduplicates the marked-entity records of a general plan, and draws three
 * tables from plan data with the CAD drafting service. Records flow from a stored canonical list
 * plus entities found on distance-review control layers, and are collapsed by an identity key that
 * prefers the entity handle, then the extents box, then the name. Every pass works on fresh
 * clones, so input records are never modified. The table methods draw each cell as a closed
 * polyline with centred text and move the y coordinate downward one row at a time from the
 * insertion point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Deduplicates the combined list by identity key and keeps the entry with the latest
        /// MarkedAt. Discovered records are stamped with the current time, but they never clash
        /// with a loaded record by handle, because discovery skips handles that are already
        /// present. The result is ordered oldest first, then by display name.
        /// </summary>
        private IReadOnlyList<GeneralPlanMarkedEntityRecord> BuildDistanceReviewRuntimeRecords(string drawingKey)
        {
            // ToList makes a snapshot, so the discovery iterator below can read the loaded records
            // while AddRange appends to the same list.
            var records = LoadCanonicalMarkedRecords(drawingKey, true)
                .ToList();
            records.AddRange(DiscoverDistanceReviewControlRecords(drawingKey, records));

            return records
                .Where(item => item != null)
                .GroupBy(item => BuildMarkedEntityIdentityKey(item), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.MarkedAt).First())
                .OrderBy(item => item.MarkedAt)
                .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Lazily yields one record for each entity on a control layer that has extents and a
        /// handle not already known. Layers are visited in case-insensitive name order so the
        /// output order is stable.
        /// </summary>
        private IEnumerable<GeneralPlanMarkedEntityRecord> DiscoverDistanceReviewControlRecords(
            string drawingKey,
            IReadOnlyCollection<GeneralPlanMarkedEntityRecord> existingRecords)
        {
            // Seeded with the handles of the existing records and grown as records are yielded.
            // This stops an entity reported on two layers, or twice on one layer, from producing
            // two records.
            var existingHandles = new HashSet<string>(
                (existingRecords ?? Array.Empty<GeneralPlanMarkedEntityRecord>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.EntityHandle))
                    .Select(item => item.EntityHandle),
                StringComparer.OrdinalIgnoreCase);

            // Only layers whose resolved kind passes IsDistanceReviewControlLayerKind are scanned;
            // all other layers are skipped.
            foreach (var layerName in _environment.LayerService.GetUsedLayerNames()
                         .OrderBy(item => item, StringComparer.OrdinalIgnoreCase))
            {
                var kind = ResolveDistanceReviewLayerKind(layerName);
                if (!IsDistanceReviewControlLayerKind(kind))
                {
                    continue;
                }

                // A null result from the selection service is treated as an empty layer.
                var entities = _environment.SelectionService.GetEntityInfosByLayer(layerName) ?? Array.Empty<CadSelectedEntityInfo>();
                foreach (var entity in entities)
                {
                    if (entity == null || !HasSelectedEntityExtents(entity))
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(entity.Handle) || existingHandles.Contains(entity.Handle))
                    {
                        continue;
                    }

                    // Recorded before yielding so that later duplicates in this same enumeration
                    // are rejected.
                    existingHandles.Add(entity.Handle);
                    // The entity's own layer name wins over the layer being scanned, and the same
                    // name feeds the display name. HasExtents is set to true because entities
                    // without extents were filtered out above. A missing corner point becomes 0 on
                    // that axis.
                    yield return new GeneralPlanMarkedEntityRecord
                    {
                        DrawingKey = drawingKey ?? string.Empty,
                        LayerName = entity.LayerName ?? layerName ?? string.Empty,
                        DisplayName = ResolveDistanceReviewLayerDisplayName(entity.LayerName ?? layerName ?? string.Empty, kind),
                        Category = "自动识别-控制对象",
                        EntityHandle = entity.Handle ?? string.Empty,
                        EntityType = entity.EntityType ?? string.Empty,
                        MarkedAt = DateTime.Now,
                        MinX = entity.MinPoint?.X ?? 0d,
                        MinY = entity.MinPoint?.Y ?? 0d,
                        MaxX = entity.MaxPoint?.X ?? 0d,
                        MaxY = entity.MaxPoint?.Y ?? 0d,
                        HasExtents = true,
                        OutlinePoints = CloneCadPoints(entity.OutlinePoints),
                        IsClosedOutline = entity.IsClosedOutline
                    };
                }
            }
        }

        /// <summary>
        /// Returns clones of the records, with layer, type, extents and outline refreshed from the
        /// live drawing entity found by handle. A record with no handle, or whose entity is missing
        /// or has no extents, is returned as an unchanged clone. Null inputs are dropped. The
        /// method is lazy, so the lookups run only as the result is enumerated.
        /// </summary>
        private IEnumerable<GeneralPlanMarkedEntityRecord> RefreshMarkedEntityGeometries(
            IEnumerable<GeneralPlanMarkedEntityRecord> records)
        {
            foreach (var source in records ?? Array.Empty<GeneralPlanMarkedEntityRecord>())
            {
                if (source == null)
                {
                    continue;
                }

                var record = CloneMarkedEntityRecord(source);
                if (!string.IsNullOrWhiteSpace(record.EntityHandle))
                {
                    var entity = _environment.SelectionService.GetEntityInfoByHandle(record.EntityHandle);
                    if (entity != null && HasSelectedEntityExtents(entity))
                    {
                        // Blank layer names or types from the drawing do not overwrite the stored
                        // values.
                        record.LayerName = !string.IsNullOrWhiteSpace(entity.LayerName) ? entity.LayerName : record.LayerName;
                        record.EntityType = !string.IsNullOrWhiteSpace(entity.EntityType) ? entity.EntityType : record.EntityType;
                        // Each coordinate falls back to the stored value only when that corner
                        // point is null.
                        record.MinX = entity.MinPoint?.X ?? record.MinX;
                        record.MinY = entity.MinPoint?.Y ?? record.MinY;
                        record.MaxX = entity.MaxPoint?.X ?? record.MaxX;
                        record.MaxY = entity.MaxPoint?.Y ?? record.MaxY;
                        record.HasExtents = true;
                        // The outline is replaced only when the live entity gives at least two
                        // points, so a degenerate outline does not erase a stored one.
                        // IsClosedOutline below is still copied every time.
                        if (entity.OutlinePoints != null && entity.OutlinePoints.Count >= 2)
                        {
                            record.OutlinePoints = CloneCadPoints(entity.OutlinePoints);
                        }

                        record.IsClosedOutline = entity.IsClosedOutline;
                    }
                }

                yield return record;
            }
        }

        /// <summary>
        /// Two-pass collapse. Pass one merges records sharing an identity key, with names
        /// normalized first. Pass two merges records with the same normalized display name unless
        /// ShouldMergeMarkedEntityByName excludes them. The output is sorted oldest first, then by
        /// name.
        /// </summary>
        private List<GeneralPlanMarkedEntityRecord> BuildCanonicalMarkedRecords(IEnumerable<GeneralPlanMarkedEntityRecord> records)
        {
            var collapsedByHandle = new Dictionary<string, GeneralPlanMarkedEntityRecord>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in records ?? Array.Empty<GeneralPlanMarkedEntityRecord>())
            {
                if (source == null)
                {
                    continue;
                }

                var candidate = CloneMarkedEntityRecord(source);
                candidate.DisplayName = NormalizeBuildingName(candidate.DisplayName);
                var key = BuildMarkedEntityIdentityKey(candidate);
                if (collapsedByHandle.TryGetValue(key, out var existing))
                {
                    // SelectPreferredMarkedEntity decides between duplicates by time, then handle,
                    // then extents, so input order matters only on a full tie, where the earlier
                    // record is kept.
                    collapsedByHandle[key] = SelectPreferredMarkedEntity(existing, candidate);
                    continue;
                }

                collapsedByHandle[key] = candidate;
            }

            var collapsed = collapsedByHandle.Values.ToList();
            var mergedByName = new Dictionary<string, GeneralPlanMarkedEntityRecord>(StringComparer.OrdinalIgnoreCase);
            var result = new List<GeneralPlanMarkedEntityRecord>();
            // Newest first, so the first record seen for a name is the most recent one. A later
            // candidate replaces it only on equal MarkedAt with a handle or extents the kept one
            // lacks.
            foreach (var candidate in collapsed
                         .OrderByDescending(item => item.MarkedAt)
                         .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                // Records with a blank name, or that IsBoundaryOrRoad accepts, bypass name
                // merging, so several of them with the same name all survive.
                if (!ShouldMergeMarkedEntityByName(candidate))
                {
                    result.Add(candidate);
                    continue;
                }

                var name = NormalizeBuildingName(candidate.DisplayName);
                if (mergedByName.TryGetValue(name, out var existing))
                {
                    var preferred = SelectPreferredMarkedEntity(existing, candidate);
                    mergedByName[name] = preferred;
                    // The kept record is swapped in place in result, so a merged name keeps its
                    // first slot and appears once.
                    var index = result.IndexOf(existing);
                    if (index >= 0)
                    {
                        result[index] = preferred;
                    }

                    continue;
                }

                mergedByName[name] = candidate;
                result.Add(candidate);
            }

            return result
                .OrderBy(item => item.MarkedAt)
                .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds a fresh record with every text field trimmed and nulls turned into empty strings.
        /// The outline points are cloned too, so later edits to the clone cannot reach the source
        /// record or its point list.
        /// </summary>
        private static GeneralPlanMarkedEntityRecord CloneMarkedEntityRecord(GeneralPlanMarkedEntityRecord source)
        {
            return new GeneralPlanMarkedEntityRecord
            {
                DrawingKey = source.DrawingKey ?? string.Empty,
                LayerName = (source.LayerName ?? string.Empty).Trim(),
                DisplayName = (source.DisplayName ?? string.Empty).Trim(),
                Category = (source.Category ?? string.Empty).Trim(),
                EntityHandle = (source.EntityHandle ?? string.Empty).Trim(),
                EntityType = (source.EntityType ?? string.Empty).Trim(),
                MarkedAt = source.MarkedAt,
                MinX = source.MinX,
                MinY = source.MinY,
                MaxX = source.MaxX,
                MaxY = source.MaxY,
                HasExtents = source.HasExtents,
                OutlinePoints = CloneCadPoints(source.OutlinePoints),
                IsClosedOutline = source.IsClosedOutline
            };
        }

        /// <summary>
        /// Null points are dropped, and a null sequence gives an empty list.
        /// </summary>
        private static List<CadPoint> CloneCadPoints(IEnumerable<CadPoint> points)
        {
            return (points ?? Array.Empty<CadPoint>())
                .Where(item => item != null)
                .Select(item => new CadPoint(item.X, item.Y))
                .ToList();
        }

        /// <summary>
        /// Identity precedence is handle, then bounding box with layer, then normalized name with
        /// layer and category, always prefixed by the drawing key. For example, drawing "D1" with
        /// handle " 2a " gives "D1|HANDLE|2A". Without a handle, MinX 10.12345 is written as
        /// "10.123", so boxes that match to three decimals share a key. Keys are compared
        /// case-insensitively by the callers.
        /// </summary>
        private static string BuildMarkedEntityIdentityKey(GeneralPlanMarkedEntityRecord record)
        {
            var drawingKey = record?.DrawingKey ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(record?.EntityHandle))
            {
                return drawingKey + "|HANDLE|" + record.EntityHandle.Trim().ToUpperInvariant();
            }

            if (record != null && record.HasExtents)
            {
                // ToString uses the current culture, so the decimal separator in the key follows
                // the machine's settings.
                return drawingKey
                    + "|BOX|" + record.MinX.ToString("0.###")
                    + "|" + record.MinY.ToString("0.###")
                    + "|" + record.MaxX.ToString("0.###")
                    + "|" + record.MaxY.ToString("0.###")
                    + "|" + (record.LayerName ?? string.Empty).Trim().ToUpperInvariant();
            }

            return drawingKey
                + "|NAME|" + NormalizeBuildingName(record?.DisplayName ?? string.Empty).ToUpperInvariant()
                + "|" + (record?.LayerName ?? string.Empty).Trim().ToUpperInvariant()
                + "|" + (record?.Category ?? string.Empty).Trim().ToUpperInvariant();
        }

        private static bool ShouldMergeMarkedEntityByName(GeneralPlanMarkedEntityRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.DisplayName))
            {
                return false;
            }

            return !IsBoundaryOrRoad(record);
        }

        /// <summary>
        /// Returns whichever argument is preferred, not a copy. Preference goes to the later
        /// MarkedAt, then to the one with a non-blank handle, then to right only if it alone has
        /// extents. Otherwise left is returned, so ties keep the existing record.
        /// </summary>
        private static GeneralPlanMarkedEntityRecord SelectPreferredMarkedEntity(
            GeneralPlanMarkedEntityRecord left,
            GeneralPlanMarkedEntityRecord right)
        {
            if (left == null)
            {
                return right;
            }

            if (right == null)
            {
                return left;
            }

            if (right.MarkedAt > left.MarkedAt)
            {
                return right;
            }

            if (left.MarkedAt > right.MarkedAt)
            {
                return left;
            }

            if (!string.IsNullOrWhiteSpace(right.EntityHandle) && string.IsNullOrWhiteSpace(left.EntityHandle))
            {
                return right;
            }

            if (!string.IsNullOrWhiteSpace(left.EntityHandle) && string.IsNullOrWhiteSpace(right.EntityHandle))
            {
                return left;
            }

            if (right.HasExtents && !left.HasExtents)
            {
                return right;
            }

            return left;
        }

        /// <summary>
        /// Draws a header row plus one row per item, in four columns whose widths grow with the
        /// longest text in each column. With the 0.7 text height, a 20-character name gives a name
        /// width of max(14, 20 × 0.945 + 2) = 20.9. The two-character sequence header gives 2.24,
        /// so the 3.2 minimum applies.
        /// </summary>
        private void DrawMarkSummaryTable(
            CadPoint insertionPoint,
            IReadOnlyList<GeneralPlanMarkSummaryItem> rows)
        {
            const double rowHeight = 1.54d;
            const double textHeight = 0.7d;
            var headers = new[] { "序号", "名称", "火灾危险类别", "层数" };
            var nameChars = Math.Max(headers[1].Length, rows.Select(item => (item.DisplayName ?? string.Empty).Length).DefaultIfEmpty(0).Max());
            var fireCategoryChars = Math.Max(headers[2].Length, rows.Select(item => (item.FireCategory ?? string.Empty).Length).DefaultIfEmpty(0).Max());
            // Widths are estimated from character counts times text height, not from measured text
            // extents.
            var floorCountChars = Math.Max(headers[3].Length, rows.Select(item => item.FloorCount.ToString().Length).DefaultIfEmpty(0).Max());
            var sequenceWidth = Math.Max(3.2d, headers[0].Length * textHeight * 1.6d);
            var nameWidth = Math.Max(14d, nameChars * textHeight * 1.35d + 2d);
            var fireCategoryWidth = Math.Max(14d, fireCategoryChars * textHeight * 1.35d + 2d);
            var floorCountWidth = Math.Max(4.8d, floorCountChars * textHeight * 1.6d + 1.4d);
            var columnWidths = new[] { sequenceWidth, nameWidth, fireCategoryWidth, floorCountWidth };
            var x = insertionPoint.X;
            var y = insertionPoint.Y;

            // Runs to rows.Count inclusive because row 0 is the header. With an empty list, only
            // the header row is drawn.
            for (var rowIndex = 0; rowIndex <= rows.Count; rowIndex++)
            {
                // Rows grow downward from the insertion point, which is the table's top-left
                // corner.
                var top = y - rowIndex * rowHeight;
                var bottom = top - rowHeight;
                var left = x;
                for (var columnIndex = 0; columnIndex < columnWidths.Length; columnIndex++)
                {
                    var right = left + columnWidths[columnIndex];
                    // Each cell is its own closed rectangle, so edges shared by neighbouring cells
                    // are drawn twice.
                    _environment.DraftingService.DrawPolyline(new[]
                    {
                        new CadPoint(left, top),
                        new CadPoint(right, top),
                        new CadPoint(right, bottom),
                        new CadPoint(left, bottom)
                    }, true, MarkSummaryTableLayerName, 2);

                    string text;
                    if (rowIndex == 0)
                    {
                        text = headers[columnIndex];
                    }
                    else
                    {
                        var row = rows[rowIndex - 1];
                        switch (columnIndex)
                        {
                            case 0:
                                text = row.SequenceNumber.ToString();
                                break;
                            case 1:
                                text = row.DisplayName;
                                break;
                            case 2:
                                text = row.FireCategory;
                                break;
                            default:
                                text = row.FloorCount.ToString();
                                break;
                        }
                    }

                    // Text is centred in the cell with middle alignment, and null text is drawn as
                    // empty.
                    _environment.DraftingService.DrawText(text ?? string.Empty, new CadPoint((left + right) / 2d, (top + bottom) / 2d), textHeight, MarkSummaryTableLayerName, 2, CadTextAlignment.Middle);
                    left = right;
                }
            }
        }

        /// <summary>
        /// Uses the polygon area of the closed outline when it has at least four points and an area
        /// above 0.0001. Otherwise it falls back to the bounding-box area, where an inverted box
        /// gives 0 instead of a negative value.
        /// </summary>
        private double CalculateMarkedEntityArea(GeneralPlanMarkedEntityRecord record)
        {
            var closedOutline = GetClosedOutline(record);
            if (closedOutline.Count >= 4)
            {
                var polygonArea = CalculatePolygonArea(closedOutline);
                if (polygonArea > 0.0001)
                {
                    return polygonArea;
                }
            }

            var bounds = GeneralPlanBoundingBox.From(record);
            var width = Math.Max(0d, bounds.MaxX - bounds.MinX);
            var height = Math.Max(0d, bounds.MaxY - bounds.MinY);
            return width * height;
        }

        /// <summary>
        /// Shoelace sum over consecutive point pairs only, with no term joining the last point back
        /// to the first. The result is the polygon's area only when the list ends on its starting
        /// point. For the square (0,0),(2,0),(2,2),(0,2),(0,0) the terms are 0, 4, 4, 0, so the
        /// area is 8 / 2 = 4. A null point skips both terms that touch it.
        /// </summary>
        private static double CalculatePolygonArea(IReadOnlyList<CadPoint> points)
        {
            if (points == null || points.Count < 4)
            {
                return 0d;
            }

            double sum = 0d;
            for (var i = 0; i < points.Count - 1; i++)
            {
                var left = points[i];
                var right = points[i + 1];
                if (left == null || right == null)
                {
                    continue;
                }

                sum += left.X * right.Y - right.X * left.Y;
            }

            return Math.Abs(sum) / 2d;
        }

        /// <summary>
        /// Draws a titled 13-column table, 62 units wide, with one row per item and then a summary
        /// row of column totals. The title band is 1.82 high and every other row is 1.54.
        /// </summary>
        private void DrawEconomicIndicatorTable(CadPoint insertionPoint, IReadOnlyList<GeneralPlanEconomicIndicatorItem> rows)
        {
            var columnWidths = new[] { 3d, 8d, 8d, 4.2d, 4.2d, 4.2d, 4.2d, 4.8d, 4.2d, 4.2d, 5d, 5d, 3d };
            const double textHeight = 0.7d;
            const double titleHeight = 1.6d + 0.22d;
            const double rowHeight = 1.54d;
            var x = insertionPoint.X;
            var y = insertionPoint.Y;
            var totalWidth = columnWidths.Sum();
            _environment.DraftingService.DrawPolyline(new[]
            {
                new CadPoint(x, y),
                new CadPoint(x + totalWidth, y),
                new CadPoint(x + totalWidth, y - titleHeight),
                new CadPoint(x, y - titleHeight)
            }, true, EconomicIndicatorTableLayerName, 4);
            _environment.DraftingService.DrawText("建、构筑物经济指标明细表", new CadPoint(x + totalWidth / 2d, y - titleHeight / 2d), textHeight, EconomicIndicatorTableLayerName, 4, CadTextAlignment.Middle);
            y -= titleHeight;
            // The header array must have the same number of entries as columnWidths, since
            // DrawSimpleTableRow is given both.
            DrawSimpleTableRow(x, y, rowHeight, columnWidths, new[] { "序号", "名称", "火灾危险类别", "占地面积", "一层面积", "二层面积", "三层面积", "标准层面积", "顶层面积", "机房面积", "总建筑面积", "总计容面积", "层数" }, EconomicIndicatorTableLayerName, 4, textHeight);
            y -= rowHeight;

            // The summary row has no sequence number, so its first cell is empty. Its FloorCount
            // is the sum over all rows.
            var summary = new GeneralPlanEconomicIndicatorItem
            {
                BuildingName = "汇总",
                OccupiedArea = rows.Sum(item => item.OccupiedArea),
                FirstFloorArea = rows.Sum(item => item.FirstFloorArea),
                SecondFloorArea = rows.Sum(item => item.SecondFloorArea),
                ThirdFloorArea = rows.Sum(item => item.ThirdFloorArea),
                StandardFloorArea = rows.Sum(item => item.StandardFloorArea),
                TopFloorArea = rows.Sum(item => item.TopFloorArea),
                MachineRoomArea = rows.Sum(item => item.MachineRoomArea),
                TotalBuildingArea = rows.Sum(item => item.TotalBuildingArea),
                TotalPlotArea = rows.Sum(item => item.TotalPlotArea),
                FloorCount = rows.Sum(item => item.FloorCount)
            };

            var renderRows = rows.Concat(new[] { summary }).ToList();

            foreach (var row in renderRows)
            {
                DrawSimpleTableRow(
                    x,
                    y,
                    rowHeight,
                    columnWidths,
                    new[]
                    {
                        row.SequenceNumber > 0 ? row.SequenceNumber.ToString() : string.Empty,
                        SafeValue(row.BuildingName, string.Empty),
                        SafeValue(row.FireCategory, string.Empty),
                        FormatAreaCell(row.OccupiedArea),
                        FormatAreaCell(row.FirstFloorArea),
                        FormatAreaCell(row.SecondFloorArea),
                        FormatAreaCell(row.ThirdFloorArea),
                        FormatAreaCell(row.StandardFloorArea),
                        FormatAreaCell(row.TopFloorArea),
                        FormatAreaCell(row.MachineRoomArea),
                        FormatAreaCell(row.TotalBuildingArea),
                        FormatAreaCell(row.TotalPlotArea),
                        row.FloorCount > 0 ? row.FloorCount.ToString() : string.Empty
                    },
                    EconomicIndicatorTableLayerName,
                    4,
                    textHeight);
                y -= rowHeight;
            }
        }

        /// <summary>
        /// Draws a four-column table, 30 units wide, with a title band, a header row and one row
        /// per item in SortOrder. Values are formatted with at most two decimals, so 3.456 is
        /// written as "3.46" and 5 as "5".
        /// </summary>
        private void DrawEconomicSummaryTable(CadPoint insertionPoint, IReadOnlyList<GeneralPlanEconomicSummaryRow> rows)
        {
            var columnWidths = new[] { 12d, 6d, 3d, 9d };
            const double textHeight = 0.7d;
            const double titleHeight = 1.6d + 0.22d;
            const double rowHeight = 1.54d;
            var x = insertionPoint.X;
            var y = insertionPoint.Y;
            var totalWidth = columnWidths.Sum();
            _environment.DraftingService.DrawPolyline(new[]
            {
                new CadPoint(x, y),
                new CadPoint(x + totalWidth, y),
                new CadPoint(x + totalWidth, y - titleHeight),
                new CadPoint(x, y - titleHeight)
            }, true, EconomicSummaryTableLayerName, 2);
            _environment.DraftingService.DrawText("总平面经济技术指标", new CadPoint(x + totalWidth / 2d, y - titleHeight / 2d), textHeight, EconomicSummaryTableLayerName, 2, CadTextAlignment.Middle);
            y -= titleHeight;
            DrawSimpleTableRow(x, y, rowHeight, columnWidths, new[] { "项目", "数值", "单位", "备注" }, EconomicSummaryTableLayerName, 2, textHeight);
            y -= rowHeight;

            // OrderBy is a stable sort, so rows with equal SortOrder keep their input order.
            foreach (var row in rows.OrderBy(item => item.SortOrder))
            {
                DrawSimpleTableRow(x, y, rowHeight, columnWidths, new[] { SafeValue(row.ItemName, string.Empty), row.Value.ToString("0.##"), SafeValue(row.Unit, string.Empty), SafeValue(row.Remark, string.Empty) }, EconomicSummaryTableLayerName, 2, textHeight);
                y -= rowHeight;
            }
        }
    }
}
