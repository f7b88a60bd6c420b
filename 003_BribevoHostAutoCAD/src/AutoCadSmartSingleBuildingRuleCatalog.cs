using System;
using System.Collections.Generic;
using System.Linq;
#if GSTARCAD
using RuleDefinition = Bribevo.Host.GstarCAD.GcadCadSmartSingleBuildingRuleDefinition;

// AutoCAD's file, built by GstarCAD under its define as GcadCadSmartSingleBuildingRuleCatalog.
namespace Bribevo.Host.GstarCAD;

internal sealed partial class GcadCadSmartSingleBuildingService
#else
using RuleDefinition = Bribevo.Host.AutoCAD.AutoCadSmartSingleBuildingRuleDefinition;

namespace Bribevo.Host.AutoCAD;

internal sealed partial class AutoCadSmartSingleBuildingService
#endif
{
    /// <summary>
    /// The occupant-density rules of the evacuation table: one definition per building type, by
    /// default the evacuation catalog's types with their area per person and width per hundred
    /// people. The project's saved definitions replace them through SetRuleDefinitions.
    /// </summary>
#if GSTARCAD
    private static class GcadCadSmartSingleBuildingRuleCatalog
#else
    private static class AutoCadSmartSingleBuildingRuleCatalog
#endif
    {
        private static readonly string[] RuleBuckets = { "办公", "餐饮", "商业", "旅馆", "特殊公共", "观演建筑", "住宅" };

        private static List<RuleDefinition> _definitions = GetDefaultRuleDefinitions();

        public static List<RuleDefinition> GetDefaultRuleDefinitions()
        {
            // A width of 0 per hundred people (residential) means the type is checked by minimum
            // widths only, not by the hundred-person formula.
            return RuleBuckets.Select(EvacuationRuleCatalog.Resolve).Select(rule => new RuleDefinition
            {
                ProjectType = rule.ProjectType,
                OccupantAreaPerPerson = rule.OccupantAreaPerPerson,
                WidthPerHundred = rule.WidthPerHundred,
                UsesHundredPersonWidth = rule.WidthPerHundred > 0,
                ClauseReference = rule.ClauseNumber,
                Notes = rule.Notes?.FirstOrDefault() ?? string.Empty
            }).ToList();
        }

        /// <summary>
        /// A null or empty list restores the defaults.
        /// </summary>
        public static void SetRuleDefinitions(List<RuleDefinition> definitions)
        {
            var usable = (definitions ?? new List<RuleDefinition>()).Where(item => item != null).ToList();
            _definitions = usable.Count > 0 ? usable : GetDefaultRuleDefinitions();
        }

        /// <summary>
        /// The definition named by the project type wins; otherwise that of its rule bucket, then
        /// the office definition. The floor and fire-resistance level do not change the values.
        /// </summary>
        public static DensityRuleEntry ResolveDensity(string projectType, string buildingCategory, string floor, string fireResistanceLevel, string fireClassification, int floorCount)
        {
            var bucket = ResolveRuleBucket(projectType, buildingCategory, fireClassification, floorCount);
            var definition = Find(projectType) ?? Find(bucket) ?? Find("办公") ?? new RuleDefinition();
            return new DensityRuleEntry
            {
                OccupantAreaPerPerson = definition.OccupantAreaPerPerson,
                UsesHundredPersonWidth = definition.UsesHundredPersonWidth,
                WidthPerHundred = definition.WidthPerHundred,
                Notes = definition.Notes ?? string.Empty
            };
        }

        /// <summary>
        /// Maps a project type onto a key of the evacuation catalog. Industrial buildings (by
        /// category, fire classification or type) and unknown types fall back to 办公; a
        /// residential fire classification makes any type 住宅.
        /// </summary>
        public static string ResolveRuleBucket(string projectType, string buildingCategory, string fireClassification, int floorCount)
        {
            var type = (projectType ?? string.Empty).Trim();
            if (IsAny(buildingCategory, "工业建筑") || IsAny(fireClassification, "工业建筑") || IsAny(type, "厂房", "仓库"))
            {
                return "办公";
            }

            if (IsAny(type, "住宅") || (fireClassification ?? string.Empty).Contains("住宅"))
            {
                return "住宅";
            }

            if (IsAny(type, "餐饮", "歌舞娱乐放映游艺场所"))
            {
                return "餐饮";
            }

            if (IsAny(type, "商业", "商店", "展览建筑"))
            {
                return "商业";
            }

            if (IsAny(type, "旅馆", "宿舍"))
            {
                return "旅馆";
            }

            if (IsAny(type, "托儿所", "幼儿园", "老年人照料设施", "医疗建筑", "教学建筑", "特殊公共"))
            {
                return "特殊公共";
            }

            if (IsAny(type, "剧场", "电影院", "礼堂", "体育馆", "多功能厅", "观演建筑"))
            {
                return "观演建筑";
            }

            return "办公";
        }

        private static RuleDefinition Find(string projectType)
        {
            return string.IsNullOrWhiteSpace(projectType)
                ? null
                : _definitions.FirstOrDefault(item => string.Equals((item.ProjectType ?? string.Empty).Trim(), projectType.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsAny(string value, params string[] names)
        {
            return names.Any(name => string.Equals((value ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        public sealed class DensityRuleEntry
        {
            public double OccupantAreaPerPerson { get; set; }

            public bool UsesHundredPersonWidth { get; set; }

            public double WidthPerHundred { get; set; }

            public string Notes { get; set; } = string.Empty;
        }
    }
}
