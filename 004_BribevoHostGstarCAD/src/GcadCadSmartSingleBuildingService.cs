/*
 * Backs a single-building fire-evacuation panel in the CAD host. It loads, normalizes and saves
 * project state through a store, and pushes the state's rule definitions into the rule catalog on
 * every load and save, so later rule lookups see the same rules. ResolveRule turns the project
 * info into a compartment area limit, a travel-distance limit, density and width values, and
 * explanatory notes. The drawing commands save state first, then prompt in the active drawing,
 * measure against that resolved rule, and write entities onto dedicated layers. The panel window
 * sits in a static field, so one dialog is reused for as long as it stays undisposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using GrxCAD.EditorInput;
using GrxCAD.Windows;
using GrxCAD.Runtime;
using Drawing = System.Drawing;
using RuntimeApplication = GrxCAD.ApplicationServices.Application;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        /// <summary>
        /// Each kind of output has its own geometry and text layer, so the text can be shown,
        /// hidden or styled separately from the lines it labels.
        /// </summary>
        private const string EvacuationLayerName = "BRIBEVO-UNIT-EVAC";
        private const string EvacuationTextLayerName = "BRIBEVO-UNIT-EVAC-TEXT";
        private const string TableLayerName = "BRIBEVO-UNIT-TABLE";
        private const string TableTextLayerName = "BRIBEVO-UNIT-TABLE-TEXT";
        private const string AiReviewDefinitionLayerName = "BRIBEVO-AI-REVIEW-DEFINE";
        private const string AiReviewMarkerLayerName = "BRIBEVO-AI-REVIEW-MARK";
        /// <summary>
        /// Text heights are in drawing units. Path lengths are divided by 1000 to get metres, so
        /// 300 here renders as 300 mm text at that scale.
        /// </summary>
        private const double PathLabelTextHeight = 300d;
        private const double TableTextHeight = 450d;
        /// <summary>
        /// Static, so a second ShowPanel call, even from another service instance, reuses the open
        /// window instead of creating a new one.
        /// </summary>
        private static GcadCadSmartSingleBuildingDialog _dialog;

        private readonly GcadCadHostEnvironment _environment;
        private readonly SingleBuildingStateStore _store;

        public GcadCadSmartSingleBuildingService(GcadCadHostEnvironment environment)
        {
            // A null environment falls back to a fresh default, so later member access on
            // _environment does not need null checks.
            _environment = environment ?? new GcadCadHostEnvironment();
            _store = new SingleBuildingStateStore();
        }

        /// <summary>
        /// Recreates the dialog only when it is missing or disposed. State is always reloaded from
        /// the store before showing, so the panel reflects the last saved values and not stale form
        /// contents. A minimized window is restored and brought to the front.
        /// </summary>
        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new GcadCadSmartSingleBuildingDialog(this);
            }

            _dialog.LoadState(LoadState());
            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            if (_dialog.WindowState == FormWindowState.Minimized)
            {
                _dialog.WindowState = FormWindowState.Normal;
            }

            _dialog.BringToFront();
        }

        public SingleBuildingState LoadState()
        {
            // When the store returns nothing, the default state is used. Pushing its rule
            // definitions into the catalog here means any ResolveRule call after loading uses the
            // loaded rules.
            var state = NormalizeState(_store.Load() ?? CreateDefaultState());
            GcadCadSmartSingleBuildingRuleCatalog.SetRuleDefinitions(state.RuleDefinitions);
            return state;
        }

        public void SaveState(SingleBuildingState state)
        {
            // The catalog and the store both get the normalized copy, so what is persisted matches
            // what rules are resolved against.
            var normalized = NormalizeState(state);
            GcadCadSmartSingleBuildingRuleCatalog.SetRuleDefinitions(normalized.RuleDefinitions);
            _store.Save(normalized);
        }

        public SingleBuildingState CreateDefaultState()
        {
            // Defaults to a one-storey, first-grade, civil office with sprinklers on, a 2500
            // compartment limit, one floor-area entry and one sample calculation row.
            return new SingleBuildingState
            {
                ProjectInfo = new ProjectInfo
                {
                    FireResistanceLevel = "一级",
                    ProjectType = "办公",
                    DensityReviewProjectType = "办公",
                    BuildingCategory = "民用建筑",
                    FireClassification = "民用建筑",
                    FloorCount = 1,
                    BuildingHeightMeters = 0d,
                    StandardFloorStart = 0,
                    StandardFloorEnd = 0,
                    HasAutoExtinguishingSystem = true,
                    FireCompartmentAreaLimit = 2500d,
                    EvacuationScenario = "两个安全出口之间",
                    FloorAreas = new List<double> { 0d }
                },
                RuleDefinitions = GcadCadSmartSingleBuildingRuleCatalog.GetDefaultRuleDefinitions(),
                Rows = new List<EvacuationCalcRow>
                {
                    new EvacuationCalcRow
                    {
                        Floor = "一层",
                        FireCompartmentNo = "防火分区1-1",
                        Function = "办公",
                        ActualArea = 2129.86d,
                        DesignWidthExpression = "1.3X2+1.3X6=10.4"
                    }
                },
                AiReview = new AiReviewSettings
                {
                    ProviderName = "通义千问",
                    Endpoint = "https://dashscope.aliyuncs.com/compatible-mode/v1",
                    Model = "qwen-max"
                }
            };
        }

        public RuleResult ResolveRule(SingleBuildingState state)
        {
            // Works on a normalized copy, so a partially filled state from the dialog still
            // resolves. A missing ProjectInfo becomes an empty one.
            var normalized = NormalizeState(state);
            var info = normalized.ProjectInfo ?? new ProjectInfo();
            // The density lookup prefers the dedicated density review type and falls back to
            // ProjectType when it is blank. It is always looked up for the ground-floor level.
            var densityRuleEntry = GcadCadSmartSingleBuildingRuleCatalog.ResolveDensity(
                string.IsNullOrWhiteSpace(info.DensityReviewProjectType) ? info.ProjectType : info.DensityReviewProjectType,
                info.BuildingCategory,
                "首层",
                info.FireResistanceLevel,
                info.FireClassification,
                info.FloorCount);
            var bucket = GcadCadSmartSingleBuildingRuleCatalog.ResolveRuleBucket(
                info.ProjectType,
                info.BuildingCategory,
                info.FireClassification,
                info.FloorCount);
            var definition = EvacuationRuleCatalog.Resolve(bucket);
            var isBagScene = string.Equals(info.EvacuationScenario, "袋形走道房间", StringComparison.OrdinalIgnoreCase);
            // A positive user-entered limit wins outright. Only zero or negative falls back to the
            // definition's sprinkler or non-sprinkler value. With the default state, 2500 is
            // returned unchanged.
            var compartmentLimit = info.FireCompartmentAreaLimit > 0
                ? info.FireCompartmentAreaLimit
                : info.HasAutoExtinguishingSystem ? definition.CompartmentAreaLimitWithSprinkler : definition.CompartmentAreaLimitWithoutSprinkler;

            // Copies the definition's notes, so the Add calls below never change the catalog's own
            // list.
            var notes = definition.Notes?.ToList() ?? new List<string>();
            double baseDistanceLimit;
            double distanceLimit;
            // The branch is chosen by the definition's project type first, then by the info's
            // building category. Residential and civil buildings use their own table lookups;
            // anything else takes the definition's bag-corridor or direct distance. The sprinkler
            // increase is ×1.25 rounded to 2 decimals: 40 becomes 50, and 22 becomes 27.5. A zero
            // base stays zero, which means there is no numeric requirement.
            if (string.Equals(definition.ProjectType, "住宅", StringComparison.OrdinalIgnoreCase))
            {
                var residentialNote = string.Empty;
                baseDistanceLimit = ResolveResidentialBaseDistance(info, out residentialNote);
                distanceLimit = info.HasAutoExtinguishingSystem && baseDistanceLimit > 0
                    ? Math.Round(baseDistanceLimit * 1.25d, 2)
                    : baseDistanceLimit;
                if (!string.IsNullOrWhiteSpace(residentialNote))
                {
                    notes.Add(residentialNote);
                }
            }
            else if (string.Equals(info.BuildingCategory, "民用建筑", StringComparison.OrdinalIgnoreCase))
            {
                var publicNote = string.Empty;
                baseDistanceLimit = ResolvePublicBuildingBaseDistance(info, out publicNote);
                distanceLimit = info.HasAutoExtinguishingSystem && baseDistanceLimit > 0
                    ? Math.Round(baseDistanceLimit * 1.25d, 2)
                    : baseDistanceLimit;
                if (!string.IsNullOrWhiteSpace(publicNote))
                {
                    notes.Add(publicNote);
                }
            }
            else
            {
                baseDistanceLimit = isBagScene
                    ? definition.BagDistanceWithoutSprinkler
                    : definition.DirectDistanceWithoutSprinkler;
                distanceLimit = info.HasAutoExtinguishingSystem
                    ? Math.Round(baseDistanceLimit * 1.25d, 2)
                    : baseDistanceLimit;
            }

            // Exactly one distance note is added when the base is positive: the sprinkler wording
            // if sprinklers are on, otherwise the non-sprinkler wording. A zero base adds none
            // beyond the branch's own note.
            if (info.HasAutoExtinguishingSystem && baseDistanceLimit > 0)
            {
                if (string.Equals(definition.ProjectType, "住宅", StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add(
                        $"住宅建筑设置自动喷水灭火系统时，安全疏散距离可按现行规范相应增加25%；当前由 {baseDistanceLimit.ToString("0.##", CultureInfo.InvariantCulture)}m 调整为 {distanceLimit.ToString("0.##", CultureInfo.InvariantCulture)}m。");
                }
                else
                {
                    notes.Add(
                        $"建筑内全部设置自动喷水灭火系统时，安全疏散距离可按现行规范相应增加25%；当前按 (基准距离 ± 场景修正值) × 1.25 计算，基准距离 {baseDistanceLimit.ToString("0.##", CultureInfo.InvariantCulture)}m 调整为 {distanceLimit.ToString("0.##", CultureInfo.InvariantCulture)}m。");
                }
            }
            else if (baseDistanceLimit > 0)
            {
                notes.Add($"当前按未设自动喷水灭火系统基准距离 {baseDistanceLimit.ToString("0.##", CultureInfo.InvariantCulture)}m 控制；如全楼设置自喷，再按 (基准距离 ± 修正值) × 1.25 复核。");
            }

            // A DistanceLimit of 0 means no requirement. MarkEvacuationPath then treats every path
            // as compliant.
            return new RuleResult
            {
                ClauseNumber = definition.ClauseNumber,
                ClauseTitle = definition.ClauseTitle,
                FireCompartmentAreaLimit = compartmentLimit,
                DistanceLimit = distanceLimit,
                ProjectType = info.ProjectType,
                BuildingCategory = info.BuildingCategory,
                FireClassification = info.FireClassification,
                FloorCount = info.FloorCount,
                HasAutoExtinguishingSystem = info.HasAutoExtinguishingSystem,
                OccupantAreaPerPerson = densityRuleEntry.OccupantAreaPerPerson,
                WidthPerHundred = densityRuleEntry.WidthPerHundred,
                Notes = notes
            };
        }

        /// <summary>
        /// A null info gives 2500. Category, type and classification are joined into one string, so
        /// a keyword in any of them matches. Warehouse is tested before factory, then commercial or
        /// exhibition at 2000, and everything else gets 1500. Grade three halves the result, grade
        /// four multiplies it by 0.3, and sprinklers double it. For example, a grade-three shop
        /// without sprinklers gives 2000 × 0.5 = 1000, and a first-grade office with sprinklers
        /// gives 1500 × 2 = 3000.
        /// </summary>
        public static double ResolveRecommendedFireCompartmentAreaLimit(ProjectInfo info)
        {
            if (info == null)
            {
                return 2500d;
            }

            var buildingText = string.Join(" ", new[] { info.BuildingCategory, info.ProjectType, info.FireClassification }.Where(item => !string.IsNullOrWhiteSpace(item)));
            var resistance = info.FireResistanceLevel ?? string.Empty;
            double baseLimit;
            if (ContainsAny(buildingText, "仓库"))
            {
                baseLimit = ResolveWarehouseCompartmentAreaLimit(buildingText);
            }
            else if (ContainsAny(buildingText, "厂房") || ContainsAny(buildingText, "工业建筑"))
            {
                baseLimit = ResolveFactoryCompartmentAreaLimit(buildingText);
            }
            else if (ContainsAny(buildingText, "商业", "商店", "展览"))
            {
                baseLimit = 2000d;
            }
            else
            {
                baseLimit = 1500d;
            }

            // The grade is matched here on the full grade text rather than through
            // NormalizeFireResistanceLevel, so a bare numeral without the grade suffix applies no
            // reduction.
            if (ContainsAny(resistance, "三级"))
            {
                baseLimit *= 0.5d;
            }
            else if (ContainsAny(resistance, "四级"))
            {
                baseLimit *= 0.3d;
            }

            if (info.HasAutoExtinguishingSystem && baseLimit > 0)
            {
                baseLimit *= 2d;
            }

            return Math.Round(baseLimit, 2);
        }

        /// <summary>
        /// Hazard classes are tested in a fixed order and the first hit wins. Text naming several
        /// classes therefore takes the earliest one. With no class found, the result is 1500.
        /// </summary>
        private static double ResolveWarehouseCompartmentAreaLimit(string value)
        {
            if (ContainsAny(value, "甲类")) return 250d;
            if (ContainsAny(value, "乙类")) return 500d;
            if (ContainsAny(value, "丙类")) return 4000d;
            if (ContainsAny(value, "丁类")) return 4800d;
            if (ContainsAny(value, "戊类")) return 6000d;
            return 1500d;
        }

        /// <summary>
        /// Same first-hit order as the warehouse table but with larger values. An unclassed factory
        /// also gets 1500.
        /// </summary>
        private static double ResolveFactoryCompartmentAreaLimit(string value)
        {
            if (ContainsAny(value, "甲类")) return 2000d;
            if (ContainsAny(value, "乙类")) return 3000d;
            if (ContainsAny(value, "丙类")) return 4000d;
            if (ContainsAny(value, "丁类")) return 8000d;
            if (ContainsAny(value, "戊类")) return 10000d;
            return 1500d;
        }

        /// <summary>
        /// Returns 0 with an explanatory note where the table has no value. High-rise housing only
        /// has values for grades one and two: 20 for a bag corridor, 40 otherwise. Single and
        /// multi-storey housing uses the grade tables below.
        /// </summary>
        private static double ResolveResidentialBaseDistance(ProjectInfo info, out string note)
        {
            note = string.Empty;
            if (info == null)
            {
                return 0d;
            }

            var fireGrade = NormalizeFireResistanceLevel(info.FireResistanceLevel);
            var isHighRise = (info.FireClassification ?? string.Empty).IndexOf("高层", StringComparison.OrdinalIgnoreCase) >= 0;
            var scenario = info.EvacuationScenario ?? string.Empty;
            // Scenario flags are substring tests, so one scenario text can set several of them at
            // once.
            var isBag = scenario.IndexOf("袋形", StringComparison.OrdinalIgnoreCase) >= 0;
            var isOpenCorridor = scenario.IndexOf("敞开外廊", StringComparison.OrdinalIgnoreCase) >= 0;
            var isOpenStair = scenario.IndexOf("敞开楼梯间", StringComparison.OrdinalIgnoreCase) >= 0;

            double baseDistance;
            if (isHighRise)
            {
                if (fireGrade > 2)
                {
                    note = "住宅疏散距离按表5.5.29校核时，当前组合在表中记为“-”，本项不设数值要求。";
                    return 0d;
                }

                baseDistance = isBag ? 20d : 40d;
            }
            else
            {
                if (isBag)
                {
                    baseDistance = fireGrade switch
                    {
                        1 or 2 => 22d,
                        3 => 20d,
                        4 => 15d,
                        _ => 0d
                    };
                }
                else
                {
                    baseDistance = fireGrade switch
                    {
                        1 or 2 => 40d,
                        3 => 35d,
                        4 => 25d,
                        _ => 0d
                    };
                }
            }

            if (baseDistance <= 0)
            {
                note = "住宅疏散距离按表5.5.29校核时，当前耐火等级与住宅类别组合在表中记为“-”，本项不设数值要求。";
                return 0d;
            }

            // Adjustments are applied after the table lookup: an open external corridor adds 5,
            // and an open stair subtracts 2 on a bag corridor or 5 otherwise. For example, a
            // grade-three multi-storey bag corridor with an open stair gives 20 − 2 = 18.
            if (isOpenCorridor)
            {
                baseDistance += 5d;
            }

            if (isOpenStair)
            {
                baseDistance -= isBag ? 2d : 5d;
            }

            if (baseDistance < 0)
            {
                baseDistance = 0;
            }

            // The note records the inputs and the adjusted base. This lets the user see which
            // table cell and which corrections produced the figure.
            note = $"住宅疏散距离按 GB 50016-2014(2018版) 5.5.29 表值校核；" +
                   $"住宅类别={(isHighRise ? "高层" : "单、多层")}；" +
                   $"场景={scenario}；耐火等级={info.FireResistanceLevel}；基准距离={baseDistance.ToString("0.##", CultureInfo.InvariantCulture)}m。";
            if (scenario.IndexOf("跃廊", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                note += " 跃廊式住宅户门至最近安全出口距离尚应按其水平投影长度的1.50倍计。";
            }

            note += " 户内门至直通疏散走道的门距离不应大于袋形走道两侧或尽端疏散门至最近安全出口的最大直线距离。";
            return baseDistance;
        }

        /// <summary>
        /// Project-type groups are tested in order and the first match wins. Nurseries and elderly
        /// care come before entertainment, and hospital wards before general medical, so a type
        /// naming both gets the earlier group's values. The first two groups ignore the high-rise
        /// flag. High-rise rows only give values for grades one and two.
        /// </summary>
        private static double ResolvePublicBuildingBaseDistance(ProjectInfo info, out string note)
        {
            note = string.Empty;
            if (info == null)
            {
                return 0d;
            }

            var projectType = info.ProjectType ?? string.Empty;
            var scenario = info.EvacuationScenario ?? string.Empty;
            var fireGrade = NormalizeFireResistanceLevel(info.FireResistanceLevel);
            var isHighRise = (info.FireClassification ?? string.Empty).IndexOf("高层", StringComparison.OrdinalIgnoreCase) >= 0;
            var isBag = scenario.IndexOf("袋形", StringComparison.OrdinalIgnoreCase) >= 0;
            var isOpenCorridor = scenario.IndexOf("敞开外廊", StringComparison.OrdinalIgnoreCase) >= 0;
            var isOpenStair = scenario.IndexOf("敞开楼梯间", StringComparison.OrdinalIgnoreCase) >= 0;

            double baseDistance;
            if (ContainsAny(projectType, "托儿所", "幼儿园", "老年人照料设施"))
            {
                baseDistance = isBag
                    ? fireGrade switch { 1 or 2 => 20d, 3 => 15d, 4 => 10d, _ => 0d }
                    : fireGrade switch { 1 or 2 => 25d, 3 => 20d, 4 => 15d, _ => 0d };
            }
            else if (ContainsAny(projectType, "歌舞娱乐放映游艺场所", "歌舞厅", "游艺场所", "夜总会", "卡拉OK厅", "网吧", "录像厅"))
            {
                // In entertainment venues a bag corridor only has a value for grades one and two.
                // Grades three and four yield 0, which leads to the no-requirement note below.
                baseDistance = isBag
                    ? fireGrade switch { 1 or 2 => 9d, _ => 0d }
                    : fireGrade switch { 1 or 2 => 25d, 3 => 20d, 4 => 15d, _ => 0d };
            }
            else if (ContainsAny(projectType, "病房楼"))
            {
                baseDistance = isHighRise
                    ? fireGrade switch { 1 or 2 => isBag ? 12d : 24d, _ => 0d }
                    : isBag
                        ? fireGrade switch { 1 or 2 => 20d, 3 => 15d, 4 => 10d, _ => 0d }
                        : fireGrade switch { 1 or 2 => 35d, 3 => 30d, 4 => 25d, _ => 0d };
            }
            else if (ContainsAny(projectType, "医疗建筑"))
            {
                baseDistance = isHighRise
                    ? fireGrade switch { 1 or 2 => isBag ? 15d : 30d, _ => 0d }
                    : isBag
                        ? fireGrade switch { 1 or 2 => 20d, 3 => 15d, 4 => 10d, _ => 0d }
                        : fireGrade switch { 1 or 2 => 35d, 3 => 30d, 4 => 25d, _ => 0d };
            }
            else if (ContainsAny(projectType, "教学建筑"))
            {
                baseDistance = isHighRise
                    ? fireGrade switch { 1 or 2 => isBag ? 15d : 30d, _ => 0d }
                    : isBag
                        ? fireGrade switch { 1 or 2 => 22d, 3 => 20d, 4 => 10d, _ => 0d }
                        : fireGrade switch { 1 or 2 => 35d, 3 => 30d, 4 => 25d, _ => 0d };
            }
            else if (isHighRise && ContainsAny(projectType, "旅馆", "展览建筑", "展览厅"))
            {
                baseDistance = fireGrade switch { 1 or 2 => isBag ? 15d : 30d, _ => 0d };
            }
            else if (!isHighRise)
            {
                baseDistance = isBag
                    ? fireGrade switch { 1 or 2 => 22d, 3 => 20d, 4 => 15d, _ => 0d }
                    : fireGrade switch { 1 or 2 => 40d, 3 => 35d, 4 => 25d, _ => 0d };
            }
            else
            {
                baseDistance = fireGrade switch { 1 or 2 => isBag ? 20d : 40d, _ => 0d };
            }

            // A zero result returns before the corridor and stair adjustments, so those
            // adjustments never turn a no-requirement cell into a number.
            if (baseDistance <= 0)
            {
                note = "公共建筑疏散距离按表5.5.17校核时，当前项目类型、耐火等级或高层/多层组合在表中记为“-”，本项不设数值要求。";
                return 0d;
            }

            if (isOpenCorridor)
            {
                baseDistance += 5d;
            }

            if (isOpenStair)
            {
                baseDistance -= isBag ? 2d : 5d;
            }

            if (baseDistance < 0)
            {
                baseDistance = 0;
            }

            // Decided from the project type and the normalized grade, independently of the
            // distance branch taken above.
            var extraThirtyMeterReview = ShouldNotePublicThirtyMeterReview(projectType, fireGrade);
            note = $"公共建筑疏散距离按 GB 50016-2014(2018版) 表5.5.17 校核；项目类型={projectType}；" +
                   $"{(isHighRise ? "高层" : "单、多层")}；场景={scenario}；耐火等级={info.FireResistanceLevel}；基准距离={baseDistance.ToString("0.##", CultureInfo.InvariantCulture)}m。";
            if (extraThirtyMeterReview)
            {
                note += " 对一、二级耐火等级的观众厅、展览厅、多功能厅、餐厅、营业厅等，若房间门或安全出口不少于2个，还应按不大于30m另行复核。";
            }

            // This stair-distance reminder is appended to every public-building note that has a
            // numeric base.
            note += " 房间门至最近敞开楼梯间的直线距离，当位于两个楼梯之间时按表值减少5m；位于袋形走道两侧或尽端时按表值减少2m。";
            return baseDistance;
        }

        /// <summary>
        /// True only for grades one or two whose project type contains one of the listed hall,
        /// dining or retail keywords.
        /// </summary>
        private static bool ShouldNotePublicThirtyMeterReview(string projectType, int fireGrade)
        {
            if (fireGrade > 2 || string.IsNullOrWhiteSpace(projectType))
            {
                return false;
            }

            return ContainsAny(projectType, "观众厅", "展览厅", "多功能厅", "餐饮", "商店", "商业");
        }

        /// <summary>
        /// Blank input counts as grade one. The numerals are tested from four down, so the first
        /// one present in that order decides. Text with none of them, including Arabic digits, also
        /// maps to 1. The result is always 1 to 4.
        /// </summary>
        private static int NormalizeFireResistanceLevel(string value)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? "一级" : value.Trim();
            if (normalized.IndexOf("四", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 4;
            }

            if (normalized.IndexOf("三", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 3;
            }

            if (normalized.IndexOf("二", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// A case-insensitive substring test. A blank value gives false, and blank search items are
        /// skipped rather than matching everything.
        /// </summary>
        private static bool ContainsAny(string value, params string[] items)
        {
            if (string.IsNullOrWhiteSpace(value) || items == null)
            {
                return false;
            }

            foreach (var item in items)
            {
                if (!string.IsNullOrWhiteSpace(item) && value.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        public void MarkEvacuationPath(SingleBuildingState state)
        {
            // State is saved before prompting, so the dialog's edits persist even if the user then
            // cancels the pick.
            SaveState(state);

            var document = RuntimeApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            var points = PromptForPathPoints(document.Editor);
            // Cancelling or picking fewer than two points ends the command silently without
            // drawing anything.
            if (points.Count < 2)
            {
                return;
            }

            var result = ResolveRule(state);
            var polylineLength = 0d;
            for (var index = 1; index < points.Count; index++)
            {
                polylineLength += points[index - 1].DistanceTo(points[index]);
            }

            // Drawing units are treated as millimetres. For example, points (0,0), (30000,0) and
            // (30000,20000) sum to 50000 units, which is 50 m.
            var actualMeters = polylineLength / 1000d;
            var labelText = BuildPathLabel(actualMeters, result);
            var midPoint = GetPolylineMidPoint(points, polylineLength * 0.5d);
            // Colour 3 is used when there is no limit or the path is within it; otherwise colour
            // 1. The 50 m path above against a 40 m limit gets colour 1.
            var colorIndex = !(result.DistanceLimit > 0) || actualMeters <= result.DistanceLimit
                ? (short)3
                : (short)1;

            // Runs before the transaction, so the layer names assigned below already exist in the
            // drawing.
            EnsureLayers();

            // The panel is shown modeless, so writing to the database from its commands needs the
            // document lock for the duration of the transaction.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                var polyline = new Polyline();
                for (var index = 0; index < points.Count; index++)
                {
                    // Z is dropped, and zero bulge and widths make straight, thin segments between
                    // the picked points.
                    polyline.AddVertexAt(index, new Point2d(points[index].X, points[index].Y), 0d, 0d, 0d);
                }

                polyline.Layer = EvacuationLayerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                modelSpace.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);

                // MText uses \P as its paragraph break, so the label's newlines are converted. The
                // fixed width wraps long lines around the path's midpoint.
                var mText = new MText
                {
                    Location = midPoint,
                    TextHeight = PathLabelTextHeight,
                    Contents = labelText.Replace(Environment.NewLine, "\\P"),
                    Attachment = AttachmentPoint.MiddleCenter,
                    Layer = EvacuationTextLayerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                    Width = 3600d
                };
                modelSpace.AppendEntity(mText);
                transaction.AddNewlyCreatedDBObject(mText, true);
                // Without the commit, both new entities would be discarded when the transaction is
                // disposed.
                transaction.Commit();
            }

            _environment.MessageService.WriteMessage(
                $"智慧单体疏散路径标记完成。实际距离 {actualMeters.ToString("0.##", CultureInfo.InvariantCulture)}m，规范限值 {FormatRequirementValue(result.DistanceLimit, "m")}。");
        }

        public void GenerateCalculationTable(SingleBuildingState state)
        {
            // The normalized copy is both saved and used for the rows and the rule, so the table
            // matches the stored state.
            var normalized = NormalizeState(state);
            SaveState(normalized);

            var rows = BuildComputedRows(normalized);
            // With no rows, the command reports and stops before prompting for an insertion point.
            if (rows.Count == 0)
            {
                _environment.MessageService.WriteMessage("智慧单体没有可生成的疏散计算行。");
                return;
            }

            var point = _environment.DraftingService.PromptForPoint("请选择消防疏散计算表插入点");
            // A null point means the user cancelled; nothing is drawn and nothing is reported.
            if (point == null)
            {
                return;
            }

            EnsureLayers();
            var result = ResolveRule(normalized);
            // The table is anchored at Z 0 whatever elevation the picked point had.
            DrawCalculationTable(rows, result, new Point3d(point.X, point.Y, 0d));
            _environment.MessageService.WriteMessage($"智慧单体消防疏散计算表生成完成，共 {rows.Count} 行。");
        }

        public string PickAiReviewLayer(string layerRole)
        {
            var info = _environment.SelectionService.PromptForEntityInfo("请选择" + layerRole + "图层中的任意图元");
            // Returns an empty string when the pick is cancelled or the entity has no layer name,
            // so callers never receive null.
            return info == null ? string.Empty : info.LayerName ?? string.Empty;
        }

        public AiReviewSpecialDefinition CaptureAiReviewCorridorRange()
        {
            var document = RuntimeApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            var editor = document.Editor;
            // Two prompts are used: a point, then a rubber-band corner from it. Cancelling either
            // one returns null and records nothing.
            var firstPoint = editor.GetPoint("\n请选择走廊范围第一个角点: ");
            if (firstPoint.Status != PromptStatus.OK)
            {
                return null;
            }

            var cornerOptions = new PromptCornerOptions("\n请选择走廊范围对角点: ", firstPoint.Value);
            var secondPoint = editor.GetCorner(cornerOptions);
            if (secondPoint.Status != PromptStatus.OK)
            {
                return null;
            }

            // Corners are normalized, so the rectangle is the same in either pick order. For
            // example, picking (5,8) then (1,2) gives min (1,2) and max (5,8).
            var minX = Math.Min(firstPoint.Value.X, secondPoint.Value.X);
            var minY = Math.Min(firstPoint.Value.Y, secondPoint.Value.Y);
            var maxX = Math.Max(firstPoint.Value.X, secondPoint.Value.X);
            var maxY = Math.Max(firstPoint.Value.Y, secondPoint.Value.Y);
            // Coordinates are rounded to 3 decimals. The four boundary points run
            // counter-clockwise from the minimum corner and repeat the bounds as a closed outline.
            // CreatedAt uses local time.
            var definition = new AiReviewSpecialDefinition
            {
                DefinitionType = "走廊范围",
                Name = "走廊范围",
                CaptureMode = "矩形范围",
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Bounds = new AiReviewBounds
                {
                    MinX = Math.Round(minX, 3),
                    MinY = Math.Round(minY, 3),
                    MaxX = Math.Round(maxX, 3),
                    MaxY = Math.Round(maxY, 3)
                },
                BoundaryPoints = new List<AiReviewPoint>
                {
                    new AiReviewPoint { X = Math.Round(minX, 3), Y = Math.Round(minY, 3) },
                    new AiReviewPoint { X = Math.Round(maxX, 3), Y = Math.Round(minY, 3) },
                    new AiReviewPoint { X = Math.Round(maxX, 3), Y = Math.Round(maxY, 3) },
                    new AiReviewPoint { X = Math.Round(minX, 3), Y = Math.Round(maxY, 3) }
                },
                GeometryState = new List<string> { "完整闭合" },
                Note = "用户框选的走廊语义范围，仅用于确认空间归属；禁止AI依据该范围坐标自行测算宽度或疏散距离。"
            };
            // The confirmation is written only after both corners were picked.
            _environment.MessageService.WriteMessage("AI审图已记录走廊范围。");
            return definition;
        }

        public AiReviewSpecialDefinition CaptureAiReviewFirewall()
        {
            // Delegates to the shared selection capture, passing the definition type, name, prompt
            // and the note stored with the result.
            return CaptureAiReviewSelectionDefinition("防火墙", "防火墙", "\n请选择或框选要指定为防火墙的墙体图元: ", "用户指定的防火墙构件，仅用于确认构件语义；防火墙耐火极限仍以图纸文字标注和插件预计算数据为准。");
        }
    }
}
