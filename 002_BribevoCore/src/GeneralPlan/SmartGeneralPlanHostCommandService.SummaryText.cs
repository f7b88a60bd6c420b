/*
 * Classifies marked drawing entities by searching their layer, category and display names for
 * Chinese and English keywords, and builds plain-text review reports for the current drawing.
 * BuildSummaryText and BuildSummaryTextEnhanced each load the preference record and the
 * marked-entity and batch-group stores for the key from BuildDrawingKey. The enhanced version also
 * adds layer diagnostics. BuildSummaryTextFinal imports external review issues first, takes the
 * enhanced text as its header, merges stored, geometry-derived and diagnostic issues, and appends
 * directional adjacency tables and an issue list. Each report method returns an empty string when
 * there is nothing to report.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bribevo.Cad.Abstractions;
using Bribevo.Core;
using Bribevo.Core.GeneralPlan;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// Maps a layer name to a display category. The first matching keyword group wins, so order
        /// matters. ROAD_CENTER is tested before the road-edge group, whose bare "ROAD" would also
        /// match it. The name is not upper-cased here, unlike in ResolveSpatialKindRefined, so
        /// English matches follow ContainsAny's own comparison.
        /// </summary>
        private static string ResolveRefinedCategory(string layerName)
        {
            // A null layer name is searched as an empty string, so it can only reach the final
            // fallback category.
            string text = layerName ?? string.Empty;
            if (ContainsAny(text, "道路中线", "道路中心线", "路中线", "ROAD_CENTER"))
            {
                return "道路中线";
            }

            // The bare "ROAD" keyword makes any remaining layer containing ROAD a road edge. For
            // example, "ROAD_SIDE" returns the road-edge label, because the centre-line group was
            // checked first and did not match.
            if (ContainsAny(text, "道路边线", "道路红线", "道路边界", "路边线", "ROAD_EDGE", "ROAD"))
            {
                return "道路边线";
            }

            if (ContainsAny(text, "用地红线", "红线", "REDLINE"))
            {
                return "用地红线";
            }

            // The site-boundary group is tested before the wall/fence group here.
            // ResolveSpatialKindRefined uses the opposite order, so a name holding both kinds of
            // keyword gets the boundary category here but FENCE_WALL as its kind.
            if (ContainsAny(text, "厂界", "用地界限", "用地界线", "用地边界", "BOUNDARY"))
            {
                return "厂界";
            }

            if (ContainsAny(text, "围墙", "围栏", "实体墙", "WALL", "FENCE"))
            {
                return "围墙";
            }

            if (ContainsAny(text, "厂房", "车间", "生产", "WORKSHOP", "FACTORY"))
            {
                return "厂房";
            }

            if (ContainsAny(text, "仓库", "WAREHOUSE"))
            {
                return "仓库";
            }

            if (ContainsAny(text, "储罐", "罐区", "TANK"))
            {
                return "储罐/罐区";
            }

            // Anything unmatched falls back to the generic building/structure label.
            return "建构筑物";
        }

        /// <summary>
        /// Returns a fixed upper-case kind code, such as ROAD_EDGE or WAREHOUSE, that the retreat
        /// helpers below accept. The code is built from the category, layer and display name
        /// together, so a keyword in any of the three fields counts.
        /// </summary>
        private static string ResolveSpatialKindRefined(GeneralPlanMarkedEntityRecord record)
        {
            // The fields are joined with "|" and upper-cased. No keyword contains "|", so a match
            // cannot span two fields. For example, Category "", LayerName "road_edge" and
            // DisplayName "A" give "|ROAD_EDGE|A", which returns ROAD_EDGE. A null record gives
            // just "||".
            string text = ((record?.Category ?? string.Empty) + "|" + (record?.LayerName ?? string.Empty) + "|" + (record?.DisplayName ?? string.Empty)).ToUpperInvariant();
            if (ContainsAny(text, "道路中线", "道路中心线", "路中线", "ROAD_CENTER"))
            {
                return "ROAD_CENTER";
            }

            if (ContainsAny(text, "道路边线", "道路红线", "道路边界", "路边线", "ROAD_EDGE"))
            {
                return "ROAD_EDGE";
            }

            // Road names that are neither centre line nor edge get their own ROAD kind, not
            // ROAD_EDGE as in ResolveRefinedCategory.
            if (ContainsAny(text, "道路", "ROAD"))
            {
                return "ROAD";
            }

            if (ContainsAny(text, "用地红线", "红线", "REDLINE"))
            {
                return "REDLINE";
            }

            // Walls and fences are checked before site boundaries, so a name holding both kinds of
            // keyword is classed as FENCE_WALL.
            if (ContainsAny(text, "围墙", "围栏", "实体墙", "WALL", "FENCE"))
            {
                return "FENCE_WALL";
            }

            if (ContainsAny(text, "厂界", "用地界限", "用地界线", "用地边界", "BOUNDARY"))
            {
                return "SITE_BOUNDARY";
            }

            // Warehouse is tested before workshop here, the reverse of ResolveRefinedCategory. A
            // name with both keywords gets WAREHOUSE as its kind but the workshop category there.
            if (ContainsAny(text, "仓库", "WAREHOUSE"))
            {
                return "WAREHOUSE";
            }

            if (ContainsAny(text, "厂房", "车间", "生产", "WORKSHOP", "FACTORY"))
            {
                return "WORKSHOP";
            }

            if (ContainsAny(text, "储罐", "罐区", "TANK"))
            {
                return "TANK";
            }

            return "BUILDING";
        }

        /// <summary>
        /// True only for the six boundary and road kinds: REDLINE, SITE_BOUNDARY, FENCE_WALL,
        /// ROAD_EDGE, ROAD_CENTER and ROAD. These are the same six that ResolveRetreatKindSortKey
        /// ranks 1 to 6. The comparison ignores case, and a null kind gives false.
        /// </summary>
        private static bool IsRetreatTargetKind(string kind)
        {
            return string.Equals(kind, "REDLINE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "SITE_BOUNDARY", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "FENCE_WALL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "ROAD_EDGE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "ROAD_CENTER", StringComparison.OrdinalIgnoreCase)
                || string.Equals(kind, "ROAD", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a kind code back into a Chinese label for report text. The switch is exact and
        /// case-sensitive, unlike IsRetreatTargetKind. A lower-case "road" therefore falls to the
        /// default branch and is returned unchanged.
        /// </summary>
        private static string ResolveSpatialKindLabel(string kind)
        {
            switch (kind ?? string.Empty)
            {
                case "REDLINE":
                    return "用地红线";
                case "SITE_BOUNDARY":
                    return "厂界";
                case "FENCE_WALL":
                    return "围墙";
                case "ROAD_EDGE":
                    return "道路边线";
                case "ROAD_CENTER":
                    return "道路中线";
                case "ROAD":
                    return "道路";
                case "WAREHOUSE":
                    return "仓库";
                case "WORKSHOP":
                    return "厂房/车间";
                case "TANK":
                    return "储罐/罐区";
                case "BUILDING":
                    return "建构筑物";
                default:
                    // Null or blank kinds get the generic object label. Any other unknown code is
                    // printed as it stands, so new kinds still show something readable.
                    return string.IsNullOrWhiteSpace(kind) ? "对象" : kind;
            }
        }

        /// <summary>
        /// Ranks retreat target kinds for sorting, from red line (1) through road (6). Every other
        /// kind, including null and differently-cased codes, gets 99 and sorts after all of them.
        /// </summary>
        private static int ResolveRetreatKindSortKey(string kind)
        {
            switch (kind ?? string.Empty)
            {
                case "REDLINE":
                    return 1;
                case "SITE_BOUNDARY":
                    return 2;
                case "FENCE_WALL":
                    return 3;
                case "ROAD_EDGE":
                    return 4;
                case "ROAD_CENTER":
                    return 5;
                case "ROAD":
                    return 6;
                default:
                    return 99;
            }
        }

        /// <summary>
        /// Builds a grouping key from layer, category and entity type joined with "|". Null fields
        /// become empty segments, so a record with LayerName "L", no category and EntityType "LINE"
        /// gives "L||LINE". A null record gives an empty key.
        /// </summary>
        private static string BuildGroupKey(GeneralPlanMarkedEntityRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            return string.Join("|",
                record.LayerName ?? string.Empty,
                record.Category ?? string.Empty,
                record.EntityType ?? string.Empty);
        }

        /// <summary>
        /// Builds the basic report: header, drawing info, project overview, marked-record table,
        /// batch-group table and totals. It returns an empty string when there are no records, no
        /// groups, no project name and no standard summary.
        /// </summary>
        private string BuildSummaryText()
        {
            GeneralPlanPreferenceRecord preference = LoadPreference();
            IReadOnlyList<GeneralPlanMarkedEntityRecord> markedRecords = _markedEntityStore.LoadByDrawing(BuildDrawingKey());
            IReadOnlyList<GeneralPlanBatchGroupRecord> batchGroups = _batchGroupStore.LoadByDrawing(BuildDrawingKey());

            // The preference record is dereferenced without a null check, so LoadPreference must
            // return an object.
            if (markedRecords.Count == 0 && batchGroups.Count == 0 && string.IsNullOrWhiteSpace(preference.ProjectName) && string.IsNullOrWhiteSpace(preference.StandardSummary))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("========================================");
            builder.AppendLine("智慧总图审查结果单");
            builder.AppendLine("========================================");
            builder.AppendLine();
            builder.AppendLine("[成果信息]");
            // The timestamp uses local time, so two calls a second apart produce different text
            // even for identical data.
            builder.AppendLine($"生成时间  : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            builder.AppendLine($"宿主平台  : {_environment.Platform}");
            builder.AppendLine($"图纸名称  : {SafeValue(_environment.CurrentDrawingName, "MODEL")}");
            builder.AppendLine($"图纸路径  : {SafeValue(_environment.CurrentDrawingPath, "(未获取)")}");
            builder.AppendLine();
            builder.AppendLine("[项目概况]");
            builder.AppendLine($"项目名称  : {SafeValue(preference.ProjectName, "(未填写)")}");
            // Without a stored project key, the line shows the drawing key used to load the
            // stores.
            builder.AppendLine($"项目键    : {SafeValue(preference.ProjectKey, BuildDrawingKey())}");
            builder.AppendLine($"文字图层  : {SafeValue(preference.PreferredTextLayer, "(未提取)")}");
            builder.AppendLine($"规范摘要  : {SafeValue(preference.StandardSummary, "(未填写)")}");
            // The object total is the sum of each group's Count, not the number of groups. For
            // example, groups of 3 and 5 print 2 groups and 8 objects.
            builder.AppendLine($"统计摘要  : 标记记录 {markedRecords.Count} 条；分组结果 {batchGroups.Count} 组；汇总对象 {batchGroups.Sum(item => item.Count)} 个");

            if (markedRecords.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("[标记记录]");
                builder.AppendLine("名称 | 类别 | 图层 | 句柄");
                builder.AppendLine("----------------------------------------");
                // Rows are ordered by category and then display name, so the table layout does not
                // depend on the order the store returns.
                foreach (GeneralPlanMarkedEntityRecord record in markedRecords.OrderBy(item => item.Category).ThenBy(item => item.DisplayName))
                {
                    builder.AppendLine($"{record.DisplayName} | {record.Category} | {record.LayerName} | {SafeValue(record.EntityHandle, "(无句柄)")}");
                }

                builder.AppendLine($"合计 | 标记记录总数 | {markedRecords.Count} 条");
            }

            if (batchGroups.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("[批量转换分组]");
                builder.AppendLine("类别 | 图层 | 类型 | 数量 | 句柄样本 | 名称样本");
                builder.AppendLine("----------------------------------------");
                foreach (GeneralPlanBatchGroupRecord group in batchGroups.OrderBy(item => item.Category).ThenBy(item => item.LayerName))
                {
                    // Only the first three handles and three sample names of each group are
                    // printed, which keeps rows short for large groups. The Count column still
                    // shows the full size.
                    builder.AppendLine($"{group.Category} | {group.LayerName} | {SafeValue(group.EntityType, "(未知类型)")} | {group.Count} | {string.Join(",", group.Handles.Take(3))} | {string.Join("、", group.SampleNames.Take(3))}");
                }

                builder.AppendLine($"合计 | 分组总数 | {batchGroups.Count} 组 | 总对象数 | {batchGroups.Sum(item => item.Count)}");
            }

            builder.AppendLine();
            builder.AppendLine("[成果统计]");
            builder.AppendLine($"标记记录总数 : {markedRecords.Count}");
            builder.AppendLine($"分组结果总数 : {batchGroups.Count}");
            builder.AppendLine($"汇总对象总数 : {batchGroups.Sum(item => item.Count)}");
            // TrimEnd drops the trailing newline so callers can append sections without doubled
            // blank lines.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Produces the same sections as BuildSummaryText plus a layer-diagnostics block and three
        /// extra totals. Layer diagnostics alone are enough to make the report non-empty.
        /// </summary>
        private string BuildSummaryTextEnhanced()
        {
            GeneralPlanPreferenceRecord preference = LoadPreference();
            IReadOnlyList<GeneralPlanMarkedEntityRecord> markedRecords = _markedEntityStore.LoadByDrawing(BuildDrawingKey());
            IReadOnlyList<GeneralPlanBatchGroupRecord> batchGroups = _batchGroupStore.LoadByDrawing(BuildDrawingKey());
            GeneralPlanLayerDiagnostics diagnostics = BuildLayerDiagnostics();
            if (markedRecords.Count == 0 && batchGroups.Count == 0 && !diagnostics.HasContent && string.IsNullOrWhiteSpace(preference.ProjectName) && string.IsNullOrWhiteSpace(preference.StandardSummary))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("========================================");
            builder.AppendLine("智慧总图审查结果");
            builder.AppendLine("========================================");
            builder.AppendLine();
            builder.AppendLine("[成果信息]");
            builder.AppendLine($"生成时间  : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            builder.AppendLine($"宿主平台  : {_environment.Platform}");
            builder.AppendLine($"图纸名称  : {SafeValue(_environment.CurrentDrawingName, "MODEL")}");
            builder.AppendLine($"图纸路径  : {SafeValue(_environment.CurrentDrawingPath, "(未获取)")}");
            builder.AppendLine();
            builder.AppendLine("[项目概况]");
            builder.AppendLine($"项目名称  : {SafeValue(preference.ProjectName, "(未填写)")}");
            builder.AppendLine($"项目键    : {SafeValue(preference.ProjectKey, BuildDrawingKey())}");
            builder.AppendLine($"文字图层  : {SafeValue(preference.PreferredTextLayer, "(未提取)")}");
            builder.AppendLine($"规范摘要  : {SafeValue(preference.StandardSummary, "(未填写)")}");
            builder.AppendLine($"统计摘要  : 标记记录 {markedRecords.Count} 条；分组结果 {batchGroups.Count} 组；汇总对象 {batchGroups.Sum(item => item.Count)} 个");

            // The diagnostics block appears only when diagnostics report content. Each name list
            // below is printed only if non-empty.
            if (diagnostics.HasContent)
            {
                builder.AppendLine();
                builder.AppendLine("[图层诊断]");
                builder.AppendLine($"标准图层总数 : {diagnostics.StandardLayerCount}");
                builder.AppendLine($"已建标准图层 : {diagnostics.ExistingStandardLayers.Count}");
                builder.AppendLine($"已用标准图层 : {diagnostics.UsedStandardLayers.Count}");
                builder.AppendLine($"缺失标准图层 : {diagnostics.MissingStandardLayers.Count}");
                builder.AppendLine($"空图层(未用) : {diagnostics.EmptyStandardLayers.Count}");
                builder.AppendLine($"关闭/冻结/锁定 : {diagnostics.OffOrFrozenOrLockedLayers.Count}");
                if (diagnostics.MissingStandardLayers.Count > 0)
                {
                    // Each layer-name list is capped at its first twelve entries. The count lines
                    // above still give the full numbers.
                    builder.AppendLine($"缺失图层     : {string.Join("、", diagnostics.MissingStandardLayers.Take(12))}");
                }

                if (diagnostics.EmptyStandardLayers.Count > 0)
                {
                    builder.AppendLine($"空图层(未用) : {string.Join("、", diagnostics.EmptyStandardLayers.Take(12))}");
                }

                if (diagnostics.OffOrFrozenOrLockedLayers.Count > 0)
                {
                    builder.AppendLine($"需注意图层   : {string.Join("、", diagnostics.OffOrFrozenOrLockedLayers.Take(12))}");
                }

                if (diagnostics.UsedStandardLayers.Count > 0)
                {
                    builder.AppendLine($"已用标准图层 : {string.Join("、", diagnostics.UsedStandardLayers.Take(12))}");
                }

                if (diagnostics.NonStandardUsedLayers.Count > 0)
                {
                    builder.AppendLine($"非标准已用层 : {string.Join("、", diagnostics.NonStandardUsedLayers.Take(12))}");
                }
            }

            if (markedRecords.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("[标记记录]");
                builder.AppendLine("名称 | 类别 | 图层 | 句柄");
                builder.AppendLine("----------------------------------------");
                foreach (GeneralPlanMarkedEntityRecord record in markedRecords.OrderBy(item => item.Category).ThenBy(item => item.DisplayName))
                {
                    builder.AppendLine($"{record.DisplayName} | {record.Category} | {record.LayerName} | {SafeValue(record.EntityHandle, "(无句柄)")}");
                }

                builder.AppendLine($"合计 | 标记记录总数 | {markedRecords.Count} 条");
            }

            if (batchGroups.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("[批量转换分组]");
                builder.AppendLine("类别 | 图层 | 类型 | 数量 | 句柄样本 | 名称样本");
                builder.AppendLine("----------------------------------------");
                foreach (GeneralPlanBatchGroupRecord group in batchGroups.OrderBy(item => item.Category).ThenBy(item => item.LayerName))
                {
                    builder.AppendLine($"{group.Category} | {group.LayerName} | {SafeValue(group.EntityType, "(未知类型)")} | {group.Count} | {string.Join(",", group.Handles.Take(3))} | {string.Join("、", group.SampleNames.Take(3))}");
                }

                builder.AppendLine($"合计 | 分组总数 | {batchGroups.Count} 组 | 汇总对象数 | {batchGroups.Sum(item => item.Count)}");
            }

            builder.AppendLine();
            builder.AppendLine("[成果统计]");
            builder.AppendLine($"标记记录总数 : {markedRecords.Count}");
            builder.AppendLine($"分组结果总数 : {batchGroups.Count}");
            builder.AppendLine($"汇总对象总数 : {batchGroups.Sum(item => item.Count)}");
            // These three totals are printed even when the diagnostics block was skipped, so they
            // show whatever counts diagnostics holds at that point.
            builder.AppendLine($"标准图层已用 : {diagnostics.UsedStandardLayers.Count}");
            builder.AppendLine($"标准图层缺失 : {diagnostics.MissingStandardLayers.Count}");
            builder.AppendLine($"非标准已用层 : {diagnostics.NonStandardUsedLayers.Count}");
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds the full review report. It runs the enhanced summary, then appends directional
        /// adjacency statistics, per-building combined, retreat and fire outputs, and the merged
        /// issue list. The order matters: external issues are imported before anything is loaded,
        /// so they appear in the review issue store read below.
        /// </summary>
        private string BuildSummaryTextFinal()
        {
            TryImportExternalReviewIssues();
            string drawingKey = BuildDrawingKey();
            // BuildSummaryTextEnhanced builds layer diagnostics itself, and the next line builds
            // them again for the issue merge.
            string baseSummary = BuildSummaryTextEnhanced();
            GeneralPlanLayerDiagnostics diagnostics = BuildLayerDiagnostics();
            IReadOnlyList<GeneralPlanMarkedEntityRecord> markedRecords = _markedEntityStore.LoadByDrawing(drawingKey);
            List<GeneralPlanReviewIssueRecord> issues = BuildSummaryIssues(_reviewIssueStore.LoadByDrawing(drawingKey), diagnostics, markedRecords, drawingKey).ToList();
            // Three tables come from the same issue list. The combined one passes an empty review
            // type, and the other two filter on "Retreat" and "Fire". All three are then merged
            // into per-building details.
            List<DirectionalAdjacencySummary> directionalSummaries = BuildDirectionalAdjacencySummaries(issues).ToList();
            List<DirectionalAdjacencySummary> retreatDirectionalSummaries = BuildDirectionalAdjacencySummariesByReviewType(issues, "Retreat").ToList();
            List<DirectionalAdjacencySummary> fireDirectionalSummaries = BuildDirectionalAdjacencySummariesByReviewType(issues, "Fire").ToList();
            List<DirectionalAdjacencyDetail> allDirectionalDetails = BuildDirectionalAdjacencyDetails(directionalSummaries, retreatDirectionalSummaries, fireDirectionalSummaries).ToList();
            DirectionalAdjacencyStatistics directionalStatistics = BuildDirectionalAdjacencyStatistics(issues);
            // With no issues and no adjacency rows, the enhanced summary is returned unchanged,
            // which may be an empty string.
            if (issues.Count == 0 && directionalSummaries.Count == 0)
            {
                return baseSummary;
            }

            StringBuilder builder = new StringBuilder();
            // A blank base summary is skipped, so the report can start directly with the adjacency
            // or issue sections.
            if (!string.IsNullOrWhiteSpace(baseSummary))
            {
                builder.AppendLine(baseSummary.TrimEnd());
                builder.AppendLine();
            }

            if (directionalSummaries.Count > 0)
            {
                builder.AppendLine("[四向相邻统计]");
                builder.AppendLine($"对象总数    : {directionalStatistics.SourceCount}");
                builder.AppendLine($"方向总数    : {directionalStatistics.DirectionCount}");
                builder.AppendLine($"合规方向数  : {directionalStatistics.CompliantCount}");
                builder.AppendLine($"不足方向数  : {directionalStatistics.WarningCount}");
                builder.AppendLine($"缺项方向数  : {directionalStatistics.MissingCount}");
                builder.AppendLine($"退界方向数  : {directionalStatistics.RetreatCount}");
                builder.AppendLine($"消防方向数  : {directionalStatistics.FireCount}");
                builder.AppendLine();
                builder.AppendLine("[四向相邻关系]");
                builder.AppendLine("建筑/构筑 | 左侧 | 右侧 | 上侧 | 下侧");
                builder.AppendLine("----------------------------------------");
                foreach (DirectionalAdjacencySummary summary in directionalSummaries)
                {
                    // Unnamed sources fall back to their layer name, then to a placeholder.
                    // Missing direction texts print a "not output" marker instead of an empty
                    // cell.
                    builder.AppendLine($"{SafeValue(summary.SourceName, SafeValue(summary.SourceLayer, "(未命名)"))} | {SafeValue(summary.LeftText, "未输出")} | {SafeValue(summary.RightText, "未输出")} | {SafeValue(summary.TopText, "未输出")} | {SafeValue(summary.BottomText, "未输出")}");
                }

                builder.AppendLine($"合计 | 相邻关系对象总数 | {directionalSummaries.Count} 项");
                builder.AppendLine();
                builder.AppendLine("[每栋楼完整相邻输出]");
                foreach (DirectionalAdjacencyDetail detailItem in allDirectionalDetails)
                {
                    builder.AppendLine($"建筑/构筑: {SafeValue(detailItem.SourceName, SafeValue(detailItem.SourceLayer, "(未命名)"))}");
                    builder.AppendLine($"综合-左/右/上/下: {SafeValue(detailItem.LeftText, "未输出")} | {SafeValue(detailItem.RightText, "未输出")} | {SafeValue(detailItem.TopText, "未输出")} | {SafeValue(detailItem.BottomText, "未输出")}");
                    builder.AppendLine($"退界-左/右/上/下: {SafeValue(detailItem.LeftRetreatText, "未输出")} | {SafeValue(detailItem.RightRetreatText, "未输出")} | {SafeValue(detailItem.TopRetreatText, "未输出")} | {SafeValue(detailItem.BottomRetreatText, "未输出")}");
                    builder.AppendLine($"消防-左/右/上/下: {SafeValue(detailItem.LeftFireText, "未输出")} | {SafeValue(detailItem.RightFireText, "未输出")} | {SafeValue(detailItem.TopFireText, "未输出")} | {SafeValue(detailItem.BottomFireText, "未输出")}");
                    builder.AppendLine("----------------------------------------");
                }

                builder.AppendLine();
            }

            if (retreatDirectionalSummaries.Count > 0)
            {
                builder.AppendLine("[退界逐面配对]");
                builder.AppendLine("建筑/构筑 | 左侧 | 右侧 | 上侧 | 下侧");
                builder.AppendLine("----------------------------------------");
                foreach (DirectionalAdjacencySummary summary in retreatDirectionalSummaries)
                {
                    builder.AppendLine($"{SafeValue(summary.SourceName, SafeValue(summary.SourceLayer, "(未命名)"))} | {SafeValue(summary.LeftText, "未输出")} | {SafeValue(summary.RightText, "未输出")} | {SafeValue(summary.TopText, "未输出")} | {SafeValue(summary.BottomText, "未输出")}");
                }

                builder.AppendLine($"合计 | 退界对象总数 | {retreatDirectionalSummaries.Count} 项");
                builder.AppendLine();
            }

            if (fireDirectionalSummaries.Count > 0)
            {
                builder.AppendLine("[消防逐面配对]");
                builder.AppendLine("建筑/构筑 | 左侧 | 右侧 | 上侧 | 下侧");
                builder.AppendLine("----------------------------------------");
                foreach (DirectionalAdjacencySummary summary in fireDirectionalSummaries)
                {
                    builder.AppendLine($"{SafeValue(summary.SourceName, SafeValue(summary.SourceLayer, "(未命名)"))} | {SafeValue(summary.LeftText, "未输出")} | {SafeValue(summary.RightText, "未输出")} | {SafeValue(summary.TopText, "未输出")} | {SafeValue(summary.BottomText, "未输出")}");
                }

                builder.AppendLine($"合计 | 消防对象总数 | {fireDirectionalSummaries.Count} 项");
                builder.AppendLine();
            }

            // The issue section is always written once this point is reached, even if only
            // adjacency rows exist. In that case it ends with a total of 0.
            builder.AppendLine("[审查问题]");
            builder.AppendLine("类型 | 规则 | 严重级 | 来源 | 对象关系 | 实测/要求");
            builder.AppendLine("----------------------------------------");
            // Issues are sorted by source, then direction, review type and rule code, so each
            // building's findings are listed together by side.
            foreach (GeneralPlanReviewIssueRecord issue in issues.OrderBy(item => item.SourceName).ThenBy(item => ResolveIssueDirection(item)).ThenBy(item => item.ReviewType).ThenBy(item => item.RuleCode))
            {
                builder.AppendLine($"{SafeValue(issue.ReviewType, "(未分类)")} | {SafeValue(issue.RuleCode, "(无规则)")} | {SafeValue(issue.Severity, "(未分级)")} | {SafeValue(issue.SourceName, SafeValue(issue.SourceLayer, "(未命名)"))} | {BuildIssuePairText(issue)} | {FormatIssueValue(issue)}");
            }

            builder.AppendLine($"合计 | 审查问题总数 | {issues.Count} 条");
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Merges stored review issues with issues derived from marked-entity geometry. Synthetic
        /// issues from layer diagnostics are added only when both sources are empty. A null or
        /// empty stored list is accepted.
        /// </summary>
        private static IReadOnlyList<GeneralPlanReviewIssueRecord> BuildSummaryIssues(IReadOnlyList<GeneralPlanReviewIssueRecord> issues, GeneralPlanLayerDiagnostics diagnostics, IReadOnlyList<GeneralPlanMarkedEntityRecord> records, string drawingKey)
        {
            List<GeneralPlanReviewIssueRecord> merged = new List<GeneralPlanReviewIssueRecord>();
            if (issues != null && issues.Count > 0)
            {
                merged.AddRange(issues);
            }

            merged.AddRange(BuildGeometryReviewIssues(records, drawingKey));

            if (merged.Count == 0 && diagnostics != null)
            {
                merged.AddRange(BuildSyntheticIssuesFromDiagnostics(diagnostics));
            }

            // Duplicates are removed by BuildIssueKey, ignoring case, and the first of each group
            // is kept. Stored issues are added first, so a stored issue hides a geometry issue
            // with the same key.
            return merged
                .GroupBy(BuildIssueKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Builds the combined adjacency table by passing an empty review type to the typed
        /// builder. BuildSummaryTextFinal prints it alongside the "Retreat" and "Fire" tables.
        /// </summary>
        private static IReadOnlyList<DirectionalAdjacencySummary> BuildDirectionalAdjacencySummaries(IReadOnlyList<GeneralPlanReviewIssueRecord> issues)
        {
            return BuildDirectionalAdjacencySummariesByReviewType(issues, string.Empty);
        }
    }
}
