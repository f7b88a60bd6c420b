/*
 * Runs the single-building fire-evacuation check inside AutoCAD: it loads and saves the panel's
 * state, turns project settings into code limits, and draws the results into the active drawing.
 * Every load, save and rule lookup first passes the state through NormalizeState, and load and
 * save then push its rule definitions into the static AutoCadSmartSingleBuildingRuleCatalog, so
 * later lookups use the user's edited rules. ResolveRule combines that catalog with table-driven
 * distance helpers to give a compartment-area limit, a travel-distance limit, density values and
 * explanatory notes. The drawing commands save state first, then prompt the user, then write
 * entities on dedicated layers. The AI-review capture methods turn user picks into definitions for
 * the dialog.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Cad.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartSingleBuildingService
    {
        /// <summary>
        /// Path polylines and their labels go on separate layers, so a maintainer can hide labels
        /// without hiding geometry.
        /// </summary>
        private const string EvacuationLayerName = "BRIBEVO-UNIT-EVAC";
        private const string EvacuationTextLayerName = "BRIBEVO-UNIT-EVAC-TEXT";
        private const string TableLayerName = "BRIBEVO-UNIT-TABLE";
        private const string TableTextLayerName = "BRIBEVO-UNIT-TABLE-TEXT";
        private const string AiReviewDefinitionLayerName = "BRIBEVO-AI-REVIEW-DEFINE";
        private const string AiReviewMarkerLayerName = "BRIBEVO-AI-REVIEW-MARK";
        /// <summary>
        /// Text heights are in drawing units; the path code treats those units as millimetres, so
        /// 300 is roughly 0.3 m on paper-scale plans.
        /// </summary>
        private const double PathLabelTextHeight = 300.0;
        private const double TableTextHeight = 450.0;

        /// <summary>
        /// Static, so every service instance shares one panel; it is recreated only when null or
        /// after the form has been closed and disposed.
        /// </summary>
        private static AutoCadSmartSingleBuildingDialog _dialog;
        private readonly AutoCadHostEnvironment _environment;
        private readonly SingleBuildingStateStore _store;

        public AutoCadSmartSingleBuildingService(AutoCadHostEnvironment environment)
        {
            // A null environment is replaced by a fresh default instance, so _environment is never
            // null afterwards.
            _environment = environment ?? new AutoCadHostEnvironment();
            _store = new SingleBuildingStateStore();
        }

        public void ShowPanel()
        {
            // A closed WinForms form is disposed and cannot be shown again, hence the IsDisposed
            // check before reuse.
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new AutoCadSmartSingleBuildingDialog(this);
            }

            // State is reloaded every time the panel is shown, so a reopened panel reflects the
            // last saved state rather than stale control values.
            _dialog.LoadState(LoadState());
            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            // Show alone does not restore a minimized window, so the state is reset explicitly
            // before bringing it forward.
            if (_dialog.WindowState == FormWindowState.Minimized)
            {
                _dialog.WindowState = FormWindowState.Normal;
            }

            _dialog.BringToFront();
        }

        public SingleBuildingState LoadState()
        {
            // The store may return null (nothing saved yet), in which case the built-in defaults
            // are used; either way the result is normalized before anyone sees it.
            var state = NormalizeState(_store.Load() ?? CreateDefaultState());
            // The catalog is static, so this call changes rule lookups for the whole process, not
            // just for the returned state.
            AutoCadSmartSingleBuildingRuleCatalog.SetRuleDefinitions(state.RuleDefinitions);
            return state;
        }

        public void SaveState(SingleBuildingState state)
        {
            var normalized = NormalizeState(state);
            // The catalog is updated before persisting, so the in-memory rules match what was
            // saved even if the store write throws.
            AutoCadSmartSingleBuildingRuleCatalog.SetRuleDefinitions(normalized.RuleDefinitions);
            _store.Save(normalized);
        }

        /// <summary>
        /// Produces the seed state for a first run: one floor whose area list holds a single zero
        /// entry to match FloorCount = 1, one sample calculation row, and default AI-review
        /// connection settings.
        /// </summary>
        public SingleBuildingState CreateDefaultState()
        {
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
                    BuildingHeightMeters = 0,
                    StandardFloorStart = 0,
                    StandardFloorEnd = 0,
                    HasAutoExtinguishingSystem = true,
                    FireCompartmentAreaLimit = 2500,
                    EvacuationScenario = "两个安全出口之间",
                    FloorAreas = new List<double> { 0 }
                },
                RuleDefinitions = AutoCadSmartSingleBuildingRuleCatalog.GetDefaultRuleDefinitions(),
                Rows = new List<EvacuationCalcRow>
                {
                    new EvacuationCalcRow
                    {
                        // Sample row whose width expression lists door widths times counts, e.g.
                        // 1.3×2 + 1.3×6 = 10.4 m total.
                        Floor = "一层",
                        FireCompartmentNo = "防火分区1-1",
                        Function = "办公",
                        ActualArea = 2129.86,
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

        /// <summary>
        /// Combines the density rule, the evacuation rule bucket and the distance helpers into one
        /// RuleResult; the state is normalized here too, so callers may pass raw dialog state.
        /// </summary>
        public RuleResult ResolveRule(SingleBuildingState state)
        {
            var normalized = NormalizeState(state);
            var info = normalized.ProjectInfo ?? new ProjectInfo();
            // The density lookup uses DensityReviewProjectType when it is filled in and falls back
            // to ProjectType when it is blank.
            var densityRule = AutoCadSmartSingleBuildingRuleCatalog.ResolveDensity(
                string.IsNullOrWhiteSpace(info.DensityReviewProjectType)
                    ? info.ProjectType
                    : info.DensityReviewProjectType,
                info.BuildingCategory,
                "首层",
                info.FireResistanceLevel,
                info.FireClassification,
                info.FloorCount);
            var evacuationRule = EvacuationRuleCatalog.Resolve(
                AutoCadSmartSingleBuildingRuleCatalog.ResolveRuleBucket(
                    info.ProjectType,
                    info.BuildingCategory,
                    info.FireClassification,
                    info.FloorCount));
            // This exact-match scenario test is only used by the generic branch below; the
            // residential and public helpers do their own substring test.
            var bagForm = string.Equals(info.EvacuationScenario, "袋形走道房间", StringComparison.OrdinalIgnoreCase);
            // A positive user-entered compartment limit always wins; only zero or negative falls
            // back to the rule's sprinkler or non-sprinkler value.
            var compartmentLimit = info.FireCompartmentAreaLimit > 0
                ? info.FireCompartmentAreaLimit
                : info.HasAutoExtinguishingSystem
                    ? evacuationRule.CompartmentAreaLimitWithSprinkler
                    : evacuationRule.CompartmentAreaLimitWithoutSprinkler;
            // ToList builds a new list, so adding notes below leaves the rule catalog's own notes
            // untouched.
            var notes = evacuationRule.Notes?.ToList() ?? new List<string>();
            double baseDistanceLimit;
            double distanceLimit;

            // The residential branch is chosen by the resolved rule's project type, not by
            // info.ProjectType, so the bucket mapping decides it.
            if (string.Equals(evacuationRule.ProjectType, "住宅", StringComparison.OrdinalIgnoreCase))
            {
                string residentialNote;
                baseDistanceLimit = ResolveResidentialBaseDistance(info, out residentialNote);
                // Sprinklers raise the table distance by 25 %, e.g. 40 m becomes 50 m; a zero base
                // means the table has no value and stays zero.
                distanceLimit = info.HasAutoExtinguishingSystem && baseDistanceLimit > 0
                    ? Math.Round(baseDistanceLimit * 1.25, 2)
                    : baseDistanceLimit;
                if (!string.IsNullOrWhiteSpace(residentialNote))
                {
                    notes.Add(residentialNote);
                }
            }
            else if (string.Equals(info.BuildingCategory, "民用建筑", StringComparison.OrdinalIgnoreCase))
            {
                string publicNote;
                baseDistanceLimit = ResolvePublicBuildingBaseDistance(info, out publicNote);
                distanceLimit = info.HasAutoExtinguishingSystem && baseDistanceLimit > 0
                    ? Math.Round(baseDistanceLimit * 1.25, 2)
                    : baseDistanceLimit;
                if (!string.IsNullOrWhiteSpace(publicNote))
                {
                    notes.Add(publicNote);
                }
            }
            else
            {
                baseDistanceLimit = bagForm ? evacuationRule.BagDistanceWithoutSprinkler : evacuationRule.DirectDistanceWithoutSprinkler;
                // Here the 25 % increase is applied even to a zero base, which simply yields zero.
                distanceLimit = info.HasAutoExtinguishingSystem ? Math.Round(baseDistanceLimit * 1.25, 2) : baseDistanceLimit;
            }

            // Exactly one explanatory note is added about the sprinkler adjustment, or about the
            // unadjusted base, whenever a positive base exists; a zero base adds neither.
            if (info.HasAutoExtinguishingSystem && baseDistanceLimit > 0)
            {
                if (string.Equals(evacuationRule.ProjectType, "住宅", StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add("住宅建筑设置自动喷水灭火系统时，安全疏散距离可按现行规范相应增加25%；当前由 "
                        + baseDistanceLimit.ToString("0.##", CultureInfo.InvariantCulture)
                        + "m 调整为 "
                        + distanceLimit.ToString("0.##", CultureInfo.InvariantCulture)
                        + "m。");
                }
                else
                {
                    notes.Add("建筑内全部设置自动喷水灭火系统时，安全疏散距离可按现行规范相应增加25%；当前按 (基准距离 ± 场景修正值) × 1.25 计算，基准距离 "
                        + baseDistanceLimit.ToString("0.##", CultureInfo.InvariantCulture)
                        + "m 调整为 "
                        + distanceLimit.ToString("0.##", CultureInfo.InvariantCulture)
                        + "m。");
                }
            }
            else if (baseDistanceLimit > 0)
            {
                notes.Add("当前按未设自动喷水灭火系统基准距离 "
                    + baseDistanceLimit.ToString("0.##", CultureInfo.InvariantCulture)
                    + "m 控制；如全楼设置自喷，再按 (基准距离 ± 修正值) × 1.25 复核。");
            }

            return new RuleResult
            {
                ClauseNumber = evacuationRule.ClauseNumber,
                ClauseTitle = evacuationRule.ClauseTitle,
                FireCompartmentAreaLimit = compartmentLimit,
                DistanceLimit = distanceLimit,
                ProjectType = info.ProjectType,
                BuildingCategory = info.BuildingCategory,
                FireClassification = info.FireClassification,
                FloorCount = info.FloorCount,
                HasAutoExtinguishingSystem = info.HasAutoExtinguishingSystem,
                OccupantAreaPerPerson = densityRule.OccupantAreaPerPerson,
                WidthPerHundred = densityRule.WidthPerHundred,
                Notes = notes
            };
        }

        /// <summary>
        /// Suggests a compartment-area limit from category text, fire-resistance grade and
        /// sprinklers; a null input returns the 2500 default. Example: a class-C factory at grade
        /// three with sprinklers gives 4000 × 0.5 × 2 = 4000.
        /// </summary>
        public static double ResolveRecommendedFireCompartmentAreaLimit(ProjectInfo info)
        {
            if (info == null)
            {
                return 2500;
            }

            // Joining the three non-blank fields lets a keyword such as a hazard class match
            // wherever the user typed it.
            var projectText = string.Join(" ", new[] { info.BuildingCategory, info.ProjectType, info.FireClassification }
                .Where(item => !string.IsNullOrWhiteSpace(item)));
            var fireGrade = info.FireResistanceLevel ?? string.Empty;

            double limit;
            // Warehouse is tested before factory, so text mentioning both is treated as a
            // warehouse.
            if (ContainsAny(projectText, "仓库"))
            {
                limit = ResolveWarehouseCompartmentAreaLimit(projectText);
            }
            else if (ContainsAny(projectText, "厂房") || ContainsAny(projectText, "工业建筑"))
            {
                limit = ResolveFactoryCompartmentAreaLimit(projectText);
            }
            else if (ContainsAny(projectText, "商业", "商店", "展览"))
            {
                limit = 2000;
            }
            else
            {
                limit = 1500;
            }

            // Grade three halves the limit and grade four cuts it to 30 %; other grades leave it
            // unchanged.
            if (ContainsAny(fireGrade, "三级"))
            {
                limit *= 0.5;
            }
            else if (ContainsAny(fireGrade, "四级"))
            {
                limit *= 0.3;
            }

            // Sprinklers double the limit; the result is rounded to two decimals.
            if (info.HasAutoExtinguishingSystem && limit > 0)
            {
                limit *= 2;
            }

            return Math.Round(limit, 2);
        }

        /// <summary>
        /// Hazard classes are tested from most to least dangerous, so the first class keyword found
        /// wins; text with no class keyword gives 1500.
        /// </summary>
        private static double ResolveWarehouseCompartmentAreaLimit(string value)
        {
            if (ContainsAny(value, "甲类"))
            {
                return 250;
            }

            if (ContainsAny(value, "乙类"))
            {
                return 500;
            }

            if (ContainsAny(value, "丙类"))
            {
                return 4000;
            }

            if (ContainsAny(value, "丁类"))
            {
                return 4800;
            }

            if (ContainsAny(value, "戊类"))
            {
                return 6000;
            }

            return 1500;
        }

        /// <summary>
        /// Same class order as the warehouse table but with factory values; text with no class
        /// keyword gives 1500.
        /// </summary>
        private static double ResolveFactoryCompartmentAreaLimit(string value)
        {
            if (ContainsAny(value, "甲类"))
            {
                return 2000;
            }

            if (ContainsAny(value, "乙类"))
            {
                return 3000;
            }

            if (ContainsAny(value, "丙类"))
            {
                return 4000;
            }

            if (ContainsAny(value, "丁类"))
            {
                return 8000;
            }

            if (ContainsAny(value, "戊类"))
            {
                return 10000;
            }

            return 1500;
        }

        /// <summary>
        /// Returns the residential base distance from the table, adjusted for the scenario, and
        /// sets a note explaining the choice; zero means the table has no value. Example:
        /// multi-storey, grade two, bag corridor, open stair: 22 − 2 = 20 m.
        /// </summary>
        private static double ResolveResidentialBaseDistance(ProjectInfo info, out string note)
        {
            note = string.Empty;
            if (info == null)
            {
                return 0;
            }

            var fireGrade = NormalizeFireResistanceLevel(info.FireResistanceLevel);
            // High-rise is detected by a substring in FireClassification; anything without it is
            // treated as single or multi-storey.
            var highRise = (info.FireClassification ?? string.Empty).IndexOf("高层", StringComparison.OrdinalIgnoreCase) >= 0;
            var scenario = info.EvacuationScenario ?? string.Empty;
            var bagForm = scenario.IndexOf("袋形", StringComparison.OrdinalIgnoreCase) >= 0;
            var openBalcony = scenario.IndexOf("敞开外廊", StringComparison.OrdinalIgnoreCase) >= 0;
            var openStair = scenario.IndexOf("敞开楼梯间", StringComparison.OrdinalIgnoreCase) >= 0;
            double baseDistance;

            if (highRise)
            {
                // High-rise housing only has table values for grades one and two; higher grades
                // return zero with an explanatory note.
                if (fireGrade > 2)
                {
                    note = "住宅疏散距离按表5.5.29校核时，当前组合在表中记为“-”，本项不设数值要求。";
                    return 0;
                }

                baseDistance = bagForm ? 20 : 40;
            }
            else
            {
                switch (fireGrade)
                {
                    case 1:
                    case 2:
                        baseDistance = bagForm ? 22 : 40;
                        break;
                    case 3:
                        baseDistance = bagForm ? 20 : 35;
                        break;
                    case 4:
                        baseDistance = bagForm ? 15 : 25;
                        break;
                    // NormalizeFireResistanceLevel only yields 1–4, so this default is unreachable
                    // in practice but keeps baseDistance assigned.
                    default:
                        baseDistance = 0;
                        break;
                }
            }

            if (baseDistance <= 0)
            {
                note = "住宅疏散距离按表5.5.29校核时，当前耐火等级与住宅类别组合在表中记为“-”，本项不设数值要求。";
                return 0;
            }

            // An open external gallery adds 5 m; an open stair then subtracts 2 m for bag
            // corridors or 5 m otherwise, and the result is clamped at zero.
            if (openBalcony)
            {
                baseDistance += 5;
            }

            if (openStair)
            {
                baseDistance -= bagForm ? 2 : 5;
            }

            if (baseDistance < 0)
            {
                baseDistance = 0;
            }

            note = "住宅疏散距离按 GB 50016-2014(2018版) 5.5.29 表值校核；"
                + (highRise ? "住宅类别=高层；" : "住宅类别=单、多层；")
                + "场景=" + scenario
                + "；耐火等级=" + info.FireResistanceLevel
                + "；基准距离=" + baseDistance.ToString("0.##", CultureInfo.InvariantCulture) + "m。";

            // The skip-floor corridor remark is appended only when the scenario text mentions it;
            // the final door-distance remark is always appended.
            if ((info.EvacuationScenario ?? string.Empty).IndexOf("跃廊", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                note += " 跃廊式住宅户门至最近安全出口距离尚应按其水平投影长度的1.50倍计。";
            }

            note += " 户内门至直通疏散走道的门距离不应大于袋形走道两侧或尽端疏散门至最近安全出口的最大直线距离。";

            return baseDistance;
        }

        /// <summary>
        /// Public-building counterpart of the residential helper: picks a base distance by
        /// project-type keywords, height class, grade and bag-corridor scenario, applies the same
        /// scenario adjustments, and sets a note. Example: multi-storey teaching building, grade
        /// three, bag corridor, open stair: 20 − 2 = 18 m, or 22.5 m once sprinklers are applied.
        /// </summary>
        private static double ResolvePublicBuildingBaseDistance(ProjectInfo info, out string note)
        {
            note = string.Empty;
            if (info == null)
            {
                return 0;
            }

            var projectType = info.ProjectType ?? string.Empty;
            var scenario = info.EvacuationScenario ?? string.Empty;
            var fireGrade = NormalizeFireResistanceLevel(info.FireResistanceLevel);
            var highRise = (info.FireClassification ?? string.Empty).IndexOf("高层", StringComparison.OrdinalIgnoreCase) >= 0;
            var bagForm = scenario.IndexOf("袋形", StringComparison.OrdinalIgnoreCase) >= 0;
            var openBalcony = scenario.IndexOf("敞开外廊", StringComparison.OrdinalIgnoreCase) >= 0;
            var openStair = scenario.IndexOf("敞开楼梯间", StringComparison.OrdinalIgnoreCase) >= 0;
            // Despite the name, this flag is true for grades one and two, which share table values
            // throughout.
            var lowerGrade = fireGrade == 1 || fireGrade == 2;
            double baseDistance;

            // Branches are tried in order and the first keyword match wins, so a type naming both
            // a nursery and a hospital uses the nursery row.
            if (ContainsAny(projectType, "托儿所", "幼儿园", "老年人照料设施"))
            {
                baseDistance = bagForm
                    ? (lowerGrade ? 20 : fireGrade == 3 ? 15 : fireGrade == 4 ? 10 : 0)
                    : (lowerGrade ? 25 : fireGrade == 3 ? 20 : fireGrade == 4 ? 15 : 0);
            }
            else if (ContainsAny(projectType, "歌舞娱乐放映游艺场所", "歌舞厅", "游艺场所", "夜总会", "卡拉OK厅", "网吧", "录像厅"))
            {
                // Entertainment venues on bag corridors only have a value (9 m) for grades one and
                // two; other grades yield zero.
                baseDistance = bagForm
                    ? (lowerGrade ? 9 : 0)
                    : (lowerGrade ? 25 : fireGrade == 3 ? 20 : fireGrade == 4 ? 15 : 0);
            }
            else if (ContainsAny(projectType, "病房楼"))
            {
                if (highRise)
                {
                    baseDistance = lowerGrade
                        ? (bagForm ? 12 : 24)
                        : 0;
                }
                else
                {
                    baseDistance = bagForm
                        ? (lowerGrade ? 20 : fireGrade == 3 ? 15 : fireGrade == 4 ? 10 : 0)
                        : (lowerGrade ? 35 : fireGrade == 3 ? 30 : fireGrade == 4 ? 25 : 0);
                }
            }
            else if (ContainsAny(projectType, "医疗建筑"))
            {
                if (highRise)
                {
                    baseDistance = lowerGrade
                        ? (bagForm ? 15 : 30)
                        : 0;
                }
                else
                {
                    baseDistance = bagForm
                        ? (lowerGrade ? 20 : fireGrade == 3 ? 15 : fireGrade == 4 ? 10 : 0)
                        : (lowerGrade ? 35 : fireGrade == 3 ? 30 : fireGrade == 4 ? 25 : 0);
                }
            }
            else if (ContainsAny(projectType, "教学建筑"))
            {
                if (highRise)
                {
                    baseDistance = lowerGrade
                        ? (bagForm ? 15 : 30)
                        : 0;
                }
                else
                {
                    baseDistance = bagForm
                        ? (lowerGrade ? 22 : fireGrade == 3 ? 20 : fireGrade == 4 ? 10 : 0)
                        : (lowerGrade ? 35 : fireGrade == 3 ? 30 : fireGrade == 4 ? 25 : 0);
                }
            }
            else if (highRise && ContainsAny(projectType, "旅馆", "展览建筑", "展览厅"))
            {
                baseDistance = lowerGrade
                    ? (bagForm ? 15 : 30)
                    : 0;
            }
            else
            {
                if (highRise)
                {
                    baseDistance = lowerGrade
                        ? (bagForm ? 20 : 40)
                        : 0;
                }
                else
                {
                    baseDistance = bagForm
                        ? (lowerGrade ? 22 : fireGrade == 3 ? 20 : fireGrade == 4 ? 15 : 0)
                        : (lowerGrade ? 40 : fireGrade == 3 ? 35 : fireGrade == 4 ? 25 : 0);
                }
            }

            // A zero base means the table leaves this combination blank, so no adjustments are
            // applied and zero is returned with an explanatory note.
            if (baseDistance <= 0)
            {
                note = "公共建筑疏散距离按表5.5.17校核时，当前项目类型、耐火等级或高层/多层组合在表中记为“-”，本项不设数值要求。";
                return 0;
            }

            if (openBalcony)
            {
                baseDistance += 5;
            }

            if (openStair)
            {
                baseDistance -= bagForm ? 2 : 5;
            }

            if (baseDistance < 0)
            {
                baseDistance = 0;
            }

            // Computed from the raw project type, so the extra 30 m review remark depends on
            // keywords, not on which table row was used.
            var hasThirtyMeterReview = ShouldNotePublicThirtyMeterReview(projectType, fireGrade);
            note = "公共建筑疏散距离按 GB 50016-2014(2018版) 表5.5.17 校核；"
                + "项目类型=" + projectType
                + "；" + (highRise ? "高层；" : "单、多层；")
                + "场景=" + scenario
                + "；耐火等级=" + info.FireResistanceLevel
                + "；基准距离=" + baseDistance.ToString("0.##", CultureInfo.InvariantCulture) + "m。";

            if (hasThirtyMeterReview)
            {
                note += " 对一、二级耐火等级的观众厅、展览厅、多功能厅、餐厅、营业厅等，若房间门或安全出口不少于2个，还应按不大于30m另行复核。";
            }

            note += " 房间门至最近敞开楼梯间的直线距离，当位于两个楼梯之间时按表值减少5m；位于袋形走道两侧或尽端时按表值减少2m。";

            return baseDistance;
        }

        /// <summary>
        /// True only for grades one or two when the project type names a hall, dining or retail
        /// use; a blank type never qualifies.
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
        /// Maps grade text to 1–4 by the first Chinese numeral found, testing four, then three,
        /// then two; blank or unrecognised text counts as grade one.
        /// </summary>
        private static int NormalizeFireResistanceLevel(string value)
        {
            var text = string.IsNullOrWhiteSpace(value) ? "一级" : value.Trim();
            if (text.IndexOf("四", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 4;
            }

            if (text.IndexOf("三", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 3;
            }

            if (text.IndexOf("二", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 2;
            }

            return 1;
        }

        /// <summary>
        /// Case-insensitive ordinal substring test; a blank value or null item array returns false,
        /// and blank items are skipped so they never match.
        /// </summary>
        private static bool ContainsAny(string value, params string[] items)
        {
            if (string.IsNullOrWhiteSpace(value) || items == null)
            {
                return false;
            }

            foreach (var item in items)
            {
                if (!string.IsNullOrWhiteSpace(item) &&
                    value.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        public void MarkEvacuationPath(SingleBuildingState state)
        {
            // State is saved before any prompt, so edits persist even if the user cancels the
            // pick.
            SaveState(state);
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            var points = PromptForPathPoints(document.Editor);
            // Fewer than two points cannot form a path, so the command ends silently without
            // drawing.
            if (points.Count < 2)
            {
                return;
            }

            var rule = ResolveRule(state);
            var totalLength = 0.0;
            for (var i = 1; i < points.Count; i++)
            {
                totalLength += points[i - 1].DistanceTo(points[i]);
            }

            // Drawing units are treated as millimetres: e.g. points (0,0), (30000,0),
            // (30000,20000) give 50000 units, i.e. 50 m.
            var distance = totalLength / 1000.0;
            var label = BuildPathLabel(distance, rule);
            // The label is placed at half the total length measured along the path, not at the
            // midpoint of the bounding box.
            var midPoint = GetPolylineMidPoint(points, totalLength * 0.5);
            // ACI 3 (green) marks a pass and ACI 1 (red) a failure; a zero or negative limit means
            // no requirement, so it always shows green. With the 50 m example and a 40 m limit,
            // the path is red.
            var color = !(rule.DistanceLimit > 0) || distance <= rule.DistanceLimit ? (short)3 : (short)1;

            // Layers are created before the document is locked and the entity transaction starts.
            EnsureLayers();
            // A modeless panel must lock the document before writing to its database; the
            // transaction is committed only after both entities are added.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                var polyline = new Polyline();
                for (var i = 0; i < points.Count; i++)
                {
                    // Only X and Y are kept; the lightweight polyline is flat, so any picked Z is
                    // dropped.
                    polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
                }

                polyline.Layer = EvacuationLayerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, color);
                modelSpace.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);

                var text = new MText
                {
                    Location = midPoint,
                    TextHeight = PathLabelTextHeight,
                    Contents = label.Replace(Environment.NewLine, "\\P"),
                    Attachment = AttachmentPoint.MiddleCenter
                };
                text.Layer = EvacuationTextLayerName;
                text.Color = Color.FromColorIndex(ColorMethod.ByAci, color);
                // A fixed column width makes long labels wrap instead of running into one wide
                // line.
                text.Width = 3600;
                modelSpace.AppendEntity(text);
                transaction.AddNewlyCreatedDBObject(text, true);

                transaction.Commit();
            }

            _environment.MessageService.WriteMessage("智慧单体疏散路径标记完成。实际距离 " + distance.ToString("0.##", CultureInfo.InvariantCulture) +
                "m，规范限值 " + FormatRequirementValue(rule.DistanceLimit, "m") + "。");
        }

        public void GenerateCalculationTable(SingleBuildingState state)
        {
            // The state is normalized once here and that same copy is saved, turned into rows and
            // resolved, so all three steps agree.
            var normalized = NormalizeState(state);
            SaveState(normalized);
            var rows = BuildComputedRows(normalized);
            if (rows.Count == 0)
            {
                _environment.MessageService.WriteMessage("智慧单体没有可生成的疏散计算行。");
                return;
            }

            var point = _environment.DraftingService.PromptForPoint("请选择消防疏散计算表插入点");
            // A null point means the user cancelled, so nothing is drawn and no message is
            // written.
            if (point == null)
            {
                return;
            }

            EnsureLayers();
            var rule = ResolveRule(normalized);
            // The insertion point is forced onto Z = 0 regardless of the picked elevation.
            DrawCalculationTable(rows, rule, new Point3d(point.X, point.Y, 0));
            _environment.MessageService.WriteMessage("智慧单体消防疏散计算表生成完成，共 " + rows.Count.ToString(CultureInfo.InvariantCulture) + " 行。");
        }

        /// <summary>
        /// Returns the layer of the entity the user picks; a cancelled pick returns an empty
        /// string, and a null role uses a generic prompt.
        /// </summary>
        public string PickAiReviewLayer(string layerRole)
        {
            var info = _environment.SelectionService.PromptForEntityInfo(
                "请选择" + (layerRole ?? "AI审图") + "图层中的任意图元");
            return info == null ? string.Empty : info.LayerName;
        }

        /// <summary>
        /// Asks for two opposite corners and records an axis-aligned rectangle as a corridor
        /// definition; either prompt being cancelled returns null. Requires an active document.
        /// </summary>
        public AiReviewSpecialDefinition CaptureAiReviewCorridorRange()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            var editor = document.Editor;
            var firstResult = editor.GetPoint("\n请选择走廊范围第一个角点: ");
            if (firstResult.Status != PromptStatus.OK)
            {
                return null;
            }

            var cornerOptions = new PromptCornerOptions("\n请选择走廊范围对角点: ", firstResult.Value);
            // GetCorner draws a rubber-band rectangle from the first point, giving the user visual
            // feedback while choosing the opposite corner.
            var secondResult = editor.GetCorner(cornerOptions);
            if (secondResult.Status != PromptStatus.OK)
            {
                return null;
            }

            // Min and max are taken per axis, so the rectangle is the same whichever corner the
            // user picks first.
            var minX = Math.Min(firstResult.Value.X, secondResult.Value.X);
            var minY = Math.Min(firstResult.Value.Y, secondResult.Value.Y);
            var maxX = Math.Max(firstResult.Value.X, secondResult.Value.X);
            var maxY = Math.Max(firstResult.Value.Y, secondResult.Value.Y);
            // CreatedAt uses local time in a fixed, culture-independent format.
            var definition = new AiReviewSpecialDefinition
            {
                DefinitionType = "走廊范围",
                Name = "走廊范围",
                CaptureMode = "矩形范围",
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            };
            definition.Bounds = new AiReviewBounds
            {
                MinX = Math.Round(minX, 3),
                MinY = Math.Round(minY, 3),
                MaxX = Math.Round(maxX, 3),
                MaxY = Math.Round(maxY, 3)
            };
            // Corners run min-min, max-min, max-max, min-max, tracing a closed counter-clockwise
            // outline that matches the bounds rounded to three decimals.
            definition.BoundaryPoints = new List<AiReviewPoint>
            {
                new AiReviewPoint { X = Math.Round(minX, 3), Y = Math.Round(minY, 3) },
                new AiReviewPoint { X = Math.Round(maxX, 3), Y = Math.Round(minY, 3) },
                new AiReviewPoint { X = Math.Round(maxX, 3), Y = Math.Round(maxY, 3) },
                new AiReviewPoint { X = Math.Round(minX, 3), Y = Math.Round(maxY, 3) }
            };
            definition.GeometryState = new List<string> { "完整闭合" };
            definition.Note = "用户框选的走廊语义范围，仅用于确认空间归属；禁止AI依据该范围坐标自行测算宽度或疏散距离。";
            _environment.MessageService.WriteMessage("AI审图已记录走廊范围。");
            return definition;
        }

        /// <summary>
        /// Passes the type, name, selection prompt and note for a firewall definition to
        /// CaptureAiReviewSelectionDefinition and returns its result.
        /// </summary>
        public AiReviewSpecialDefinition CaptureAiReviewFirewall()
        {
            return CaptureAiReviewSelectionDefinition(
                "防火墙",
                "防火墙",
                "\n请选择或框选要指定为防火墙的墙体图元: ",
                "用户指定的防火墙构件，仅用于确认构件语义；防火墙耐火极限仍以图纸文字标注和插件预计算数据为准。");
        }
    }
}
