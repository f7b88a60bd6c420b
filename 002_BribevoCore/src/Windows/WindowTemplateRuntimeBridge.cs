/*
 * Moves window data between item objects of any type and template library entries by reading and
 * writing public properties by name through reflection, so a property that is missing or read-only
 * is skipped without error. The main path is TryApplyBoundOrMatchedTemplate, which calls
 * ResolveTemplateForItem. That method first runs RepairItemBinding to normalize the transom flag
 * and clear or replace a stale template ID, then finds a template by ID or, if allowed, by style,
 * open mode and transom. ApplyTemplateToItem then copies that template's sizes onto the item.
 * Other helpers build a draft seed and summary strings, or store a detail path or source block
 * along with the current time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Bribevo.Core.Windows
{
    public static class WindowTemplateRuntimeBridge
    {
        /// <summary>
        /// A null item yields a default seed, and any property the item lacks comes back as an
        /// empty string or zero.
        /// </summary>
        public static WindowTemplateDraftSeed BuildSeedFromItem(object item)
        {
            if (item == null)
            {
                return new WindowTemplateDraftSeed();
            }

            return new WindowTemplateDraftSeed
            {
                WinNo = GetString(item, "WinNo"),
                HoleW = GetDouble(item, "HoleW"),
                HoleH = GetDouble(item, "HoleH"),
                WindowStyle = GetString(item, "WindowStyle"),
                OpenMode = GetString(item, "OpenMode"),
                HasTransom = GetString(item, "HasTransom"),
                TransH = GetDouble(item, "TransH"),
                Leaf1W = GetDouble(item, "Leaf1W"),
                Leaf2W = GetDouble(item, "Leaf2W"),
                Leaf3W = GetDouble(item, "Leaf3W"),
                Leaf4W = GetDouble(item, "Leaf4W"),
                DetailDwgPath = GetString(item, "DetailDwgPath"),
                TemplateBindId = GetString(item, "TemplateBindID"),
            };
        }

        public static bool RepairItemBindings<TItem>(IEnumerable<TItem> items, WindowTemplateLibraryService service)
        {
            // Items are combined with |= rather than ||, so every item is repaired even after an
            // earlier one has reported a change; a null sequence is treated as empty.
            var changed = false;
            foreach (var item in items ?? Enumerable.Empty<TItem>())
            {
                changed |= RepairItemBinding(item, service);
            }

            return changed;
        }

        public static bool RepairItemBinding(object item, WindowTemplateLibraryService service)
        {
            if (item == null || service == null)
            {
                return false;
            }

            var changed = false;
            // The flag becomes "是" when TransH is positive or the normalized existing flag already
            // equals "是", and "否" otherwise. For example, TransH 300 with HasTransom "否" turns the
            // flag into "是".
            var hasTransom = GetDouble(item, "TransH") > 0d ||
                             string.Equals(WindowTemplateLibraryCatalog.NormalizeTransom(GetString(item, "HasTransom")), "是", StringComparison.OrdinalIgnoreCase)
                ? "是"
                : "否";
            if (!string.Equals(GetString(item, "HasTransom"), hasTransom, StringComparison.OrdinalIgnoreCase))
            {
                SetValue(item, "HasTransom", hasTransom);
                changed = true;
            }

            // A blank TemplateBindID is filled from TemplateId, so the later steps only need to
            // check TemplateBindID.
            var bindId = GetString(item, "TemplateBindID");
            if (string.IsNullOrWhiteSpace(bindId))
            {
                bindId = GetString(item, "TemplateId");
            }

            if (!string.Equals(GetString(item, "TemplateBindID"), bindId, StringComparison.Ordinal))
            {
                SetValue(item, "TemplateBindID", bindId ?? string.Empty);
                changed = true;
            }

            // A bind ID the service can no longer find is replaced by a rule match on style, open
            // mode and the transom flag repaired above. With no match, both IDs are cleared.
            // Either way, this counts as a change.
            if (!string.IsNullOrWhiteSpace(bindId) && service.FindById(bindId) == null)
            {
                var matched = service.FindByRule(
                    GetString(item, "WindowStyle"),
                    GetString(item, "OpenMode"),
                    GetString(item, "HasTransom"));
                if (matched != null)
                {
                    SetValue(item, "TemplateBindID", matched.TemplateId ?? string.Empty);
                    SetValue(item, "TemplateId", matched.TemplateId ?? string.Empty);
                    SetValue(item, "DetailDwgPath", matched.FilePath ?? string.Empty);
                }
                else
                {
                    SetValue(item, "TemplateBindID", string.Empty);
                    SetValue(item, "TemplateId", string.Empty);
                }

                changed = true;
            }

            // An item that is still unbound but has a detail drawing path gets a compatibility
            // template from the service, which receives the whole item.
            if (string.IsNullOrWhiteSpace(GetString(item, "TemplateBindID")) &&
                !string.IsNullOrWhiteSpace(GetString(item, "DetailDwgPath")))
            {
                var compatibility = service.EnsureStaticCompatibilityTemplate(item);
                if (compatibility != null)
                {
                    SetValue(item, "TemplateBindID", compatibility.TemplateId ?? string.Empty);
                    SetValue(item, "TemplateId", compatibility.TemplateId ?? string.Empty);
                    changed = true;
                }
            }

            return changed;
        }

        public static void ApplyTemplateToItem(object item, WindowTemplateLibraryEntry template)
        {
            if (item == null || template == null)
            {
                return;
            }

            // The hole never shrinks below the template's base size. For example, an item width of
            // 900 against a base width of 1200 becomes 1200.
            var holeW = Math.Max(GetDouble(item, "HoleW"), template.BaseWidth);
            var holeH = Math.Max(GetDouble(item, "HoleH"), template.BaseHeight);
            // Leaf count prefers SashCount, then LeafCount, then a count derived from the style,
            // and is never less than 1.
            var leafCount = Math.Max(1,
                template.SashCount > 0
                    ? template.SashCount
                    : template.LeafCount > 0
                        ? template.LeafCount
                        : WindowTemplateLibraryCatalog.GetLeafCount(template.WindowStyle));
            var hasTransom = string.Equals(WindowTemplateLibraryCatalog.NormalizeTransom(template.HasTransom), "是", StringComparison.OrdinalIgnoreCase) ||
                             template.TransomType > 0;
            var horizontalRates = WindowTemplateLibraryCatalog.ParseRates(template.HorizontalRateJson, leafCount, false);
            // Vertical rates are split into two parts when there is a transom and one part
            // without; unlike the horizontal parse, the last argument is true.
            var verticalRates = WindowTemplateLibraryCatalog.ParseRates(template.VerticalRateJson, hasTransom ? 2 : 1, true);

            SetValue(item, "WindowStyle", WindowTemplateLibraryCatalog.NormalizeWindowStyle(template.WindowStyle));
            SetValue(item, "OpenMode", WindowTemplateLibraryCatalog.NormalizeOpenMode(template.OpenMode));
            SetValue(item, "HasTransom", hasTransom ? "是" : "否");
            SetValue(item, "HoleW", holeW);
            SetValue(item, "HoleH", holeH);
            SetValue(item, "TemplateBindID", template.TemplateId ?? string.Empty);
            SetValue(item, "TemplateId", template.TemplateId ?? string.Empty);
            SetValue(item, "DetailDwgPath", template.FilePath ?? string.Empty);
            SetValue(item, "Remark", "母版: " + template.TemplateName);
            SetValue(item, "ParametersLocked", true);
            // The timestamp uses local time in a fixed, culture-independent format.
            SetValue(item, "UpdatedTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            var transH = 0d;
            if (hasTransom)
            {
                // The base transom height is scaled in proportion to the hole. For example, a base
                // height of 1500 with a 400 transom and a hole of 1800 gives 480. Without base
                // sizes, the first vertical rate is used. The result is then clamped to 0..holeH,
                // and it stays 0 when there is no transom.
                if (template.BaseHeight > 0d && template.BaseTransomHeight > 0d)
                {
                    transH = holeH * template.BaseTransomHeight / template.BaseHeight;
                }
                else if (verticalRates.Length > 1)
                {
                    transH = holeH * verticalRates[0];
                }

                transH = Math.Max(0d, Math.Min(holeH, transH));
            }

            SetValue(item, "TransH", transH);

            var leafWidths = ResolveLeafWidths(holeW, horizontalRates, leafCount);
            // Four leaf slots are always written. Slots past the leaf count are set to 0, so
            // widths left from an earlier template do not remain, and widths past the fourth are
            // dropped.
            for (var i = 0; i < 4; i++)
            {
                SetValue(item, "Leaf" + (i + 1).ToString(CultureInfo.InvariantCulture) + "W", i < leafWidths.Length ? leafWidths[i] : 0d);
            }
        }

        /// <summary>
        /// The binding is repaired first, so the item may be changed even when this returns null.
        /// </summary>
        public static WindowTemplateLibraryEntry ResolveTemplateForItem(object item, WindowTemplateLibraryService service, bool useRuleFallback)
        {
            if (item == null || service == null)
            {
                return null;
            }

            RepairItemBinding(item, service);

            var bindId = GetString(item, "TemplateBindID");
            if (string.IsNullOrWhiteSpace(bindId))
            {
                bindId = GetString(item, "TemplateId");
            }

            if (!string.IsNullOrWhiteSpace(bindId))
            {
                var template = service.FindById(bindId);
                if (template != null)
                {
                    return template;
                }
            }

            if (!useRuleFallback)
            {
                return null;
            }

            // An item linked to a drawing block through SourceBlockHandles only uses an explicit
            // binding and never falls back to a rule match.
            if (!string.IsNullOrWhiteSpace(GetString(item, "SourceBlockHandles")))
            {
                return null;
            }

            return service.FindByRule(
                GetString(item, "WindowStyle"),
                GetString(item, "OpenMode"),
                GetString(item, "HasTransom"));
        }

        public static bool TryApplyBoundOrMatchedTemplate(object item, WindowTemplateLibraryService service, bool useRuleFallback)
        {
            // A false result means nothing was applied, although ResolveTemplateForItem may still
            // have repaired the binding.
            var template = ResolveTemplateForItem(item, service, useRuleFallback);
            if (template == null)
            {
                return false;
            }

            ApplyTemplateToItem(item, template);
            return true;
        }

        /// <summary>
        /// A found template takes priority, then a source block shown by name or else by handle.
        /// Unlike resolution, only TemplateBindID is read here, with no fallback to TemplateId.
        /// </summary>
        public static string BuildBindingSummary(object item, WindowTemplateLibraryService service)
        {
            if (item == null)
            {
                return "未绑定图中块。";
            }

            var bindId = GetString(item, "TemplateBindID");
            if (!string.IsNullOrWhiteSpace(bindId) && service != null)
            {
                var template = service.FindById(bindId);
                if (template != null)
                {
                    return "已绑定母版: " + template.TemplateName +
                           " | " + template.WindowStyle + "/" + template.OpenMode + "/" + template.HasTransom;
                }
            }

            var sourceHandle = GetString(item, "SourceBlockHandles");
            if (!string.IsNullOrWhiteSpace(sourceHandle))
            {
                var sourceName = GetString(item, "SourceBlockName");
                return "已绑定图中块: " + (string.IsNullOrWhiteSpace(sourceName) ? sourceHandle : sourceName);
            }

            return "未绑定图中块。";
        }

        public static string BuildDetailPathSummary(object item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            // Returns the stored path unchanged, or an empty string when it is blank or
            // whitespace.
            var detailPath = GetString(item, "DetailDwgPath");
            if (!string.IsNullOrWhiteSpace(detailPath))
            {
                return detailPath;
            }

            return string.Empty;
        }

        public static void ApplyDetailPath(object item, string path)
        {
            if (item == null)
            {
                return;
            }

            // A null path is stored as an empty string, and surrounding whitespace is trimmed
            // before saving.
            SetValue(item, "DetailDwgPath", (path ?? string.Empty).Trim());
            SetValue(item, "UpdatedTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        public static void ApplySourceBlock(object item, string handle, string sourceName)
        {
            if (item == null)
            {
                return;
            }

            // Handle and name are trimmed and stored together with a fresh timestamp, which lets
            // BuildBindingSummary and the rule-fallback check in ResolveTemplateForItem see the
            // link.
            SetValue(item, "SourceBlockHandles", (handle ?? string.Empty).Trim());
            SetValue(item, "SourceBlockName", (sourceName ?? string.Empty).Trim());
            SetValue(item, "UpdatedTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Every leaf except the last gets its rounded share to three decimals, and the last leaf
        /// takes the remainder, clamped at zero. For example, a width of 1000 with three equal
        /// shares gives 333.333, 333.333 and about 333.334, so the total equals holeW.
        /// </summary>
        private static double[] ResolveLeafWidths(double holeW, double[] rates, int leafCount)
        {
            var normalized = WindowTemplateLibraryCatalog.NormalizeRates(rates, leafCount, false);
            var widths = new double[leafCount];
            var consumed = 0d;
            for (var i = 0; i < leafCount; i++)
            {
                if (i == leafCount - 1)
                {
                    widths[i] = Math.Max(0d, holeW - consumed);
                    continue;
                }

                widths[i] = Math.Round(holeW * normalized[i], 3, MidpointRounding.AwayFromZero);
                consumed += widths[i];
            }

            return widths;
        }

        private static PropertyInfo GetProperty(object item, string propertyName)
        {
            // The lookup is case-insensitive over public instance properties, and a null item
            // yields null.
            return item?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        }

        private static string GetString(object item, string propertyName)
        {
            var property = GetProperty(item, propertyName);
            // A missing property or a null value gives an empty string.
            return Convert.ToString(property?.GetValue(item, null), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static double GetDouble(object item, string propertyName)
        {
            var property = GetProperty(item, propertyName);
            var value = property?.GetValue(item, null);
            if (value == null)
            {
                return 0d;
            }

            // Doubles are returned as they are. Other values are formatted as invariant-culture
            // text and parsed, so "1,5" fails the parse and gives 0.
            if (value is double)
            {
                return (double)value;
            }

            double parsed;
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : 0d;
        }

        private static void SetValue(object item, string propertyName, object value)
        {
            var property = GetProperty(item, propertyName);
            // A missing or read-only property is skipped. The value is not converted here, so it
            // must already match the property's type.
            if (property == null || !property.CanWrite)
            {
                return;
            }

            property.SetValue(item, value, null);
        }
    }
}
