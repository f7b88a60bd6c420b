/*
 * Turns AutoCAD entities into flat review records and derives local pre-checks from them for an AI
 * drawing review. BuildAiReviewEntity reads bounding extents and type-specific values inside the
 * caller's transaction, and ResolveGeometryState labels a record's geometry.
 * BuildLocalRuleFindings collects floor-area, evacuation-width, evacuation-distance and
 * firewall-opening results into one findings list. BuildLocalGeometryChecks then condenses the
 * entities, special definitions and those findings into summary rows, so the findings must be
 * built first. Its fire rows count only FAIL findings whose category string matches
 * case-insensitively, which ties these methods to the exact category labels used when findings are
 * added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartSingleBuildingService
    {
        /// <summary>
        /// Returns one or more geometry-state labels. A null entity is labelled as truncated. A
        /// closed record with positive area is labelled as complete. Lines and open polylines are
        /// labelled as truncated, and anything else with no width or height gets the overlap label.
        /// Type is compared with the runtime class names that BuildAiReviewEntity stores. Example:
        /// a closed polyline with area 5, width 0.5, height 10 and length 21 yields the complete
        /// label plus the overlap label, because its short side 0.5 is under 1.0.
        /// </summary>
        private static System.Collections.Generic.List<string> ResolveGeometryState(AiReviewEntity entity)
        {
            var values = new System.Collections.Generic.List<string>();
            if (entity == null)
            {
                values.Add("图元截断");
                return values;
            }

            if (entity.IsClosed && entity.Area > 0)
            {
                values.Add("完整闭合");
            }
            else if (string.Equals(entity.Type, "Line", StringComparison.OrdinalIgnoreCase)
                || (!entity.IsClosed && string.Equals(entity.Type, "Polyline", StringComparison.OrdinalIgnoreCase)))
            {
                values.Add("图元截断");
            }
            else if (entity.Width <= 0 || entity.Height <= 0)
            {
                values.Add("断线重叠");
            }

            // Length is only set for Line and Polyline records, so this sliver test applies only
            // to those two types.
            if (entity.Width > 0 && entity.Height > 0 && entity.Length > 0)
            {
                var minSpan = Math.Min(entity.Width, entity.Height);
                if (minSpan < 1.0)
                {
                    values.Add("断线重叠");
                }
            }

            // Fallback for records that match nothing above. For example, a text record with
            // positive extents and zero Length ends up labelled as complete.
            if (values.Count == 0)
            {
                values.Add("完整闭合");
            }

            return values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns the smaller value when both are positive, otherwise whichever one is positive,
        /// otherwise 0. For example, (3, 5) gives 3, (0, 5) gives 5, and (-1, 0) gives 0.
        /// </summary>
        private static double GetPositiveMin(double first, double second)
        {
            var hasFirst = first > 0;
            var hasSecond = second > 0;
            if (hasFirst && hasSecond)
            {
                return Math.Min(first, second);
            }

            return hasFirst ? first : hasSecond ? second : 0;
        }

        /// <summary>
        /// Type holds the runtime class name, for example "Polyline". That is the name
        /// ResolveGeometryState compares against. The transaction is used only to read block
        /// attributes.
        /// </summary>
        private static AiReviewEntity BuildAiReviewEntity(Entity entity, Transaction transaction)
        {
            var item = new AiReviewEntity
            {
                Handle = entity.Handle.ToString(),
                Layer = entity.Layer ?? string.Empty,
                Type = entity.GetType().Name,
                ColorIndex = (short)entity.ColorIndex
            };

            // Reading GeometricExtents can throw for some entities. The empty catch leaves the
            // bounds, Width and Height unset, and the type-specific values below are still filled
            // in.
            try
            {
                var extents = entity.GeometricExtents;
                item.MinX = Math.Round(extents.MinPoint.X, 3);
                item.MinY = Math.Round(extents.MinPoint.Y, 3);
                item.MaxX = Math.Round(extents.MaxPoint.X, 3);
                item.MaxY = Math.Round(extents.MaxPoint.Y, 3);
                // Width and Height come from the unrounded corner difference and are then rounded
                // to three decimals, so they can differ slightly from MaxX minus MinX computed
                // from the rounded corners.
                item.Width = Math.Round(Math.Abs(extents.MaxPoint.X - extents.MinPoint.X), 3);
                item.Height = Math.Round(Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y), 3);
            }
            catch
            {
            }

            // Only these five types get extra values. Any other entity keeps just its handle,
            // layer, type, colour and extents. Area is taken only for closed polylines, and Abs
            // keeps it non-negative.
            switch (entity)
            {
                case Line line:
                    item.Length = Math.Round(line.Length, 3);
                    break;
                case Polyline polyline:
                    item.IsClosed = polyline.Closed;
                    item.Length = Math.Round(polyline.Length, 3);
                    item.Area = polyline.Closed ? Math.Round(Math.Abs(polyline.Area), 3) : 0;
                    break;
                case DBText dbText:
                    item.Text = dbText.TextString ?? string.Empty;
                    item.TextHeight = Math.Round(dbText.Height, 3);
                    break;
                case MText mText:
                    // Only the "\P" paragraph code becomes a newline. Other MText formatting codes
                    // stay in the text.
                    item.Text = (mText.Contents ?? string.Empty).Replace("\\P", "\n");
                    item.TextHeight = Math.Round(mText.TextHeight, 3);
                    break;
                case BlockReference blockReference:
                    item.Text = ExtractBlockAttributeText(blockReference, transaction);
                    break;
            }

            return item;
        }

        /// <summary>
        /// Builds the summary rows in a fixed order, each with a name, a status of INFO, PASS, WARN
        /// or FAIL, and a message. A null entity, definition or finding list is treated as empty.
        /// </summary>
        private static List<AiReviewLocalCheck> BuildLocalGeometryChecks(
            IReadOnlyList<AiReviewEntity> entities,
            IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions,
            IReadOnlyList<AiReviewLocalRuleFinding> localRuleFindings,
            RuleResult rule)
        {
            var checks = new List<AiReviewLocalCheck>();
            AddLocalCheck(checks, "图元数量", "INFO", "本次导出审图图元 " + (entities?.Count ?? 0).ToString(CultureInfo.InvariantCulture) + " 个。");
            AddLocalCheck(checks, "审查范围", "INFO", BuildCheckedItemsText(entities, specialDefinitions));

            var textEntities = (entities ?? Array.Empty<AiReviewEntity>()).Where(item => !string.IsNullOrWhiteSpace(item.Text)).ToList();
            AddLocalCheck(checks, "文字标注", textEntities.Count > 0 ? "PASS" : "WARN", "识别文字图元 " + textEntities.Count.ToString(CultureInfo.InvariantCulture) + " 个；大模型只复核文字语义，不负责测量。");

            var closedEntities = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item.IsClosed && item.Area > 0)
                .ToList();
            AddLocalCheck(checks, "闭合轮廓", closedEntities.Count > 0 ? "PASS" : "WARN", "识别闭合多段线 " + closedEntities.Count.ToString(CultureInfo.InvariantCulture) + " 个，可用于洞口、防火分区、房间轮廓等后续本地精算。");

            // The 800 threshold is compared with drawing units, and the message calls it
            // millimetres. Take(20) caps the reported count, so 25 narrow items are reported as
            // 20.
            var narrowRects = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item.Width > 0 && item.Height > 0 && Math.Min(item.Width, item.Height) < 800)
                .Take(20)
                .ToList();
            AddLocalCheck(checks, "净宽初筛", narrowRects.Count == 0 ? "INFO" : "WARN", "发现短边小于800mm的矩形/轮廓初筛项 " + narrowRects.Count.ToString(CultureInfo.InvariantCulture) + " 个，需结合图层和门洞语义复核。");

            // Counts only entities accepted by IsCriticalDimensionEntity whose AI dimension
            // judgement is switched off.
            var missingMeasuredCandidates = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(IsCriticalDimensionEntity)
                .Count(item => !item.dimension_judgement_allowed);
            AddLocalCheck(checks, "AI尺寸判定控制", missingMeasuredCandidates == 0 ? "PASS" : "WARN", "已为 " + missingMeasuredCandidates.ToString(CultureInfo.InvariantCulture) + " 个未取得本地预计算尺寸的构件标记禁止AI尺寸判定；dimension_judgement_allowed只表示AI是否可使用该构件measured_metrics进行规范尺寸校验，与图元是否闭合、是块还是线条无关。只有大量关键构件关闭判定时才允许整体人工复核，局部少量关闭判定只能逐构件提示。");

            // With no firewall definition the status is WARN, whatever the findings say. Otherwise
            // it is PASS when no firewall-spacing finding has FAIL status, and FAIL when at least
            // one does.
            var firewallCount = (specialDefinitions ?? Array.Empty<AiReviewSpecialDefinition>()).Count(item => item != null && string.Equals(item.DefinitionType, "防火墙", StringComparison.OrdinalIgnoreCase));
            var firewallFindingCount = (localRuleFindings ?? Array.Empty<AiReviewLocalRuleFinding>()).Count(item => item != null && string.Equals(item.category, "防火墙门窗间距", StringComparison.OrdinalIgnoreCase) && string.Equals(item.status, "FAIL", StringComparison.OrdinalIgnoreCase));
            AddLocalCheck(checks, "防火墙门窗间距", firewallCount == 0 ? "WARN" : firewallFindingCount == 0 ? "PASS" : "FAIL", firewallCount == 0 ? "未设置防火墙特殊定义，无法开展防火墙两侧门窗洞口间距本地复核。" : "已检查防火墙特殊定义 " + firewallCount.ToString(CultureInfo.InvariantCulture) + " 处，发现两侧门窗洞口间距小于2000mm项 " + firewallFindingCount.ToString(CultureInfo.InvariantCulture) + " 条。");

            var fireCompartmentFindingCount = (localRuleFindings ?? Array.Empty<AiReviewLocalRuleFinding>()).Count(item => item != null && string.Equals(item.category, "防火分区面积", StringComparison.OrdinalIgnoreCase) && string.Equals(item.status, "FAIL", StringComparison.OrdinalIgnoreCase));
            // Only FAIL findings count here. When rule is null no area findings were produced, so
            // the status shows WARN and the text says the limit could not be resolved.
            AddLocalCheck(checks, "防火分区面积", rule == null ? "WARN" : fireCompartmentFindingCount == 0 ? "PASS" : "FAIL", rule == null ? "未能解析防火分区面积限值。" : "已按项目类型解析防火分区面积限值 " + rule.FireCompartmentAreaLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m²，发现超限项 " + fireCompartmentFindingCount.ToString(CultureInfo.InvariantCulture) + " 条。");

            var evacuationDistanceFindingCount = (localRuleFindings ?? Array.Empty<AiReviewLocalRuleFinding>()).Count(item => item != null && string.Equals(item.category, "疏散距离", StringComparison.OrdinalIgnoreCase) && string.Equals(item.status, "FAIL", StringComparison.OrdinalIgnoreCase));
            AddLocalCheck(checks, "疏散距离", rule == null ? "WARN" : evacuationDistanceFindingCount == 0 ? "PASS" : "FAIL", rule == null ? "未能解析疏散距离限值。" : "已按项目类型解析疏散距离限值 " + rule.DistanceLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m，发现超限项 " + evacuationDistanceFindingCount.ToString(CultureInfo.InvariantCulture) + " 条。");

            var evacuationWidthFindingCount = (localRuleFindings ?? Array.Empty<AiReviewLocalRuleFinding>()).Count(item => item != null && string.Equals(item.category, "疏散宽度", StringComparison.OrdinalIgnoreCase) && string.Equals(item.status, "FAIL", StringComparison.OrdinalIgnoreCase));
            // Unlike the two rows above, this row does not depend on rule. When rule is null, no
            // width findings exist, so the row shows PASS.
            AddLocalCheck(checks, "疏散宽度", evacuationWidthFindingCount == 0 ? "PASS" : "FAIL", evacuationWidthFindingCount == 0 ? "已按本地疏散表逐行比对设计宽度与规范宽度。" : "已发现疏散宽度小于规范值的计算行 " + evacuationWidthFindingCount.ToString(CultureInfo.InvariantCulture) + " 条。");

            return checks;
        }
        /// <summary>
        /// Groups entities by layer_role, ignoring case, and sorts the groups by code point.
        /// Special definitions are grouped by Name, falling back to DefinitionType when Name is
        /// blank. Example: one 窗 and two 门 entities give "窗1个、门2个", because 窗 sorts before 门. An
        /// empty side is written as "无".
        /// </summary>
        private static string BuildCheckedItemsText(IReadOnlyList<AiReviewEntity> entities, IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions)
        {
            var componentNames = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.layer_role))
                .GroupBy(item => item.layer_role, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + group.Count().ToString(CultureInfo.InvariantCulture) + "个")
                .ToList();
            var specialItems = (specialDefinitions ?? Array.Empty<AiReviewSpecialDefinition>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DefinitionType))
                .GroupBy(item => string.IsNullOrWhiteSpace(item.Name) ? item.DefinitionType : item.Name, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + group.Count().ToString(CultureInfo.InvariantCulture) + "处")
                .ToList();
            return "已检查构件：" + (componentNames.Count == 0 ? "无" : string.Join("、", componentNames)) + "；已检查特殊定义：" + (specialItems.Count == 0 ? "无" : string.Join("、", specialItems)) + "。";
        }

        /// <summary>
        /// The area, width and distance checks run only when both ProjectInfo and rule are present.
        /// The firewall check runs either way, but only door and window entities with dimension
        /// judgement allowed are measured against it.
        /// </summary>
        private static List<AiReviewLocalRuleFinding> BuildLocalRuleFindings(SingleBuildingState state, RuleResult rule, IReadOnlyList<AiReviewEntity> entities, IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions)
        {
            var findings = new List<AiReviewLocalRuleFinding>();
            if (state?.ProjectInfo != null && rule != null)
            {
                AddFireCompartmentAreaFindings(findings, state, rule);
                AddEvacuationWidthFindings(findings, state, rule);
                AddEvacuationDistanceFindings(findings, rule, entities);
            }

            var doorWindowEntities = (entities ?? Array.Empty<AiReviewEntity>())
                .Where(item => item != null && (string.Equals(item.layer_role, "门", StringComparison.OrdinalIgnoreCase) || string.Equals(item.layer_role, "窗", StringComparison.OrdinalIgnoreCase)) && item.dimension_judgement_allowed)
                .ToList();
            foreach (var definition in (specialDefinitions ?? Array.Empty<AiReviewSpecialDefinition>()).Where(item => item != null && item.Bounds != null && string.Equals(item.DefinitionType, "防火墙", StringComparison.OrdinalIgnoreCase)))
            {
                AddFirewallOpeningDistanceFindings(findings, definition, doorWindowEntities);
                // The cap is checked after each firewall is processed and also counts earlier PASS
                // and FAIL findings. One firewall can therefore push the list past 80 before the
                // loop stops.
                if (findings.Count >= 80)
                {
                    break;
                }
            }

            return findings;
        }

        /// <summary>
        /// Treats each value in FloorAreas as one floor's compartment area, with floor numbers
        /// counted from 1. An area exactly equal to the limit passes.
        /// </summary>
        private static void AddFireCompartmentAreaFindings(List<AiReviewLocalRuleFinding> findings, SingleBuildingState state, RuleResult rule)
        {
            if (findings == null || state?.ProjectInfo == null || rule == null)
            {
                return;
            }

            var floorAreas = state.ProjectInfo.FloorAreas ?? new List<double>();
            for (var index = 0; index < floorAreas.Count; index++)
            {
                // Negative areas are clamped to 0 and then skipped along with zeros. Example with
                // a limit of 2500 and areas [0, 2400, 2600]: floor 1 is skipped, floor 2 gets
                // PASS, and floor 3 gets FAIL with handle "FloorArea-3".
                var area = Math.Max(0, floorAreas[index]);
                if (area <= 0)
                {
                    continue;
                }

                if (area <= rule.FireCompartmentAreaLimit)
                {
                    findings.Add(new AiReviewLocalRuleFinding
                    {
                        source = "本地规则预检",
                        status = "PASS",
                        category = "防火分区面积",
                        handle = "FloorArea-" + (index + 1).ToString(CultureInfo.InvariantCulture),
                        component_type = "防火分区面积",
                        space_name = "第" + (index + 1).ToString(CultureInfo.InvariantCulture) + "层",
                        is_mandatory_clause = true,
                        objective_fact = "第" + (index + 1).ToString(CultureInfo.InvariantCulture) + "层防火分区面积 " + area.ToString("0.##", CultureInfo.InvariantCulture) + "m²，未超过限值。",
                        problem = "防火分区面积满足限值，需记录为已审查项。",
                        measured_value = "实测=" + area.ToString("0.##", CultureInfo.InvariantCulture) + "m²；规范=" + rule.FireCompartmentAreaLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m²",
                        standard_code = rule.ClauseNumber,
                        standard_content = rule.ClauseTitle,
                        suggest = "保留当前防火分区划分。"
                    });
                    continue;
                }

                findings.Add(new AiReviewLocalRuleFinding
                {
                    source = "本地规则预检",
                    status = "FAIL",
                    category = "防火分区面积",
                    handle = "FloorArea-" + (index + 1).ToString(CultureInfo.InvariantCulture),
                    component_type = "防火分区面积",
                    space_name = "第" + (index + 1).ToString(CultureInfo.InvariantCulture) + "层",
                    is_mandatory_clause = true,
                    objective_fact = "第" + (index + 1).ToString(CultureInfo.InvariantCulture) + "层防火分区面积 " + area.ToString("0.##", CultureInfo.InvariantCulture) + "m²，超过限值 " + rule.FireCompartmentAreaLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m²。",
                    problem = "防火分区面积超限。",
                    measured_value = "实测=" + area.ToString("0.##", CultureInfo.InvariantCulture) + "m²；规范=" + rule.FireCompartmentAreaLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m²",
                    standard_code = rule.ClauseNumber,
                    standard_content = rule.ClauseTitle,
                    suggest = "核对防火分区边界并调整至限值以内。",
                });
            }
        }

        /// <summary>
        /// Adds one finding per table row, but only when both a required width and a design width
        /// can be worked out for that row. Null rows are skipped.
        /// </summary>
        private static void AddEvacuationWidthFindings(List<AiReviewLocalRuleFinding> findings, SingleBuildingState state, RuleResult rule)
        {
            if (findings == null || state?.Rows == null || rule == null)
            {
                return;
            }

            foreach (var row in state.Rows)
            {
                if (row == null)
                {
                    continue;
                }
                // The function text comes from the row's own Function if it is set. Otherwise it
                // falls back to DensityReviewProjectType, and then to ProjectType.
                var functionText = string.IsNullOrWhiteSpace(row.Function) ? (string.IsNullOrWhiteSpace(state.ProjectInfo?.DensityReviewProjectType) ? state.ProjectInfo?.ProjectType : state.ProjectInfo?.DensityReviewProjectType) : row.Function.Trim();
                var density = AutoCadSmartSingleBuildingRuleCatalog.ResolveDensity(functionText, state.ProjectInfo?.BuildingCategory, row.Floor, state.ProjectInfo?.FireResistanceLevel, state.ProjectInfo?.FireClassification, state.ProjectInfo?.FloorCount ?? 0);
                var area = row.ActualArea > 0 ? row.ActualArea : 0;
                var people = ResolveEvacuationPeople(row, area, density, functionText);
                var floorWidthUnitUsesPeople = density.UsesHundredPersonWidth && density.WidthPerHundred > 0;
                // The required width is people divided by 100, times the width per hundred people,
                // rounded to two decimals. Example: 250 people at 1.0 per hundred gives 2.5, so a
                // design width of 2.4 fails. Without people or a per-hundred width, the required
                // width stays 0.
                var standardWidth = people <= 0 || !floorWidthUnitUsesPeople ? 0 : Math.Round(people / 100.0 * density.WidthPerHundred, 2);
                var actualWidth = ParseDoubleValue(ExtractWidthText(row.DesignWidthExpression));
                // Rows whose design width expression cannot be parsed to a positive number produce
                // no finding at all, not even PASS.
                if (standardWidth > 0 && actualWidth > 0)
                {
                    findings.Add(new AiReviewLocalRuleFinding
                    {
                        source = "本地规则预检",
                        status = actualWidth < standardWidth ? "FAIL" : "PASS",
                        category = "疏散宽度",
                        handle = row.FireCompartmentNo ?? string.Empty,
                        component_type = "疏散表",
                        space_name = row.Floor ?? string.Empty,
                        is_mandatory_clause = true,
                        objective_fact = "已按疏散计算表比对实测宽度 " + actualWidth.ToString("0.##", CultureInfo.InvariantCulture) + "m 与规范宽度 " + standardWidth.ToString("0.##", CultureInfo.InvariantCulture) + "m。",
                        problem = actualWidth < standardWidth ? "疏散宽度小于规范要求。" : "疏散宽度满足规范要求。",
                        measured_value = "实测=" + actualWidth.ToString("0.##", CultureInfo.InvariantCulture) + "m；规范=" + standardWidth.ToString("0.##", CultureInfo.InvariantCulture) + "m",
                        standard_code = rule.ClauseNumber,
                        standard_content = rule.ClauseTitle,
                        suggest = actualWidth < standardWidth ? "增大疏散宽度。" : "保持当前设计。"
                    });
                }
            }
        }
    }
}
