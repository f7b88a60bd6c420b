/*
 * Keeps fixed in-memory catalogs of layer actions and standard layer definitions, and answers
 * lookups against them. Actions pair an enum value with display text, a command name and a
 * category, while layer definitions pair a name with a short color index. Catalog getters hand
 * back the static arrays themselves. Name listing, color resolution and keyword matching search
 * the general-plan list first and the single-building list second, so the earlier entry wins
 * whenever names collide. Keyword matching compares names only after NormalizeLookup has stripped
 * prefixes, underscores, hyphens and spaces from both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribevo.Core.Layers
{
    /// <summary>
    /// Immutable description of one action: values are set once in the constructor and are not
    /// validated, so a null text or command name is kept as given.
    /// </summary>
    public sealed class SmartLayerActionDefinition
    {
        public SmartLayerActionDefinition(SmartLayerAction action, string text, string commandName, string category)
        {
            Action = action;
            Text = text;
            CommandName = commandName;
            Category = category;
        }

        public SmartLayerAction Action { get; }
        public string Text { get; }
        public string CommandName { get; }
        public string Category { get; }
    }

    public sealed class SmartLayerCatalogService
    {
        /// <summary>
        /// Twelve entries, and array order is the order GetActions returns. Entries that share a
        /// category string sit next to each other.
        /// </summary>
        private static readonly IReadOnlyList<SmartLayerActionDefinition> Actions = new[]
        {
            new SmartLayerActionDefinition(SmartLayerAction.OpenNativeManager, "原生图层管理器", "BRIBEVO_LAYER_NATIVE", "标准图层与绘图"),
            new SmartLayerActionDefinition(SmartLayerAction.EnsurePluginLayers, "总图标准图层", "BRIBEVO_ENSURE_LAYERS", "标准图层与绘图"),
            new SmartLayerActionDefinition(SmartLayerAction.EnsureSingleBuildingLayers, "单体标准图层", "BRIBEVO_LAYER_BUILDING", "标准图层与绘图"),
            new SmartLayerActionDefinition(SmartLayerAction.LayerDrawing, "图层绘图", "BRIBEVO_LAYER_DRAW", "标准图层与绘图"),
            new SmartLayerActionDefinition(SmartLayerAction.TurnOffSelectedLayer, "关闭图层", "BRIBEVO_LAYER_OFF", "显示控制"),
            new SmartLayerActionDefinition(SmartLayerAction.IsolateSelectedLayer, "关闭其他", "BRIBEVO_LAYER_ISOLATE", "显示控制"),
            new SmartLayerActionDefinition(SmartLayerAction.TurnOnAllLayers, "图层全开", "BRIBEVO_LAYER_ONALL", "显示控制"),
            new SmartLayerActionDefinition(SmartLayerAction.LockSelectedLayer, "一键锁定", "BRIBEVO_LAYER_LOCK", "锁定与解锁"),
            new SmartLayerActionDefinition(SmartLayerAction.UnlockSelectedLayer, "图层解锁", "BRIBEVO_LAYER_UNLOCK", "锁定与解锁"),
            new SmartLayerActionDefinition(SmartLayerAction.UnlockAllLayers, "一键解锁", "BRIBEVO_LAYER_UNLOCKALL", "锁定与解锁"),
            new SmartLayerActionDefinition(SmartLayerAction.CleanUnusedLayers, "一键清理", "BRIBEVO_LAYER_CLEAN", "清理与输出"),
            new SmartLayerActionDefinition(SmartLayerAction.LayerOutput, "图层输出", "BRIBEVO_LAYER_OUTPUT", "清理与输出")
        };

        /// <summary>
        /// Some names repeat, sometimes with different colors, for example "ZT-围墙" first with 7 and
        /// later with 4. Every first-match lookup in this class sees the earlier entry, so "ZT-围墙"
        /// resolves to 7. Two names here, "用地红线" and "红线", carry no ZT- prefix.
        /// </summary>
        private static readonly IReadOnlyList<SmartLayerDefinition> GeneralPlanLayers = new[]
        {
            Def("ZT-建筑主体", 7),
            Def("ZT-绿地", 3),
            Def("ZT-厂区道路主要中线", 1),
            Def("ZT-厂区道路次要中线", 2),
            Def("ZT-厂区主要道路", 1),
            Def("ZT-厂区次要道路", 2),
            Def("ZT-用地边界", 7),
            Def("用地红线", 1),
            Def("红线", 1),
            Def("ZT-用地边界", 7),
            Def("ZT-退让线", 1),
            Def("ZT-建筑主体", 7),
            Def("ZT-甲类厂房", 1),
            Def("ZT-乙类厂房", 2),
            Def("ZT-丙类厂房", 3),
            Def("ZT-丁类厂房", 4),
            Def("ZT-戊类厂房", 8),
            Def("ZT-建筑", 7),
            Def("ZT-围墙", 7),
            Def("ZT-主要道路中心线", 1),
            Def("ZT-次要道路中心线", 2),
            Def("ZT-甲类仓库", 1),
            Def("ZT-乙类仓库", 2),
            Def("ZT-丙类仓库", 3),
            Def("ZT-丁类仓库", 4),
            Def("ZT-戊类仓库", 8),
            Def("ZT-民用建筑", 7),
            Def("ZT-住宅建筑", 5),
            Def("ZT-公共建筑", 6),
            Def("ZT-相邻企业", 30),
            Def("ZT-相邻精细化工企业", 31),
            Def("ZT-相邻精细化工甲类车间", 1),
            Def("ZT-相邻精细化工甲类仓库", 1),
            Def("ZT-相邻精细化工甲类储罐", 1),
            Def("ZT-相邻精细化工甲类罐区", 1),
            Def("ZT-相邻普通工业企业", 30),
            Def("ZT-相邻普通工业甲乙类厂房仓库", 2),
            Def("ZT-相邻普通工业丙丁戊类厂房仓库", 3),
            Def("ZT-相邻甲乙类厂房仓库", 2),
            Def("ZT-相邻丙丁戊类厂房仓库", 3),
            Def("ZT-相邻民用建筑", 5),
            Def("ZT-相邻高层民用建筑", 6),
            Def("ZT-相邻重要公共建筑", 6),
            Def("ZT-构筑物", 140),
            Def("ZT-用地红线", 1),
            Def("ZT-道路边线", 7),
            Def("ZT-道路", 7),
            Def("ZT-场外道路", 8),
            Def("ZT-市政道路", 8),
            Def("ZT-市政道路中线", 4),
            Def("ZT-市政主干道", 1),
            Def("ZT-市政次干道", 2),
            Def("ZT-市政支路", 3),
            Def("ZT-高速公路", 1),
            Def("ZT-国道", 2),
            Def("ZT-省道", 3),
            Def("ZT-县道", 4),
            Def("ZT-乡道", 5),
            Def("ZT-消防车道", 6),
            Def("ZT-厂区内部道路", 7),
            Def("ZT-厂区主要道路", 1),
            Def("ZT-厂区主要道路中线", 1),
            Def("ZT-厂区次要道路", 2),
            Def("ZT-厂区次要道路中线", 2),
            Def("ZT-市政支路红线", 3),
            Def("ZT-市政次干道红线", 2),
            Def("ZT-市政主干道红线", 1),
            Def("ZT-高速铁路保护区-城市市区", 1),
            Def("ZT-高速铁路保护区-城市郊区居民区", 2),
            Def("ZT-高速铁路保护区-村镇居民区", 3),
            Def("ZT-高速铁路保护区-其他地区", 4),
            Def("ZT-普速铁路保护区-城市市区", 5),
            Def("ZT-普速铁路保护区-城市郊区居民区", 6),
            Def("ZT-普速铁路保护区-村镇居民区", 7),
            Def("ZT-普速铁路保护区-其他地区", 8),
            Def("ZT-绿地", 3),
            Def("ZT-草皮", 3),
            Def("ZT-灌木", 82),
            Def("ZT-乔木", 82),
            Def("ZT-罐区", 30),
            Def("ZT-防火堤边线", 1),
            Def("ZT-甲类储罐轮廓线", 1),
            Def("ZT-乙类储罐轮廓线", 2),
            Def("ZT-丙类储罐轮廓线", 3),
            Def("ZT-丁类储罐轮廓线", 4),
            Def("ZT-戊类储罐轮廓线", 8),
            Def("ZT-甲类液体储罐", 1),
            Def("ZT-乙类液体储罐", 2),
            Def("ZT-丙类液体储罐", 3),
            Def("ZT-精细化工甲类储罐", 1),
            Def("ZT-酒精罐区", 4),
            Def("ZT-煤气柜", 5),
            Def("ZT-泵房", 6),
            Def("ZT-泵区", 6),
            Def("ZT-泵棚", 6),
            Def("ZT-工艺设备", 140),
            Def("ZT-相邻企业罐区", 141),
            Def("ZT-相邻企业堆场", 142),
            Def("ZT-堆场", 142),
            Def("ZT-可燃材料堆场", 30),
            Def("ZT-明火散发火花地点", 1),
            Def("ZT-汽车出入口", 2),
            Def("ZT-装卸区", 3),
            Def("ZT-围墙", 4),
            Def("ZT-厂区围墙", 4),
            Def("ZT-管廊", 5),
            Def("ZT-可燃液体管廊", 1),
            Def("ZT-工艺管道", 6),
            Def("ZT-反应釜", 140),
            Def("ZT-变配电所", 2),
            Def("ZT-总变配电所", 1),
            Def("ZT-控制室", 3),
            Def("ZT-居住区村镇", 5),
            Def("ZT-厂界外居民区", 6)
        };

        /// <summary>
        /// Single-building names all use the JZ- prefix. Every combined lookup searches this list
        /// after the general-plan list.
        /// </summary>
        private static readonly IReadOnlyList<SmartLayerDefinition> SingleBuildingLayers = new[]
        {
            Def("JZ-立面轮廓线", 7),
            Def("JZ-栏杆", 3),
            Def("JZ-扶手", 3),
            Def("JZ-屋顶填充", 8),
            Def("JZ-分水线", 5),
            Def("JZ-立面材质一", 1),
            Def("JZ-立面材质二", 2),
            Def("JZ-立面材质三", 4),
            Def("JZ-立面雨棚", 6),
            Def("JZ-平面雨棚", 6),
            Def("JZ-工艺设备", 30),
            Def("JZ-设备名字", 140),
            Def("JZ-设备编号", 141),
            Def("JZ-设备说明", 142)
        };

        /// <summary>
        /// Returns the same static instance on every call rather than building a new list.
        /// </summary>
        public IReadOnlyList<SmartLayerActionDefinition> GetActions()
        {
            return Actions;
        }

        public IReadOnlyList<SmartLayerDefinition> GetGeneralPlanStandardLayers()
        {
            return GeneralPlanLayers;
        }

        public IReadOnlyList<SmartLayerDefinition> GetSingleBuildingStandardLayers()
        {
            return SingleBuildingLayers;
        }

        /// <summary>
        /// Builds a new list on each call, keeping the array's order and its repeated names, unlike
        /// GetAllStandardLayerNames.
        /// </summary>
        public IReadOnlyList<string> GetGeneralPlanStandardLayerNames()
        {
            return GeneralPlanLayers.Select(item => item.Name).ToList();
        }

        /// <summary>
        /// Distinct keeps the first occurrence in encounter order, so general-plan names come
        /// first, followed by any single-building names not already seen, compared
        /// case-insensitively.
        /// </summary>
        public IReadOnlyList<string> GetAllStandardLayerNames()
        {
            return GeneralPlanLayers.Select(item => item.Name)
                .Concat(SingleBuildingLayers.Select(item => item.Name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Finds the first case-insensitive exact name match across both lists and falls back to 7
        /// when nothing matches, which includes a null layerName. For example, "zt-泵房" gives 6 and
        /// "ZT-围墙" gives 7 from its earlier entry.
        /// </summary>
        public short ResolveColorIndex(string layerName)
        {
            var definition = GeneralPlanLayers.Concat(SingleBuildingLayers)
                .FirstOrDefault(item => string.Equals(item.Name, layerName, StringComparison.OrdinalIgnoreCase));
            return definition?.ColorIndex ?? 7;
        }

        /// <summary>
        /// Matching runs in two passes over the same combined order: an exact comparison of
        /// normalized names, then a substring search. For example, "主要道路" has no exact normalized
        /// match, so the substring pass returns the first name that contains it, "ZT-厂区主要道路". A
        /// null or whitespace keyword returns empty before any search.
        /// </summary>
        public string FindBestMatchingLayerName(string keyword)
        {
            var normalizedKeyword = NormalizeLookup(keyword);
            if (string.IsNullOrWhiteSpace(normalizedKeyword))
            {
                return string.Empty;
            }

            // The exact pass runs first so that a full match beats an earlier entry that merely
            // contains the keyword, such as "道路" giving "ZT-道路".
            var exact = GeneralPlanLayers.Concat(SingleBuildingLayers)
                .FirstOrDefault(item => string.Equals(NormalizeLookup(item.Name), normalizedKeyword, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact.Name;
            }

            // Each catalog name is normalized again here, and the first name in list order whose
            // normalized form contains the keyword wins.
            var fuzzy = GeneralPlanLayers.Concat(SingleBuildingLayers)
                .FirstOrDefault(item => NormalizeLookup(item.Name).IndexOf(normalizedKeyword, StringComparison.OrdinalIgnoreCase) >= 0);
            return fuzzy?.Name ?? string.Empty;
        }

        /// <summary>
        /// Null becomes empty. string.Replace matches case-sensitively and anywhere in the text,
        /// not only at the start, so only upper-case prefixes are removed: "BRIBEVO-ZT-泵 房" becomes
        /// "泵房", but "zt-泵房" becomes "zt泵房". "BRIBEVO-" must be removed before "-", because once
        /// hyphens are gone that prefix no longer matches.
        /// </summary>
        private static string NormalizeLookup(string value)
        {
            return (value ?? string.Empty)
                .Trim()
                .Replace("BRIBEVO-", string.Empty)
                .Replace("ZT-", string.Empty)
                .Replace("JZ-", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty);
        }

        /// <summary>
        /// Shorthand that keeps the catalog arrays compact.
        /// </summary>
        private static SmartLayerDefinition Def(string name, short colorIndex)
        {
            return new SmartLayerDefinition(name, colorIndex);
        }
    }

    /// <summary>
    /// Immutable pair of a layer name and its short color index.
    /// </summary>
    public sealed class SmartLayerDefinition
    {
        public SmartLayerDefinition(string name, short colorIndex)
        {
            Name = name;
            ColorIndex = colorIndex;
        }

        public string Name { get; }
        public short ColorIndex { get; }
    }
}
