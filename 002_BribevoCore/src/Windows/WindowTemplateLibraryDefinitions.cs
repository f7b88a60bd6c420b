/*
 * Describes window templates and normalizes the free-form labels used to build them. A
 * serializable library entry stores a template's style, geometry and split rates. A plain seed
 * type carries a window's draft values. A static catalog maps loose Chinese or numeric labels for
 * leaf count, opening mode and transom onto a small set of canonical strings. Every key, display
 * name, schema and rate builder runs its inputs through those normalizers first, so different
 * spellings give identical results. Split rates are stored as short JSON-like arrays; ParseRates
 * and NormalizeRates read them back as arrays that are padded or trimmed to the expected count and
 * scaled to sum to 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace Bribevo.Core.Windows
{
    /// <summary>
    /// Explicit DataMember Order fixes the member order in serialized output. String members
    /// default to empty so they are written as empty rather than null. StandardFrameGeo has no
    /// default and stays null until set, and RedrawMode starts as "AutoProfile".
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public sealed class WindowTemplateLibraryEntry
    {
        [System.Runtime.Serialization.DataMember(Order = 1)]
        public string TemplateId { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 2)]
        public string TemplateKey { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 3)]
        public string CategoryName { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 4)]
        public string WindowStyle { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 5)]
        public string OpenMode { get; set; } = string.Empty;

        /// <summary>
        /// The catalog's transom normalizer produces 是 or 否, but this setter accepts any string.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order = 6)]
        public string HasTransom { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 7)]
        public string TemplateName { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 8)]
        public string FilePath { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 9)]
        public string CreatedTime { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 10)]
        public string UpdatedTime { get; set; } = string.Empty;

        /// <summary>
        /// Nothing here keeps LeafCount in step with WindowStyle; GetLeafCount(WindowStyle) is how
        /// the catalog derives the count.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order = 11)]
        public int LeafCount { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 12)]
        public bool SupportsDoorReuse { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 13)]
        public int Level1Type { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 14)]
        public int Level2OpenType { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 15)]
        public int SashCount { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 16)]
        public int TransomType { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 17)]
        public double BaseW { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 18)]
        public double BaseH { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 19)]
        public double BaseWidth { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 20)]
        public double BaseHeight { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 21)]
        public double BaseTransomHeight { get; set; }

        /// <summary>
        /// Holds text in the SerializeRates format, for example "[0.5, 0.5]", and is read back with
        /// ParseRates.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order = 22)]
        public string HorizontalRateJson { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 23)]
        public string VerticalRateJson { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 0, not to the catalog's StandardProfileThickness constant.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Order = 24)]
        public double ConstProfileThick { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 25)]
        public double ConstMullionWidth { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 26)]
        public string SashSymbolBlockId { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 27)]
        public byte[] StandardFrameGeo { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 28)]
        public string ParamSchemaJson { get; set; } = string.Empty;

        [System.Runtime.Serialization.DataMember(Order = 29)]
        public string RedrawMode { get; set; } = "AutoProfile";

        [System.Runtime.Serialization.DataMember(Order = 30)]
        public int SourceEntityCount { get; set; }

        [System.Runtime.Serialization.DataMember(Order = 31)]
        public string Remark { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has no DataContract attributes, unlike the library entry. It carries exactly four leaf-width
    /// slots.
    /// </summary>
    public sealed class WindowTemplateDraftSeed
    {
        public string WinNo { get; set; } = string.Empty;

        public string WindowStyle { get; set; } = string.Empty;

        public string OpenMode { get; set; } = string.Empty;

        public string HasTransom { get; set; } = string.Empty;

        public double HoleW { get; set; }

        public double HoleH { get; set; }

        public double TransH { get; set; }

        public string DetailDwgPath { get; set; } = string.Empty;

        public string TemplateBindId { get; set; } = string.Empty;

        public double Leaf1W { get; set; }

        public double Leaf2W { get; set; }

        public double Leaf3W { get; set; }

        public double Leaf4W { get; set; }
    }

    public static class WindowTemplateLibraryCatalog
    {
        public const double StandardProfileThickness = 60d;

        public const double StandardMullionWidth = 70d;

        /// <summary>
        /// Upper bound applied by BuildWindowStyleByCount. For example, "20扇" is parsed as 20,
        /// clamped to 12 and returned as "12扇".
        /// </summary>
        public const int MaxSupportedLeafCount = 12;

        /// <summary>
        /// Leaf-count parsing runs first. The character fallbacks below are reached only when no
        /// 单/双/三/四 is present and the digits do not parse as a positive int, for example a digit
        /// run too long for int. Null, empty or "0" falls through to "单开". Traced examples: "3扇"
        /// gives 3 and returns "三开", and "6" returns "6扇".
        /// </summary>
        public static string NormalizeWindowStyle(string value)
        {
            var raw = (value ?? string.Empty).Trim();
            int count;
            if (TryParseLeafCount(raw, out count))
            {
                return BuildWindowStyleByCount(count);
            }
            if (raw.Contains("四") || raw.Contains("4"))
            {
                return "四开";
            }
            if (raw.Contains("三") || raw.Contains("3"))
            {
                return "三开";
            }
            if (raw.Contains("双") || raw.Contains("2"))
            {
                return "双开";
            }
            return "单开";
        }

        /// <summary>
        /// Checks run in order and the first match wins, so text containing 推 becomes 推拉 even if it
        /// also contains 悬. Any text containing 悬, such as "下悬", maps to 上悬. Null, empty or
        /// unmatched text defaults to 平开.
        /// </summary>
        public static string NormalizeOpenMode(string value)
        {
            var raw = (value ?? string.Empty).Trim();
            if (raw.Contains("推"))
            {
                return "推拉";
            }
            if (raw.Contains("上悬") || raw.Contains("悬"))
            {
                return "上悬";
            }
            if (raw.Contains("固定"))
            {
                return "固定";
            }
            return "平开";
        }

        /// <summary>
        /// Same result as NormalizeOpenMode.
        /// </summary>
        public static string NormalizeOpenModeValue(string value)
        {
            return NormalizeOpenMode(value);
        }

        /// <summary>
        /// Returns 是 only when the text mentions 有亮 or 亮子 without 无亮, or is exactly 是, Y, 1 or
        /// TRUE, ignoring case. So "无亮子" gives 否 even though it contains 亮子. "yes" and "true " give
        /// different results: the whole value is trimmed first, so "true " counts as TRUE, while
        /// "yes" matches nothing. Everything else, including null, gives 否.
        /// </summary>
        public static string NormalizeTransom(string value)
        {
            var raw = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "否";
            }
            if ((!raw.Contains("无亮") && (raw.Contains("有亮") || raw.Contains("亮子"))) ||
                string.Equals(raw, "是", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "Y", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "TRUE", StringComparison.OrdinalIgnoreCase))
            {
                return "是";
            }
            return "否";
        }

        /// <summary>
        /// Same result as NormalizeTransom.
        /// </summary>
        public static string NormalizeTransomValue(string value)
        {
            return NormalizeTransom(value);
        }

        /// <summary>
        /// Same result as NormalizeTransom.
        /// </summary>
        public static string NormalizeTransomDisplayToValue(string value)
        {
            return NormalizeTransom(value);
        }

        /// <summary>
        /// Maps any transom input onto one of two display labels, using NormalizeTransom's 是 test.
        /// </summary>
        public static string NormalizeTransomValueToDisplay(string value)
        {
            return string.Equals(NormalizeTransom(value), "是", StringComparison.OrdinalIgnoreCase)
                ? "有亮子"
                : "无亮子";
        }

        /// <summary>
        /// Normalizes first, so the switch sees only canonical names. The default branch re-parses
        /// forms like "7扇" to get 7. Because normalization clamps through BuildWindowStyleByCount,
        /// the result stays within 1 to 12.
        /// </summary>
        public static int GetLeafCount(string windowStyle)
        {
            var normalized = NormalizeWindowStyle(windowStyle);
            switch (normalized)
            {
                case "单开":
                    return 1;
                case "双开":
                    return 2;
                case "三开":
                    return 3;
                case "四开":
                    return 4;
                default:
                    int count;
                    if (TryParseLeafCount(normalized, out count))
                    {
                        return count;
                    }
                    break;
            }
            return 1;
        }

        /// <summary>
        /// The count is clamped into 1 to 12 before naming: 0 or -5 gives "单开", 15 gives "12扇", and
        /// 7 gives "7扇". Invariant culture keeps the digits ASCII so TryParseLeafCount can read
        /// them back.
        /// </summary>
        public static string BuildWindowStyleByCount(int count)
        {
            var safeCount = Math.Max(1, Math.Min(count, MaxSupportedLeafCount));
            switch (safeCount)
            {
                case 1:
                    return "单开";
                case 2:
                    return "双开";
                case 3:
                    return "三开";
                case 4:
                    return "四开";
                default:
                    return safeCount.ToString(CultureInfo.InvariantCulture) + "扇";
            }
        }

        /// <summary>
        /// Empty or unknown modes normalize to 平开 and so land in the default casement category.
        /// </summary>
        public static string GetCategoryName(string openMode)
        {
            switch (NormalizeOpenMode(openMode))
            {
                case "推拉":
                    return "推拉窗";
                case "上悬":
                    return "上悬窗";
                case "固定":
                    return "固定窗/固定门";
                default:
                    return "平开窗/平开门";
            }
        }

        /// <summary>
        /// True for 平开 and 固定. Empty or unrecognized input also returns true, because it normalizes
        /// to 平开.
        /// </summary>
        public static bool SupportsDoorReuse(string openMode)
        {
            var normalized = NormalizeOpenMode(openMode);
            return string.Equals(normalized, "平开", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "固定", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Concatenates the three normalized parts with no separator. For example, ("双", "推拉", "Y")
        /// gives "双开推拉有亮子".
        /// </summary>
        public static string BuildTemplateDisplayName(string windowStyle, string openMode, string hasTransom)
        {
            var normalizedWindowStyle = NormalizeWindowStyle(windowStyle);
            var normalizedOpenMode = NormalizeOpenMode(openMode);
            var normalizedTransom = NormalizeTransom(hasTransom);
            var transomText = string.Equals(normalizedTransom, "是", StringComparison.OrdinalIgnoreCase) ? "有亮子" : "无亮子";
            return normalizedWindowStyle + normalizedOpenMode + transomText;
        }

        /// <summary>
        /// Joins the normalized parts with "|" so different spellings share one key. For example,
        /// ("2", "推拉窗", "有亮子") gives "双开|推拉|是".
        /// </summary>
        public static string BuildTemplateKey(string windowStyle, string openMode, string hasTransom)
        {
            var normalizedWindowStyle = NormalizeWindowStyle(windowStyle);
            var normalizedOpenMode = NormalizeOpenMode(openMode);
            var normalizedTransom = NormalizeTransom(hasTransom);
            return normalizedWindowStyle + "|" + normalizedOpenMode + "|" + normalizedTransom;
        }

        /// <summary>
        /// Builds the JSON by hand. openMode is always one of the four normalized words, so it is
        /// inserted without escaping. For example, ("单开", "平开", "否") gives
        /// {"leafCount":1,"openMode":"平开","hasTransom":false,"parameters":["HoleW","HoleH","LeafWidths"]}.
        /// TransH is listed only when there is a transom.
        /// </summary>
        public static string BuildParamSchemaJson(string windowStyle, string openMode, string hasTransom)
        {
            var leafCount = GetLeafCount(windowStyle);
            var useTransom = string.Equals(NormalizeTransom(hasTransom), "是", StringComparison.OrdinalIgnoreCase);
            var parameters = useTransom
                ? "\"HoleW\",\"HoleH\",\"TransH\",\"LeafWidths\""
                : "\"HoleW\",\"HoleH\",\"LeafWidths\"";
            return "{\"leafCount\":" + leafCount.ToString(CultureInfo.InvariantCulture) +
                   ",\"openMode\":\"" + NormalizeOpenMode(openMode) + "\"" +
                   ",\"hasTransom\":" + (useTransom ? "true" : "false") +
                   ",\"parameters\":[" + parameters + "]}";
        }

        /// <summary>
        /// Splits evenly per leaf. For example, "三开" gives three values of 1/3, which serialize as
        /// "[0.333, 0.333, 0.333]". The text sums slightly under 1, and ParseRates rescales it on
        /// read.
        /// </summary>
        public static string BuildHorizontalRateJson(string windowStyle)
        {
            var leafCount = GetLeafCount(windowStyle);
            return SerializeRates(BuildDefaultRates(leafCount, false));
        }

        /// <summary>
        /// Without a transom it returns the literal "[1.0]". With one, non-positive sizes fall back
        /// to 1800 and 600, and the top share is clamped to 0.1–0.8 and rounded to four places. For
        /// example, 2400 and 600 give "[0.25, 0.75]", while 0 and 0 give 0.3333, serialized as
        /// "[0.333, 0.667]". The top share comes first.
        /// </summary>
        public static string BuildVerticalRateJson(double baseHeight, double transomHeight, string hasTransom)
        {
            var useTransom = string.Equals(NormalizeTransom(hasTransom), "是", StringComparison.OrdinalIgnoreCase);
            if (!useTransom)
            {
                return "[1.0]";
            }
            var safeBaseHeight = baseHeight > 0d ? baseHeight : 1800d;
            var safeTransHeight = transomHeight > 0d ? transomHeight : 600d;
            var topRate = Math.Min(Math.Max(safeTransHeight / safeBaseHeight, 0.1d), 0.8d);
            topRate = Math.Round(topRate, 4, MidpointRounding.AwayFromZero);
            var bottomRate = Math.Round(1d - topRate, 4, MidpointRounding.AwayFromZero);
            return SerializeRates(new[] { topRate, bottomRate });
        }

        /// <summary>
        /// Empty or unknown modes normalize to 平开 and get the casement block id.
        /// </summary>
        public static string ResolveSashSymbolBlockId(string openMode)
        {
            switch (NormalizeOpenMode(openMode))
            {
                case "推拉":
                    return "STD_SLIDING_SASH";
                case "上悬":
                    return "STD_TOPHUNG_SASH";
                case "固定":
                    return "STD_FIXED_SASH";
                default:
                    return "STD_CASMENT_SASH";
            }
        }

        /// <summary>
        /// Strips one outer bracket pair, then splits on ASCII or full-width commas and semicolons
        /// and on spaces. Values that are unparsable or not positive become 0 and are dropped. If
        /// nothing survives, default rates are returned. Otherwise the list is trimmed or padded
        /// with 1 to expectedCount and scaled to sum to 1. For example, "[1, 2]" with 3 becomes [1,
        /// 2, 1], which sums to 4 and gives [0.25, 0.5, 0.25]. A non-positive expectedCount keeps
        /// every parsed value.
        /// </summary>
        public static double[] ParseRates(string json, int expectedCount, bool vertical)
        {
            var raw = (json ?? string.Empty).Trim();
            if (raw.StartsWith("[", StringComparison.Ordinal) && raw.EndsWith("]", StringComparison.Ordinal) && raw.Length >= 2)
            {
                raw = raw.Substring(1, raw.Length - 2);
            }

            var values = raw
                .Split(new[] { ',', '，', ';', '；', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(TryParseDouble)
                .Where(item => item > 0d)
                .ToList();
            if (values.Count == 0)
            {
                return BuildDefaultRates(expectedCount, vertical);
            }

            if (expectedCount > 0)
            {
                if (values.Count > expectedCount)
                {
                    values = values.Take(expectedCount).ToList();
                }
                while (values.Count < expectedCount)
                {
                    values.Add(1d);
                }
            }

            return NormalizeRates(values.ToArray(), expectedCount > 0 ? expectedCount : values.Count, vertical);
        }

        /// <summary>
        /// Drops non-positive values and substitutes [1] when none remain. Each value is written to
        /// at most three decimals with a dot, for example 0.33333 as "0.333". The ", " separator is
        /// one ParseRates splits on.
        /// </summary>
        public static string SerializeRates(IEnumerable<double> values)
        {
            var items = (values ?? Array.Empty<double>()).Where(item => item > 0d).ToArray();
            if (items.Length == 0)
            {
                items = new[] { 1d };
            }

            return "[" + string.Join(", ", items.Select(item => item.ToString("0.###", CultureInfo.InvariantCulture))) + "]";
        }

        /// <summary>
        /// The count is raised to at least 1. A vertical two-way split gets a one-third/two-thirds
        /// pair (top first) instead of halves, and the two values sum to exactly 1.
        /// </summary>
        public static double[] BuildDefaultRates(int count, bool vertical)
        {
            var safeCount = Math.Max(1, count);
            if (vertical && safeCount == 2)
            {
                return new[] { 0.3333d, 0.6667d };
            }

            var value = 1d / safeCount;
            return Enumerable.Repeat(value, safeCount).ToArray();
        }

        /// <summary>
        /// Repeats the trim-and-pad step so direct callers get the same shape as ParseRates. The
        /// sum guard only matters for tiny positive values, because non-positive values were
        /// already filtered out. For example, [2, 2] with count 2 gives [0.5, 0.5].
        /// </summary>
        public static double[] NormalizeRates(double[] values, int expectedCount, bool vertical)
        {
            var items = (values ?? Array.Empty<double>()).Where(item => item > 0d).ToArray();
            if (items.Length == 0)
            {
                return BuildDefaultRates(expectedCount, vertical);
            }

            var safeCount = Math.Max(1, expectedCount);
            if (items.Length > safeCount)
            {
                items = items.Take(safeCount).ToArray();
            }
            while (items.Length < safeCount)
            {
                items = items.Concat(new[] { 1d }).ToArray();
            }

            var sum = items.Sum();
            if (sum <= 0.000001d)
            {
                return BuildDefaultRates(safeCount, vertical);
            }

            return items.Select(item => item / sum).ToArray();
        }

        /// <summary>
        /// Formats the values as given, without filtering or rescaling. Null input yields an empty
        /// string.
        /// </summary>
        public static string BuildPreviewText(IEnumerable<double> values)
        {
            return string.Join(" | ", (values ?? Array.Empty<double>()).Select(item => item.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Invariant culture is tried first so "0.5" reads the same on any machine. The current
        /// culture is tried second. A failure returns 0, which every caller then drops as
        /// non-positive.
        /// </summary>
        private static double TryParseDouble(string value)
        {
            double result;
            if (double.TryParse((value ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                return result;
            }
            if (double.TryParse((value ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out result))
            {
                return result;
            }
            return 0.0;
        }

        /// <summary>
        /// The character checks run in the fixed order 单, 双, 三, 四, and the first hit wins, so "单双"
        /// gives 1. Otherwise every digit in the text is concatenated, so "1 2" becomes 12. Zero or
        /// a value beyond int range returns false. char.IsDigit also accepts non-ASCII decimal
        /// digits, which int.TryParse then rejects. No upper limit is applied here.
        /// </summary>
        private static bool TryParseLeafCount(string text, out int count)
        {
            count = 0;
            var raw = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            if (raw.Contains("单"))
            {
                count = 1;
                return true;
            }
            if (raw.Contains("双"))
            {
                count = 2;
                return true;
            }
            if (raw.Contains("三"))
            {
                count = 3;
                return true;
            }
            if (raw.Contains("四"))
            {
                count = 4;
                return true;
            }
            var digits = new string(raw.Where(char.IsDigit).ToArray());
            int parsed;
            if (!string.IsNullOrWhiteSpace(digits) && int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0)
            {
                count = parsed;
                return true;
            }
            return false;
        }
    }
}
