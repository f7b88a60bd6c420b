/*
 * Turns drawing layer names into sorted output rows and writes a remark for each. Every BuildRows
 * call builds a fresh lookup of allowed layers from the catalog's general-plan and single-building
 * standard lists; each input name is reduced to a normalized key and matched against it, and rows
 * for matching names are sorted by group, catalog position and name. Remarks come from an ordered
 * keyword search over the same normalized form, with a generic fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribevo.Core.Layers
{
    /// <summary>
    /// 智能图层行规则服务：负责图层显示名提取、颜色推荐、备注生成和固定排序。
    /// </summary>
    public sealed class SmartLayerOutputRuleService
    {
        /// <summary>
        /// General-plan layers sort ahead of single-building layers because their group order is
        /// lower.
        /// </summary>
        private const int GeneralPlanGroupOrder = 0;
        private const int SingleBuildingGroupOrder = 1;

        /// <summary>
        /// Source of the standard layer lists and of each row's color index.
        /// </summary>
        private readonly SmartLayerCatalogService _catalogService;

        public SmartLayerOutputRuleService(SmartLayerCatalogService catalogService)
        {
            _catalogService = catalogService ?? throw new ArgumentNullException(nameof(catalogService));
        }

        /// <summary>
        /// 将图纸中实际来源的图层名转换为输出结果行定义。
        /// </summary>
        public IReadOnlyList<SmartLayerOutputRowDefinition> BuildRows(IReadOnlyList<string> layerNames)
        {
            List<SmartLayerOutputRowDefinition> rows = new List<SmartLayerOutputRowDefinition>();
            IReadOnlyDictionary<string, LayerOrderInfo> allowedLayers = BuildAllowedLayerOrderMap();
            // A null list is treated as empty; blank names are skipped and duplicate names each
            // produce their own row.
            foreach (string layerName in layerNames ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(layerName))
                {
                    continue;
                }

                string sortLayerName = ExtractSortableLayerName(layerName);
                LayerOrderInfo orderInfo;
                // Names whose normalized key is in neither standard list get no row at all.
                if (!TryResolveAllowedLayerOrder(allowedLayers, layerName, sortLayerName, out orderInfo))
                {
                    continue;
                }

                rows.Add(new SmartLayerOutputRowDefinition
                {
                    // 输出名、修改名均使用完整前缀图层名，保留多级和命名空间层级。
                    LayerName = layerName,
                    ColorIndex = _catalogService.ResolveColorIndex(layerName),
                    GroupOrder = orderInfo.GroupOrder,
                    DisplayOrder = orderInfo.DisplayOrder,
                    SortKey = orderInfo.NormalizedName,
                    Remark = BuildRemark(layerName)
                });
            }

            // Group comes first, then the position in its catalog list, then name ignoring case
            // breaks any remaining tie, such as duplicate or differently prefixed names that share
            // a key.
            return rows
                .OrderBy(item => item.GroupOrder)
                .ThenBy(item => item.DisplayOrder)
                .ThenBy(item => item.LayerName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// 根据图层名称匹配已有默认说明，匹配不到时回退到统一默认说明。
        /// </summary>
        public string BuildRemark(string layerName)
        {
            // Checks run in a fixed order and the first keyword hit wins, so a name containing
            // both the railing and the handrail keyword gets the railing remark.
            string normalized = NormalizeForCategory(layerName);

            if (ContainsAny(normalized, "栏杆"))
            {
                return "主要用于建筑立面绘制栏杆";
            }

            if (ContainsAny(normalized, "扶手"))
            {
                return "主要用于建筑立面绘制扶手";
            }

            if (ContainsAny(normalized, "立面材质"))
            {
                return "主要用于建筑立面的材质填充";
            }

            if (ContainsAny(normalized, "雨棚"))
            {
                return "主要用于建筑雨棚轮廓与表达";
            }

            if (ContainsAny(normalized, "屋顶填充"))
            {
                return "主要用于屋顶区域图案填充";
            }

            if (ContainsAny(normalized, "分水线"))
            {
                return "主要用于屋面分水线表达";
            }

            if (ContainsAny(normalized, "车间", "厂房"))
            {
                return "主要用于总平面图中厂房或车间轮廓";
            }

            if (ContainsAny(normalized, "仓库"))
            {
                return "主要用于总平面图中仓库轮廓";
            }

            if (ContainsAny(normalized, "储罐", "罐区"))
            {
                return "主要用于总平面图中储罐或罐区轮廓";
            }

            if (ContainsAny(normalized, "道路", "中线"))
            {
                return "主要用于总平面图中道路边线或道路中心线";
            }

            if (ContainsAny(normalized, "边界", "红线", "围墙"))
            {
                return "主要用于总平面图中用地边界、红线或围墙表达";
            }

            if (ContainsAny(normalized, "绿地", "乔木"))
            {
                return "主要用于总平面图中绿化景观表达";
            }

            if (ContainsAny(normalized, "设备", "管道", "管廊", "变配电所", "控制室"))
            {
                return "主要用于工艺或总图设备构筑物表达";
            }

            // The raw-name check is needed because normalization strips an uppercase "ZT-" prefix,
            // so "ZT-xyz" normalizes to "xyz"; a lowercase "zt-" survives as "zt" and is caught by
            // the first check.
            if (normalized.StartsWith("zt", StringComparison.OrdinalIgnoreCase) || layerName.StartsWith("ZT-", StringComparison.OrdinalIgnoreCase))
            {
                return "主要用于总平面图专业对象表达";
            }

            if (normalized.StartsWith("jz", StringComparison.OrdinalIgnoreCase) || layerName.StartsWith("JZ-", StringComparison.OrdinalIgnoreCase))
            {
                return "主要用于建筑专业平立剖图形表达";
            }

            // Names matching no keyword or prefix get this generic remark.
            return "主要用于当前图纸专项图元表达";
        }

        /// <summary>
        /// 从标准智能沙拉准线提取固定顺序映射，只包含可进入结果表的标准图层。
        /// </summary>
        private Dictionary<string, LayerOrderInfo> BuildAllowedLayerOrderMap()
        {
            // Keys compare ignoring case, and each catalog list is numbered from zero in its own
            // order.
            Dictionary<string, LayerOrderInfo> result = new Dictionary<string, LayerOrderInfo>(StringComparer.OrdinalIgnoreCase);

            int generalPlanOrder = 0;
            foreach (SmartLayerDefinition item in _catalogService.GetGeneralPlanStandardLayers())
            {
                AddAllowedLayer(result, item.Name, GeneralPlanGroupOrder, generalPlanOrder++);
            }

            int singleBuildingOrder = 0;
            foreach (SmartLayerDefinition item in _catalogService.GetSingleBuildingStandardLayers())
            {
                AddAllowedLayer(result, item.Name, SingleBuildingGroupOrder, singleBuildingOrder++);
            }

            return result;
        }

        private static void AddAllowedLayer(
            Dictionary<string, LayerOrderInfo> allowedLayers,
            string layerName,
            int groupOrder,
            int displayOrder)
        {
            // A blank key or one already present is ignored, so the first occurrence wins: a layer
            // in both lists stays in the general-plan group at its first position.
            string key = NormalizeLayerKey(layerName);
            if (string.IsNullOrWhiteSpace(key) || allowedLayers.ContainsKey(key))
            {
                return;
            }

            allowedLayers[key] = new LayerOrderInfo(groupOrder, displayOrder, key);
        }

        private static bool TryResolveAllowedLayerOrder(
            IReadOnlyDictionary<string, LayerOrderInfo> allowedLayers,
            string fullLayerName,
            string sortLayerName,
            out LayerOrderInfo orderInfo)
        {
            orderInfo = null;

            // The key is normalized from the text after the last '|', e.g. "X|BRIBEVO-ZT-仓库"
            // becomes "仓库".
            string sortKey = NormalizeLayerKey(sortLayerName);
            if (!string.IsNullOrWhiteSpace(sortKey) && allowedLayers.TryGetValue(sortKey, out orderInfo))
            {
                return true;
            }

            string fullKey = NormalizeLayerKey(fullLayerName);
            if (!string.IsNullOrWhiteSpace(fullKey) && allowedLayers.TryGetValue(fullKey, out orderInfo))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the text after the last '|' once trimmed; a missing or trailing '|' leaves the
        /// whole trimmed name, and null becomes empty.
        /// </summary>
        private static string ExtractSortableLayerName(string layerName)
        {
            string result = (layerName ?? string.Empty).Trim();
            int pipeIndex = result.LastIndexOf('|');
            if (pipeIndex >= 0 && pipeIndex < result.Length - 1)
            {
                result = result.Substring(pipeIndex + 1);
            }

            return result;
        }

        /// <summary>
        /// Removes the prefixes in order, then every underscore, hyphen and space; the replacements
        /// are case-sensitive, so lowercase prefixes lose only their hyphen.
        /// </summary>
        private static string NormalizeForCategory(string layerName)
        {
            string normalized = ExtractSortableLayerName(layerName)
                .Replace("BRIBEVO-", string.Empty)
                .Replace("ZT-", string.Empty)
                .Replace("JZ-", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty)
                .Trim();

            return normalized;
        }
        /// <summary>
        /// Matching keys and remark categories share one normalization, so a name that matches a
        /// standard layer is classified from the same text.
        /// </summary>
        private static string NormalizeLayerKey(string layerName)
        {
            return NormalizeForCategory(layerName);
        }

        /// <summary>
        /// Case-insensitive substring test that is false for blank text or a null keyword array and
        /// skips blank keywords.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            if (string.IsNullOrWhiteSpace(text) || keywords == null)
            {
                return false;
            }

            foreach (string keyword in keywords)
            {
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    continue;
                }

                if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Per-layer sort position within the allowed lookup; a null normalized name is stored as
        /// empty.
        /// </summary>
        private sealed class LayerOrderInfo
        {
            public LayerOrderInfo(int groupOrder, int displayOrder, string normalizedName)
            {
                GroupOrder = groupOrder;
                DisplayOrder = displayOrder;
                NormalizedName = normalizedName ?? string.Empty;
            }

            public int GroupOrder { get; }

            public int DisplayOrder { get; }

            public string NormalizedName { get; }
        }
    }
}
