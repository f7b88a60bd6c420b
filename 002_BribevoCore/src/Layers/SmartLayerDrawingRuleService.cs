/*
 * Turns either a picked layer name or a typed keyword into the layer name to draw on, expressed in
 * ZT- or JZ- form. A picked name takes priority and is only normalized, while a keyword without
 * either prefix receives "ZT-". NormalizeLayerName trims the text and rewrites BRIBEVO-ZT- and
 * BRIBEVO-JZ- prefixes, and it never changes letter case.
 */
using System;

namespace Bribevo.Core.Layers
{
    public sealed class SmartLayerDrawingRuleService
    {
        /// <summary>
        /// For example, a blank selection with keyword " 泵房 " gives "ZT-泵房". Keyword "JZ-栏杆" stays
        /// as is, and "BRIBEVO-JZ-栏杆" becomes "JZ-栏杆". When both inputs are blank, the result is
        /// empty.
        /// </summary>
        public string ResolveLayerDrawingTarget(string selectedLayerName, string keyword, bool useCustomLayerName)
        {
            if (!string.IsNullOrWhiteSpace(selectedLayerName))
            {
                return NormalizeLayerName(selectedLayerName);
            }

            var normalizedKeyword = NormalizeLayerName(keyword);
            if (string.IsNullOrWhiteSpace(normalizedKeyword))
            {
                return string.Empty;
            }

            if (useCustomLayerName)
            {
                if (normalizedKeyword.StartsWith("ZT-", StringComparison.OrdinalIgnoreCase) ||
                    normalizedKeyword.StartsWith("JZ-", StringComparison.OrdinalIgnoreCase))
                {
                    return normalizedKeyword;
                }

                return "ZT-" + normalizedKeyword;
            }

            if (!normalizedKeyword.StartsWith("ZT-", StringComparison.OrdinalIgnoreCase) &&
                !normalizedKeyword.StartsWith("JZ-", StringComparison.OrdinalIgnoreCase))
            {
                return "ZT-" + normalizedKeyword;
            }

            return normalizedKeyword;
        }

        /// <summary>
        /// Null or whitespace gives empty. Prefix tests ignore case but keep the input's spelling,
        /// so "zt-泵房" comes back unchanged.
        /// </summary>
        public string NormalizeLayerName(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
            {
                return string.Empty;
            }

            var normalized = layerName.Trim();
            if (normalized.StartsWith("ZT-", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            if (normalized.StartsWith("JZ-", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            // The full "BRIBEVO-ZT-" prefix is removed and replaced with "ZT-". For example,
            // "bribevo-zt-泵房" becomes "ZT-泵房". A bare "BRIBEVO-" prefix alone is left as it is.
            if (normalized.StartsWith("BRIBEVO-ZT-", StringComparison.OrdinalIgnoreCase))
            {
                return "ZT-" + normalized.Substring("BRIBEVO-ZT-".Length);
            }

            if (normalized.StartsWith("BRIBEVO-JZ-", StringComparison.OrdinalIgnoreCase))
            {
                return "JZ-" + normalized.Substring("BRIBEVO-JZ-".Length);
            }

            return normalized;
        }
    }
}
