/*
 * Holds a fixed two-level catalog of legend categories and resolves keys, names and defaults
 * against it. There are five primary categories, each with its own secondary categories, default
 * layer name and tag prefix. Primary lookups never return null: unknown or null keys fall back to
 * the first primary, and an unknown secondary falls back to the first secondary of the resolved
 * primary. SuggestCategory scores a free-text legend name against a keyword table per secondary.
 * NormalizeItems repairs and sorts legend items, and NormalizeState repairs dialog selection,
 * expansion and zoom. The normalizing methods change the objects they are given rather than
 * copying them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Bribevo.Core.Industry.Legend
{
    public sealed class IndustrialLegendCatalogService
    {
        /// <summary>
        /// Maps each secondary key, matched case-insensitively, to the words SuggestCategory looks
        /// for in a legend name. Each of the 33 secondary keys defined below has an entry here. A
        /// secondary added without an entry scores 0 in ComputeKeywordScore and can never be chosen
        /// by keyword. Keywords are normalized before matching, so the space inside the multi-word
        /// entries is ignored.
        /// </summary>
        private static readonly Dictionary<string, string[]> SecondaryCategoryKeywords = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["tower"] = new[] { "塔", "塔器", "精馏塔", "吸收塔", "解吸塔", "填料塔", "板式塔", "tower" },
            ["reactor"] = new[] { "反应器", "反应釜", "聚合釜", "reactor" },
            ["heat_exchanger"] = new[] { "换热器", "冷凝器", "再沸器", "冷却器", "板换", "加热器", "heat exchanger" },
            ["tank_vessel"] = new[] { "储罐", "储槽", "容器", "卧罐", "立罐", "缓冲罐", "槽罐", "vessel", "tank" },
            ["pump_transfer"] = new[] { "泵", "离心泵", "计量泵", "往复泵", "输送泵", "真空泵", "加药泵", "pump" },
            ["compressor_fan"] = new[] { "压缩机", "风机", "鼓风机", "引风机", "罗茨风机", "blower", "compressor" },
            ["heater_furnace"] = new[] { "加热炉", "锅炉", "燃烧炉", "裂解炉", "炉" },
            ["filter_separator"] = new[] { "过滤器", "过滤", "分离器", "除雾器", "旋风分离", "separator", "filter" },
            ["agitator"] = new[] { "搅拌", "搅拌器", "搅拌机械", "agitator" },
            ["elbow_tee_reducer"] = new[] { "弯头", "三通", "四通", "异径", "变径", "大小头", "管帽", "接头" },
            ["flange_blind"] = new[] { "法兰", "盲板", "八字盲板", "法兰盲" },
            ["expansion_joint"] = new[] { "伸缩节", "软接头", "补偿器", "膨胀节" },
            ["vent_sampling_sight"] = new[] { "放空", "取样", "视镜", "阻液器", "采样" },
            ["pipeline_line_type"] = new[] { "管线", "线型", "管道线", "工艺线", "line type" },
            ["pipeline_aux_mark"] = new[] { "管道标识", "介质流向", "管径", "编号", "坡向", "辅助标识" },
            ["general_isolation_valve"] = new[] { "阀门", "球阀", "蝶阀", "截止阀", "切断阀", "阀" },
            ["check_valve"] = new[] { "止回阀", "单向阀", "check valve" },
            ["control_valve"] = new[] { "调节阀", "控制阀", "调压阀" },
            ["relief_rupture_disk"] = new[] { "安全阀", "防爆膜", "爆破片", "泄压阀" },
            ["steam_breathing_valve"] = new[] { "疏水阀", "呼吸阀", "排气阀" },
            ["flame_emergency_shutoff"] = new[] { "阻火器", "紧急切断阀", "切断器" },
            ["actuator"] = new[] { "执行器", "执行机构", "气动", "电动执行器" },
            ["flow_element"] = new[] { "流量", "孔板", "文丘里", "流量计", "转子流量计", "喷嘴" },
            ["temperature_pressure_level"] = new[] { "温度", "压力", "液位", "料位", "压力表", "温度计", "液位计" },
            ["local_dcs_symbol"] = new[] { "dcs", "就地", "显示", "指示", "面板", "操作站" },
            ["sis_switch"] = new[] { "sis", "联锁", "开关", "报警开关", "急停" },
            ["transmitter_controller"] = new[] { "变送器", "控制器", "调节器", "transmitter", "controller" },
            ["instrument_line_type"] = new[] { "信号线", "仪表线", "通信线", "脉冲线" },
            ["utility_pipeline_mark"] = new[] { "蒸汽", "压缩空气", "氮气", "循环水", "公用介质", "消防水" },
            ["heat_trace_insulation"] = new[] { "伴热", "保温", "夹套", "蒸汽伴热" },
            ["elevation_mark"] = new[] { "标高", "高程", "elevation" },
            ["safety_fire_mark"] = new[] { "消防", "安全", "灭火器", "报警", "洗眼器" },
            ["flow_slope_grounding"] = new[] { "流向", "坡度", "接地", "箭头", "方向" },
        };

        /// <summary>
        /// Order matters here. The first entry is the fallback for every unknown primary key and
        /// the default selection, and it wins SuggestCategory ties unless a preferred primary ties.
        /// Within each primary, the first secondary is the fallback for unknown secondary keys. The
        /// third and fourth arguments are the default layer name and tag prefix used when an item
        /// leaves them blank.
        /// </summary>
        private static readonly IReadOnlyList<LegendPrimaryCategory> FixedCategoryDefinitions = new[]
        {
            new LegendPrimaryCategory(
                "process_equipment",
                "工艺设备类",
                "EQP",
                "EQ",
                new[]
                {
                    new LegendSecondaryCategory("tower", "塔器"),
                    new LegendSecondaryCategory("reactor", "反应器"),
                    new LegendSecondaryCategory("heat_exchanger", "换热器"),
                    new LegendSecondaryCategory("tank_vessel", "储罐容器"),
                    new LegendSecondaryCategory("pump_transfer", "泵输送设备"),
                    new LegendSecondaryCategory("compressor_fan", "压缩机风机"),
                    new LegendSecondaryCategory("heater_furnace", "加热炉"),
                    new LegendSecondaryCategory("filter_separator", "过滤分离设备"),
                    new LegendSecondaryCategory("agitator", "搅拌机械"),
                }),
            new LegendPrimaryCategory(
                "pipe_fitting",
                "管道管件类",
                "PIPE",
                "PI",
                new[]
                {
                    new LegendSecondaryCategory("elbow_tee_reducer", "弯头三通异径管"),
                    new LegendSecondaryCategory("flange_blind", "法兰盲板"),
                    new LegendSecondaryCategory("expansion_joint", "伸缩节软接头"),
                    new LegendSecondaryCategory("vent_sampling_sight", "放空取样视镜"),
                    new LegendSecondaryCategory("pipeline_line_type", "管线线型标准"),
                    new LegendSecondaryCategory("pipeline_aux_mark", "管道辅助标识"),
                }),
            new LegendPrimaryCategory(
                "valve_safety",
                "阀门及安全阻流元件",
                "VALVE",
                "VA",
                new[]
                {
                    new LegendSecondaryCategory("general_isolation_valve", "通用切断阀"),
                    new LegendSecondaryCategory("check_valve", "止回阀"),
                    new LegendSecondaryCategory("control_valve", "调节阀"),
                    new LegendSecondaryCategory("relief_rupture_disk", "安全阀防爆膜"),
                    new LegendSecondaryCategory("steam_breathing_valve", "疏水呼吸阀"),
                    new LegendSecondaryCategory("flame_emergency_shutoff", "阻火器紧急切断阀"),
                    new LegendSecondaryCategory("actuator", "气动/电动执行器"),
                }),
            new LegendPrimaryCategory(
                "instrument_control",
                "仪表自控类",
                "INST",
                "IN",
                new[]
                {
                    new LegendSecondaryCategory("flow_element", "流量检测元件"),
                    new LegendSecondaryCategory("temperature_pressure_level", "温度压力液位仪表"),
                    new LegendSecondaryCategory("local_dcs_symbol", "就地/DCS仪表图形"),
                    new LegendSecondaryCategory("sis_switch", "联锁SIS开关"),
                    new LegendSecondaryCategory("transmitter_controller", "变送器控制器"),
                    new LegendSecondaryCategory("instrument_line_type", "仪表信号线型"),
                }),
            new LegendPrimaryCategory(
                "utility_auxiliary",
                "公用工程与辅助符号",
                "UTIL",
                "UT",
                new[]
                {
                    new LegendSecondaryCategory("utility_pipeline_mark", "公用介质管线标识"),
                    new LegendSecondaryCategory("heat_trace_insulation", "伴热保温符号"),
                    new LegendSecondaryCategory("elevation_mark", "界区标高标注"),
                    new LegendSecondaryCategory("safety_fire_mark", "安全消防辅助符号"),
                    new LegendSecondaryCategory("flow_slope_grounding", "流向/坡度/接地标识"),
                })
        };

        /// <summary>
        /// Returns the shared static list itself, exposed read-only through the interface type.
        /// </summary>
        public IReadOnlyList<LegendPrimaryCategory> GetFixedCategories()
        {
            return FixedCategoryDefinitions;
        }

        /// <summary>
        /// Compares case-insensitively against Key only, not Name, and falls back to the first
        /// category. Both FindPrimaryCategory(null) and FindPrimaryCategory("unknown") give
        /// process_equipment.
        /// </summary>
        public LegendPrimaryCategory FindPrimaryCategory(string primaryKey)
        {
            var key = primaryKey ?? string.Empty;
            return FixedCategoryDefinitions.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? FixedCategoryDefinitions.First();
        }

        /// <summary>
        /// The primary is resolved first, so an unknown primary key still yields a secondary of
        /// process_equipment. A secondary key that is not under that primary falls back to its
        /// first secondary; for example, ("pipe_fitting", "tower") gives elbow_tee_reducer. It
        /// returns null only for a primary with no secondaries.
        /// </summary>
        public LegendSecondaryCategory FindSecondaryCategory(string primaryKey, string secondaryKey)
        {
            var primary = FindPrimaryCategory(primaryKey);
            var key = secondaryKey ?? string.Empty;
            return primary.SecondaryCategories.FirstOrDefault(item => string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? primary.SecondaryCategories.FirstOrDefault();
        }

        public string ResolvePrimaryName(string primaryKey)
        {
            return FindPrimaryCategory(primaryKey).Name;
        }

        /// <summary>
        /// The null check covers a primary with an empty secondary list; the fixed catalog has
        /// none.
        /// </summary>
        public string ResolveSecondaryName(string primaryKey, string secondaryKey)
        {
            return FindSecondaryCategory(primaryKey, secondaryKey)?.Name ?? string.Empty;
        }

        /// <summary>
        /// An explicit layer name on the item wins and is returned trimmed. Otherwise the item's
        /// primary default is used, which is "EQP" for a null item or an unknown key.
        /// </summary>
        public string ResolveLayerName(IndustrialLegendItem item)
        {
            if (!string.IsNullOrWhiteSpace(item?.LayerName))
            {
                return item.LayerName.Trim();
            }

            return FindPrimaryCategory(item?.PrimaryCategoryKey).DefaultLayerName;
        }

        /// <summary>
        /// Uses the same precedence as ResolveLayerName: the item's trimmed prefix, else the
        /// primary default, which is "EQ" for a null item or an unknown key.
        /// </summary>
        public string ResolveTagPrefix(IndustrialLegendItem item)
        {
            if (!string.IsNullOrWhiteSpace(item?.TagPrefix))
            {
                return item.TagPrefix.Trim();
            }

            return FindPrimaryCategory(item?.PrimaryCategoryKey).DefaultTagPrefix;
        }

        /// <summary>
        /// Scores every secondary by the longest of its keywords found inside the normalized name
        /// and keeps the highest scorer together with its primary. For example, "Pump Filter"
        /// becomes "pumpfilter": pump_transfer scores 4 for "pump" and filter_separator scores 6
        /// for "filter", so filter_separator under process_equipment wins.
        /// </summary>
        public LegendCategorySuggestion SuggestCategory(string legendName, string preferredPrimaryKey = null)
        {
            var normalizedName = NormalizeName(legendName);
            LegendPrimaryCategory bestPrimary = null;
            LegendSecondaryCategory bestSecondary = null;
            var bestScore = 0;

            foreach (var primary in FixedCategoryDefinitions)
            {
                foreach (var secondary in primary.SecondaryCategories)
                {
                    var score = ComputeKeywordScore(normalizedName, secondary.Key);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPrimary = primary;
                        bestSecondary = secondary;
                    }
                    else if (score == bestScore &&
                        score > 0 &&
                        string.Equals(primary.Key, preferredPrimaryKey, StringComparison.OrdinalIgnoreCase))
                    {
                        bestPrimary = primary;
                        bestSecondary = secondary;
                    }
                }
            }

            // Reached only when no keyword matched, including a null or blank name. The preferred
            // primary, or the first primary if that key is unknown, is used with its first
            // secondary.
            if (bestPrimary == null)
            {
                bestPrimary = FindPrimaryCategory(preferredPrimaryKey);
                bestSecondary = bestPrimary.SecondaryCategories.FirstOrDefault();
            }

            // MatchedByKeyword lets the caller tell a real keyword match from the fallback choice
            // above.
            return new LegendCategorySuggestion
            {
                PrimaryKey = bestPrimary?.Key ?? string.Empty,
                PrimaryName = bestPrimary?.Name ?? string.Empty,
                SecondaryKey = bestSecondary?.Key ?? string.Empty,
                SecondaryName = bestSecondary?.Name ?? string.Empty,
                LayerName = bestPrimary?.DefaultLayerName ?? "EQP",
                TagPrefix = bestPrimary?.DefaultTagPrefix ?? "EQ",
                MatchedByKeyword = bestScore > 0
            };
        }

        /// <summary>
        /// Selects and expands the first primary with no secondary chosen and zoom at 100 percent.
        /// LoadState writes this state when no state file exists.
        /// </summary>
        public IndustrialLegendDialogState CreateDefaultState()
        {
            var primary = FixedCategoryDefinitions.First();
            return new IndustrialLegendDialogState
            {
                SelectedPrimaryKey = primary.Key,
                SelectedSecondaryKey = string.Empty,
                ExpandedPrimaryKeys = new List<string> { primary.Key },
                PreviewZoomPercent = 100
            };
        }

        /// <summary>
        /// Repairs each non-null item in place, so the caller's objects are changed, and returns
        /// them in a new list sorted by primary key, secondary key and name. Null entries are
        /// dropped and a null list gives an empty result. Strings are trimmed, with null turned
        /// into empty.
        /// </summary>
        public IReadOnlyList<IndustrialLegendItem> NormalizeItems(IList<IndustrialLegendItem> items)
        {
            var result = new List<IndustrialLegendItem>();

            foreach (var item in items ?? Array.Empty<IndustrialLegendItem>())
            {
                if (item == null)
                {
                    continue;
                }

                var normalized = item;
                // A blank Id gets a new GUID in "N" format, which is 32 hex digits with no
                // hyphens. An item stored without an Id therefore gets a different one on each
                // load until the list is saved again.
                normalized.Id = string.IsNullOrWhiteSpace(normalized.Id) ? Guid.NewGuid().ToString("N") : normalized.Id.Trim();
                normalized.Name = (normalized.Name ?? string.Empty).Trim();
                normalized.StandardCode = (normalized.StandardCode ?? string.Empty).Trim();
                normalized.Keywords = (normalized.Keywords ?? string.Empty).Trim();
                normalized.DwgPath = (normalized.DwgPath ?? string.Empty).Trim();
                normalized.BlockName = (normalized.BlockName ?? string.Empty).Trim();
                normalized.LayerName = (normalized.LayerName ?? string.Empty).Trim();
                normalized.TagPrefix = (normalized.TagPrefix ?? string.Empty).Trim();
                // UsageNote takes the first non-blank of UsageNote and Description, and
                // Description is then set to the same text, so the two agree afterwards. For
                // example, an empty UsageNote and a Description of " note " leave both as "note".
                normalized.UsageNote = FirstNonEmpty(normalized.UsageNote, normalized.Description).Trim();
                normalized.Description = normalized.UsageNote;
                normalized.EquipmentTag = (normalized.EquipmentTag ?? string.Empty).Trim();
                normalized.Medium = (normalized.Medium ?? string.Empty).Trim();
                normalized.InstrumentCode = (normalized.InstrumentCode ?? string.Empty).Trim();
                // Only a blank value is replaced, with the same default as the item's own
                // initializer, which deserialization does not run.
                normalized.StandardBasis = string.IsNullOrWhiteSpace(normalized.StandardBasis) ? "HG20519" : normalized.StandardBasis.Trim();
                // Zero or negative scales become 100, including the 0 left by a member missing
                // from the JSON. Larger values are kept with no upper limit.
                normalized.PreviewScalePercent = normalized.PreviewScalePercent <= 0 ? 100 : normalized.PreviewScalePercent;

                // The key, the primary name and the Category text are tried in that order, each
                // against category keys and display names. For example, an empty key with Category
                // equal to the valve_safety display name resolves to valve_safety. No match gives
                // process_equipment.
                var primaryKey = ResolvePrimaryKey(normalized.PrimaryCategoryKey, normalized.PrimaryCategoryName, normalized.Category);
                var primary = FindPrimaryCategory(primaryKey);
                normalized.PrimaryCategoryKey = primary.Key;
                normalized.PrimaryCategoryName = primary.Name;

                // The secondary is searched only within the resolved primary. A secondary key or
                // name from another primary is therefore replaced by this primary's first
                // secondary.
                var secondaryKey = ResolveSecondaryKey(primary, normalized.SecondaryCategoryKey, normalized.SecondaryCategoryName);
                var secondary = FindSecondaryCategory(primary.Key, secondaryKey);
                normalized.SecondaryCategoryKey = secondary?.Key ?? string.Empty;
                normalized.SecondaryCategoryName = secondary?.Name ?? string.Empty;

                // Blank layer and prefix take the primary defaults. Category is overwritten with
                // the primary display name so it matches PrimaryCategoryName.
                normalized.LayerName = string.IsNullOrWhiteSpace(normalized.LayerName) ? primary.DefaultLayerName : normalized.LayerName;
                normalized.TagPrefix = string.IsNullOrWhiteSpace(normalized.TagPrefix) ? primary.DefaultTagPrefix : normalized.TagPrefix;
                normalized.Category = primary.Name;
                result.Add(normalized);
            }

            // OrderBy on strings uses the default culture-aware comparer, not the ordinal
            // comparisons used for lookups.
            return result
                .OrderBy(item => item.PrimaryCategoryKey)
                .ThenBy(item => item.SecondaryCategoryKey)
                .ThenBy(item => item.Name)
                .ToList();
        }

        /// <summary>
        /// Repairs the given state in place, or a fresh default when it is null, and returns that
        /// object. For example, SelectedPrimaryKey "bogus" becomes process_equipment, and expanded
        /// keys ["pipe_fitting", "bogus", "PIPE_FITTING"] become pipe_fitting and
        /// process_equipment.
        /// </summary>
        public IndustrialLegendDialogState NormalizeState(IndustrialLegendDialogState state)
        {
            var normalized = state ?? CreateDefaultState();
            var primary = FindPrimaryCategory(normalized.SelectedPrimaryKey);
            normalized.SelectedPrimaryKey = primary.Key;

            if (normalized.ExpandedPrimaryKeys == null)
            {
                normalized.ExpandedPrimaryKeys = new List<string>();
            }

            // Blank keys are dropped and each remaining key is mapped through FindPrimaryCategory,
            // which canonicalizes casing and turns unknown keys into the first category key.
            // Duplicates are then removed case-insensitively.
            normalized.ExpandedPrimaryKeys = normalized.ExpandedPrimaryKeys
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => FindPrimaryCategory(item).Key)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Keeps at least the selected primary expanded.
            if (normalized.ExpandedPrimaryKeys.Count == 0)
            {
                normalized.ExpandedPrimaryKeys.Add(primary.Key);
            }

            // A blank secondary means none is chosen and stays empty. A non-blank unknown key is
            // not cleared: it becomes the selected primary's first secondary, because
            // FindSecondaryCategory falls back instead of returning null.
            if (string.IsNullOrWhiteSpace(normalized.SelectedSecondaryKey))
            {
                normalized.SelectedSecondaryKey = string.Empty;
            }
            else
            {
                var secondary = FindSecondaryCategory(primary.Key, normalized.SelectedSecondaryKey);
                normalized.SelectedSecondaryKey = secondary?.Key ?? string.Empty;
            }

            normalized.PreviewZoomPercent = NormalizeZoom(normalized.PreviewZoomPercent);
            return normalized;
        }

        /// <summary>
        /// Clamps to 75 through 200 percent: 0 becomes 75, 250 becomes 200, and 120 stays.
        /// </summary>
        private static int NormalizeZoom(int zoomPercent)
        {
            if (zoomPercent < 75)
            {
                return 75;
            }

            if (zoomPercent > 200)
            {
                return 200;
            }

            return zoomPercent;
        }

        /// <summary>
        /// Returns the length of the longest keyword of this secondary that appears inside the
        /// already normalized name. It returns 0 when none does, the name is blank or the key has
        /// no entry. Keywords get the same NormalizeName step, so "heat exchanger" becomes
        /// "heatexchanger" and scores 13 against "Heat-Exchanger E101". Longer, more specific
        /// keywords therefore beat shorter ones.
        /// </summary>
        private static int ComputeKeywordScore(string normalizedName, string secondaryKey)
        {
            if (string.IsNullOrWhiteSpace(normalizedName) || string.IsNullOrWhiteSpace(secondaryKey))
            {
                return 0;
            }

            if (!SecondaryCategoryKeywords.TryGetValue(secondaryKey, out var keywords) || keywords == null)
            {
                return 0;
            }

            var score = 0;
            foreach (var keyword in keywords)
            {
                var normalizedKeyword = NormalizeName(keyword);
                if (string.IsNullOrWhiteSpace(normalizedKeyword))
                {
                    continue;
                }

                // Contains compares ordinally, but both sides were lowercased with the invariant
                // culture, so case does not matter.
                if (normalizedName.Contains(normalizedKeyword))
                {
                    score = Math.Max(score, normalizedKeyword.Length);
                }
            }

            return score;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, unchanged because the caller
        /// trims it, or empty when there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Trims, lowercases with the invariant culture and removes whitespace, '_', '-', '/' and
        /// '\\'. So "Heat_Exchanger / E-1" and "heatexchangere1" compare equal.
        /// </summary>
        private static string NormalizeName(string value)
        {
            var text = (value ?? string.Empty).Trim().ToLowerInvariant();
            return new string(text.Where(character =>
                !char.IsWhiteSpace(character)
                && character != '_'
                && character != '-'
                && character != '/'
                && character != '\\').ToArray());
        }

        /// <summary>
        /// Each trimmed candidate is compared case-insensitively with every primary key and display
        /// name. The first candidate that matches decides, so a valid key beats a conflicting name
        /// later in the list. Blank candidates are skipped, and no match returns the first category
        /// key.
        /// </summary>
        private static string ResolvePrimaryKey(params string[] candidates)
        {
            foreach (var candidate in candidates ?? Array.Empty<string>())
            {
                var value = (candidate ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                foreach (var primary in FixedCategoryDefinitions)
                {
                    if (string.Equals(value, primary.Key, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value, primary.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return primary.Key;
                    }
                }
            }

            return FixedCategoryDefinitions.First().Key;
        }

        /// <summary>
        /// Works like ResolvePrimaryKey but searches only this primary's secondaries. A null
        /// primary gives an empty key, and no match gives the first secondary key, or empty if
        /// there is none.
        /// </summary>
        private static string ResolveSecondaryKey(LegendPrimaryCategory primary, params string[] candidates)
        {
            if (primary == null)
            {
                return string.Empty;
            }

            foreach (var candidate in candidates ?? Array.Empty<string>())
            {
                var value = (candidate ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                foreach (var secondary in primary.SecondaryCategories)
                {
                    if (string.Equals(value, secondary.Key, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value, secondary.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        return secondary.Key;
                    }
                }
            }

            return primary.SecondaryCategories.FirstOrDefault()?.Key ?? string.Empty;
        }
    }
}
