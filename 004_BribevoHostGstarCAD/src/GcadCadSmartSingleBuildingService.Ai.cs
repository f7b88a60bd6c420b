/*
 * Produces the local, non-AI checks that go with an AI drawing review. BuildLocalRuleFindings
 * turns project state, a resolved rule and the exported entities into PASS/FAIL findings for fire
 * compartment area, evacuation width, evacuation distance and firewall opening spacing.
 * BuildLocalGeometryChecks turns entities, special definitions and a findings list into summary
 * rows. Those rows count findings by their exact category and status strings, so the category text
 * written by the finding builders must match the text the summary counts. Every number is
 * formatted with the invariant culture, so decimals always use a dot.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        /// <summary>
        /// Builds summary rows in a fixed order, each from a title, a status (INFO, PASS, WARN or
        /// FAIL) and a message. Null entity, definition or finding lists count as empty. The
        /// fire-related rows only count findings of their category, so they reflect whatever
        /// findings list the caller passes in.
        /// </summary>
        private static List<AiReviewLocalCheck> BuildLocalGeometryChecks(
            IReadOnlyList<AiReviewEntity> entities,
            IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions,
            IReadOnlyList<AiReviewLocalRuleFinding> localRuleFindings,
            RuleResult rule)
        {
            var checks = new List<AiReviewLocalCheck>();
            AddLocalCheck(checks, "图元数量", "INFO", "本次导出审图图元 " + (entities == null ? 0 : entities.Count).ToString(CultureInfo.InvariantCulture) + " 个。");
            AddLocalCheck(checks, "审查范围", "INFO", BuildCheckedItemsText(entities, specialDefinitions));

            var textEntities = (entities ?? new List<AiReviewEntity>()).Where(item => !string.IsNullOrWhiteSpace(item.Text)).ToList();
            AddLocalCheck(checks, "文字标注", textEntities.Count > 0 ? "PASS" : "WARN", "识别文字图元 " + textEntities.Count.ToString(CultureInfo.InvariantCulture) + " 个；大模型只复核文字语义，不负责测量。");

            var closedPolylines = (entities ?? new List<AiReviewEntity>()).Where(item => item.IsClosed && item.Area > 0).ToList();
            AddLocalCheck(checks, "闭合轮廓", closedPolylines.Count > 0 ? "PASS" : "WARN", "识别闭合多段线 " + closedPolylines.Count.ToString(CultureInfo.InvariantCulture) + " 个，可用于洞口、防火分区、房间轮廓等后续本地精算。");

            // An entity counts when its shorter side is under 800, e.g. 600 by 900 counts and 800
            // by 900 does not. Take(20) caps the list, so the reported number never exceeds 20
            // even when more entities qualify.
            var narrowRects = (entities ?? new List<AiReviewEntity>())
                .Where(item => item.Width > 0 && item.Height > 0 && Math.Min(item.Width, item.Height) < 800)
                .Take(20)
                .ToList();
            AddLocalCheck(checks, "净宽初筛", narrowRects.Count == 0 ? "INFO" : "WARN", "发现短边小于800mm的矩形/轮廓初筛项 " + narrowRects.Count.ToString(CultureInfo.InvariantCulture) + " 个，需结合图层和门洞语义复核。");

            // Counts entities that IsCriticalDimensionEntity accepts and whose
            // dimension_judgement_allowed flag is false, meaning the AI may not judge their
            // measured dimensions.
            var restrictedJudgements = (entities ?? new List<AiReviewEntity>())
                .Where(IsCriticalDimensionEntity)
                .Count(item => !item.dimension_judgement_allowed);
            AddLocalCheck(
                checks,
                "AI尺寸判定控制",
                restrictedJudgements == 0 ? "PASS" : "WARN",
                "已为 " + restrictedJudgements.ToString(CultureInfo.InvariantCulture) + " 个未取得本地预计算尺寸的构件标记禁止AI尺寸判定；dimension_judgement_allowed只表示AI是否可使用该构件measured_metrics进行规范尺寸校验，与图元是否闭合、是块还是线条无关。只有大量关键构件关闭判定时才允许整体人工复核，局部少量关闭判定只能逐构件提示。");

            // The definition type is compared ignoring case, and null definitions are skipped.
            var firewallDefinitions = (specialDefinitions ?? new List<AiReviewSpecialDefinition>())
                .Count(item => item != null && string.Equals(item.DefinitionType, "防火墙", StringComparison.OrdinalIgnoreCase));
            var firewallSpacingFails = (localRuleFindings ?? new List<AiReviewLocalRuleFinding>())
                .Count(item => item != null && string.Equals(item.category, "防火墙门窗间距", StringComparison.OrdinalIgnoreCase) && string.Equals(item.status, "FAIL", StringComparison.OrdinalIgnoreCase));
            // The WARN for missing firewall definitions takes priority, so FAIL findings in this
            // category are not shown without at least one firewall definition.
            AddLocalCheck(
                checks,
                "防火墙门窗间距",
                firewallDefinitions == 0 ? "WARN" : firewallSpacingFails == 0 ? "PASS" : "FAIL",
                firewallDefinitions == 0
                    ? "未设置防火墙特殊定义，无法开展防火墙两侧门窗洞口间距本地复核。"
                    : "已检查防火墙特殊定义 " + firewallDefinitions.ToString(CultureInfo.InvariantCulture) + " 处，发现两侧门窗洞口间距小于2000mm项 " + firewallSpacingFails.ToString(CultureInfo.InvariantCulture) + " 条。");

            var fireAreaFails = (localRuleFindings ?? new List<AiReviewLocalRuleFinding>())
                .Count(item => item != null && string.Equals(item.category, "防火分区面积", StringComparison.OrdinalIgnoreCase) && string.Equals(item.status, "FAIL", StringComparison.OrdinalIgnoreCase));
            // When rule is null, BuildLocalRuleFindings adds no area findings, so the row gives
            // WARN; otherwise the status depends only on the FAIL count.
            AddLocalCheck(
                checks,
                "防火分区面积",
                rule == null ? "WARN" : fireAreaFails == 0 ? "PASS" : "FAIL",
                rule == null
                    ? "未能解析防火分区面积限值。"
                    : "已按项目类型解析防火分区面积限值 " + rule.FireCompartmentAreaLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m²，发现超限项 " + fireAreaFails.ToString(CultureInfo.InvariantCulture) + " 条。");

            var evacuationDistanceFails = (localRuleFindings ?? new List<AiReviewLocalRuleFinding>())
                .Count(item => item != null && string.Equals(item.category, "疏散距离", StringComparison.OrdinalIgnoreCase) && string.Equals(item.status, "FAIL", StringComparison.OrdinalIgnoreCase));
            AddLocalCheck(
                checks,
                "疏散距离",
                rule == null ? "WARN" : evacuationDistanceFails == 0 ? "PASS" : "FAIL",
                rule == null
                    ? "未能解析疏散距离限值。"
                    : "已按项目类型解析疏散距离限值 " + rule.DistanceLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m，发现超限项 " + evacuationDistanceFails.ToString(CultureInfo.InvariantCulture) + " 条。");

            var evacuationWidthFails = (localRuleFindings ?? new List<AiReviewLocalRuleFinding>())
                .Count(item => item != null && string.Equals(item.category, "疏散宽度", StringComparison.OrdinalIgnoreCase) && string.Equals(item.status, "FAIL", StringComparison.OrdinalIgnoreCase));
            // This row does not look at rule, so an empty set of width findings, as when
            // BuildLocalRuleFindings had no rule, still reports PASS.
            AddLocalCheck(
                checks,
                "疏散宽度",
                evacuationWidthFails == 0 ? "PASS" : "FAIL",
                evacuationWidthFails == 0
                    ? "已按本地疏散表逐行比对设计宽度与规范宽度。"
                    : "已发现疏散宽度小于规范值的计算行 " + evacuationWidthFails.ToString(CultureInfo.InvariantCulture) + " 条。");

            return checks;
        }

        /// <summary>
        /// Builds one sentence that lists entity counts per layer role and special definition
        /// counts per name, e.g. two 门 entities and one 窗 entity give "门2个、窗1个". Definitions
        /// without a Name are grouped under their DefinitionType, and those with a blank
        /// DefinitionType are left out. Grouping uses the default case-sensitive comparer while
        /// sorting ignores case, so keys that differ only in case become separate entries. An empty
        /// side prints 无.
        /// </summary>
        private static string BuildCheckedItemsText(IReadOnlyList<AiReviewEntity> entities, IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions)
        {
            var layerRoles = (entities ?? new List<AiReviewEntity>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.layer_role))
                .GroupBy(item => item.layer_role)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + group.Count().ToString(CultureInfo.InvariantCulture) + "个")
                .ToList();
            var definitions = (specialDefinitions ?? new List<AiReviewSpecialDefinition>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.DefinitionType))
                .GroupBy(item => string.IsNullOrWhiteSpace(item.Name) ? item.DefinitionType : item.Name)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Key + group.Count().ToString(CultureInfo.InvariantCulture) + "处")
                .ToList();
            return "已检查构件：" + (layerRoles.Count == 0 ? "无" : string.Join("、", layerRoles)) +
                   "；已检查特殊定义：" + (definitions.Count == 0 ? "无" : string.Join("、", definitions)) + "。";
        }

        /// <summary>
        /// Area, width and distance findings are produced only when ProjectInfo and rule are both
        /// present. Firewall spacing findings are produced even without them.
        /// </summary>
        private static List<AiReviewLocalRuleFinding> BuildLocalRuleFindings(
            SingleBuildingState state,
            RuleResult rule,
            IReadOnlyList<AiReviewEntity> entities,
            IReadOnlyList<AiReviewSpecialDefinition> specialDefinitions)
        {
            var findings = new List<AiReviewLocalRuleFinding>();
            if (state?.ProjectInfo != null && rule != null)
            {
                AddFireCompartmentAreaFindings(findings, state, rule);
                AddEvacuationWidthFindings(findings, state, rule);
                AddEvacuationDistanceFindings(findings, rule, entities);
            }

            // Only door and window entities whose dimensions may be judged are passed to the
            // firewall spacing check, so unmeasured openings produce no spacing findings.
            var openings = (entities ?? new List<AiReviewEntity>())
                .Where(item => item != null &&
                               (string.Equals(item.layer_role, "门", StringComparison.OrdinalIgnoreCase) || string.Equals(item.layer_role, "窗", StringComparison.OrdinalIgnoreCase)) &&
                               item.dimension_judgement_allowed)
                .ToList();

            foreach (var definition in (specialDefinitions ?? new List<AiReviewSpecialDefinition>())
                .Where(item => item != null && item.Bounds != null && string.Equals(item.DefinitionType, "防火墙", StringComparison.OrdinalIgnoreCase)))
            {
                AddFirewallOpeningDistanceFindings(findings, definition, openings);
                // The limit is checked only after a whole definition has been processed, so one
                // definition can push the list past 80. Reaching the limit stops any further
                // firewall definitions from being checked.
                if (findings.Count >= 80)
                {
                    break;
                }
            }

            return findings;
        }

        /// <summary>
        /// Adds one finding per floor in ProjectInfo.FloorAreas, numbered from 1 in both handle and
        /// space name. An area equal to the limit passes. Example with a limit of 2500: floor areas
        /// [1800, 2600] give PASS for FloorArea-1 and FAIL for FloorArea-2.
        /// </summary>
        private static void AddFireCompartmentAreaFindings(
            List<AiReviewLocalRuleFinding> findings,
            SingleBuildingState state,
            RuleResult rule)
        {
            if (findings == null || state?.ProjectInfo == null || rule == null)
            {
                return;
            }

            var floorAreas = state.ProjectInfo.FloorAreas ?? new List<double>();
            for (var index = 0; index < floorAreas.Count; index++)
            {
                // Negative areas are clamped to 0, and the check below skips them together with
                // zero areas, so unmeasured floors produce no finding.
                var measuredArea = Math.Max(0, floorAreas[index]);
                if (measuredArea <= 0)
                {
                    continue;
                }

                if (measuredArea <= rule.FireCompartmentAreaLimit)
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
                        objective_fact = "第" + (index + 1).ToString(CultureInfo.InvariantCulture) + "层防火分区面积 " + measuredArea.ToString("0.##", CultureInfo.InvariantCulture) + "m²，未超过限值。",
                        problem = "防火分区面积满足限值，需记录为已审查项。",
                        measured_value = "实测=" + measuredArea.ToString("0.##", CultureInfo.InvariantCulture) + "m²；规范=" + rule.FireCompartmentAreaLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m²",
                        standard_code = rule.ClauseNumber,
                        standard_content = rule.ClauseTitle,
                        suggest = "保留当前防火分区划分。"
                    });
                }
                else
                {
                    findings.Add(new AiReviewLocalRuleFinding
                    {
                        source = "本地规则预检",
                        status = "FAIL",
                        category = "防火分区面积",
                        handle = "FloorArea-" + (index + 1).ToString(CultureInfo.InvariantCulture),
                        component_type = "防火分区面积",
                        space_name = "第" + (index + 1).ToString(CultureInfo.InvariantCulture) + "层",
                        is_mandatory_clause = true,
                        objective_fact = "第" + (index + 1).ToString(CultureInfo.InvariantCulture) + "层防火分区面积 " + measuredArea.ToString("0.##", CultureInfo.InvariantCulture) + "m²，超过限值 " + rule.FireCompartmentAreaLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m²。",
                        problem = "防火分区面积超限。",
                        measured_value = "实测=" + measuredArea.ToString("0.##", CultureInfo.InvariantCulture) + "m²；规范=" + rule.FireCompartmentAreaLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m²",
                        standard_code = rule.ClauseNumber,
                        standard_content = rule.ClauseTitle,
                        suggest = "核对防火分区边界并调整至限值以内。"
                    });
                }
            }
        }

        /// <summary>
        /// For each non-null row, picks the review type in this order: the trimmed row Function,
        /// then DensityReviewProjectType, then ProjectType. It resolves density rules from that
        /// type and the building data, then compares the design width with the required width. Rows
        /// whose required width or design width comes out as 0 produce no finding.
        /// </summary>
        private static void AddEvacuationWidthFindings(
            List<AiReviewLocalRuleFinding> findings,
            SingleBuildingState state,
            RuleResult rule)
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

                var reviewProjectType = string.IsNullOrWhiteSpace(row.Function)
                    ? (string.IsNullOrWhiteSpace(state.ProjectInfo?.DensityReviewProjectType) ? state.ProjectInfo?.ProjectType : state.ProjectInfo?.DensityReviewProjectType)
                    : row.Function.Trim();
                var densityRule = GcadCadSmartSingleBuildingRuleCatalog.ResolveDensity(
                    reviewProjectType,
                    state.ProjectInfo?.BuildingCategory,
                    row.Floor,
                    state.ProjectInfo?.FireResistanceLevel,
                    state.ProjectInfo?.FireClassification,
                    state.ProjectInfo?.FloorCount ?? 0);
                // Non-positive areas become 0 before the people count is resolved.
                var areaM2 = row.ActualArea > 0 ? row.ActualArea : 0;
                var people = ResolveEvacuationPeople(row, areaM2, densityRule, reviewProjectType);
                // Required width is people / 100 × WidthPerHundred, rounded to 2 decimals.
                // Example: 250 people at 1.0 per hundred give 2.5. It is applied only when the
                // density rule uses per-hundred widths.
                var requiredWidth = densityRule.UsesHundredPersonWidth && densityRule.WidthPerHundred > 0 && people > 0
                    ? Math.Round(people / 100d * densityRule.WidthPerHundred, 2)
                    : 0;
                // The design width expression is summed as text first, then parsed, so an
                // unparsable expression yields 0 and no finding. Example: "1.2+1.5" gives 2.7,
                // which meets 2.5 and is a PASS.
                var designWidth = ParseDoubleValue(ExtractWidthText(row.DesignWidthExpression));
                if (requiredWidth > 0 && designWidth > 0)
                {
                    findings.Add(new AiReviewLocalRuleFinding
                    {
                        source = "本地规则预检",
                        status = designWidth < requiredWidth ? "FAIL" : "PASS",
                        category = "疏散宽度",
                        handle = row.FireCompartmentNo ?? string.Empty,
                        component_type = "疏散表",
                        space_name = row.Floor ?? string.Empty,
                        is_mandatory_clause = true,
                        objective_fact = "已按疏散计算表比对实测宽度 " + designWidth.ToString("0.##", CultureInfo.InvariantCulture) + "m 与规范宽度 " + requiredWidth.ToString("0.##", CultureInfo.InvariantCulture) + "m。",
                        problem = designWidth < requiredWidth ? "疏散宽度小于规范要求。" : "疏散宽度满足规范要求。",
                        measured_value = "实测=" + designWidth.ToString("0.##", CultureInfo.InvariantCulture) + "m；规范=" + requiredWidth.ToString("0.##", CultureInfo.InvariantCulture) + "m",
                        standard_code = rule.ClauseNumber,
                        standard_content = rule.ClauseTitle,
                        suggest = designWidth < requiredWidth ? "增大疏散宽度。" : "保持当前设计。"
                    });
                }
            }
        }

        /// <summary>
        /// Adds one finding per entity on EvacuationLayerName (layer compared ignoring case) with
        /// positive length. No cap applies here. A null rule or null entity list adds nothing.
        /// </summary>
        private static void AddEvacuationDistanceFindings(
            List<AiReviewLocalRuleFinding> findings,
            RuleResult rule,
            IReadOnlyList<AiReviewEntity> entities)
        {
            if (findings == null || rule == null || entities == null)
            {
                return;
            }

            foreach (var entity in entities.Where(item => item != null && string.Equals(item.Layer, EvacuationLayerName, StringComparison.OrdinalIgnoreCase) && item.Length > 0).ToList())
            {
                // Length is divided by 1000 and reported in metres, e.g. 32500 becomes 32.5.
                // Against a limit of 30 that is a FAIL. A distance exactly at the limit passes
                // because the test is strictly greater.
                var distanceMeters = entity.Length / 1000d;
                findings.Add(new AiReviewLocalRuleFinding
                {
                    source = "本地规则预检",
                    status = distanceMeters > rule.DistanceLimit ? "FAIL" : "PASS",
                    category = "疏散距离",
                    handle = entity.Handle,
                    component_type = "疏散路径",
                    space_name = "疏散路径",
                    is_mandatory_clause = true,
                    objective_fact = "已记录疏散路径实际距离 " + distanceMeters.ToString("0.##", CultureInfo.InvariantCulture) + "m。",
                    problem = distanceMeters > rule.DistanceLimit ? "疏散距离大于规范要求。" : "疏散距离满足规范要求。",
                    measured_value = "实测=" + distanceMeters.ToString("0.##", CultureInfo.InvariantCulture) + "m；规范=" + rule.DistanceLimit.ToString("0.##", CultureInfo.InvariantCulture) + "m",
                    standard_code = rule.ClauseNumber,
                    standard_content = rule.ClauseTitle,
                    suggest = distanceMeters > rule.DistanceLimit ? "缩短疏散路径。" : "保持当前布置。"
                });
            }
        }

        /// <summary>
        /// Sums the numeric parts of a width expression split on plus signs and on ASCII or
        /// full-width commas and semicolons. Example: "1.5+1.2；0.9" gives "3.6". Parts that do not
        /// parse as invariant numbers, such as "1.5m", are dropped without error. The result is
        /// rounded to two decimals, and it is empty when no part parses.
        /// </summary>
        private static string ExtractWidthText(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return string.Empty;
            }

            var parts = expression.Split(new[] { '+', '，', ',', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            double total = 0;
            var found = false;
            foreach (var part in parts)
            {
                double value;
                if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    total += value;
                    found = true;
                }
            }

            return found ? total.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Returns 0 for null, empty or unparsable text, and callers treat 0 as "no value".
        /// </summary>
        private static double ParseDoubleValue(string value)
        {
            double parsed;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }
    }
}
