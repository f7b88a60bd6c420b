/*
 * Keeps a library of window template entries in a JSON file in the runtime data directory.
 * Built-in templates are rebuilt in code and merged in on every read. Each public query or change
 * calls Load, which reads the file, drops stored built-in entries, adds fresh built-ins whose rule
 * key no user entry already covers, and then normalizes, de-duplicates and sorts the list. Changes
 * rewrite the whole file through Save, which refuses to write after a failed read so the
 * unreadable file is kept. EnsureStaticCompatibilityTemplate reads an arbitrary object's
 * properties by reflection and stores a template built from its drawing path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using Bribevo.Core.Printing;

namespace Bribevo.Core.Windows
{
    /// <summary>
    /// Holds no cache of the library: each call rereads the file, so two instances over the same
    /// path see each other's saved changes on their next call.
    /// </summary>
    public sealed class WindowTemplateLibraryService
    {
        /// <summary>
        /// Fixed IDs for the five special built-ins. ResolveBuiltInTemplateId maps the matching
        /// generic series entries to these same IDs.
        /// </summary>
        private const string BuiltInDualSlidingTemplateId = "builtin_dual_sliding_50";
        private const string BuiltInDualSlidingTransomTemplateId = "builtin_dual_sliding_transom_50";
        private const string BuiltInDualCasementTemplateId = "builtin_dual_casement_50";
        private const string BuiltInDualCasementTransomTemplateId = "builtin_dual_casement_transom_50";
        private const string BuiltInQuadCasementTemplateId = "builtin_quad_casement_50";
        /// <summary>
        /// Name prefix given to every built-in. LooksLikeBuiltInTemplate also treats any stored
        /// entry whose name starts with it as a built-in, even if its ID does not start with
        /// "builtin_".
        /// </summary>
        private const string BuiltInPrefix = "内置母版_";
        /// <summary>
        /// RedrawMode value that marks entries made by EnsureStaticCompatibilityTemplate and that
        /// IsStaticCompatibilityTemplate tests for, ignoring case and surrounding spaces.
        /// </summary>
        private const string StaticCompatibilityMode = "StaticCompatible";

        /// <summary>
        /// Fixed when the instance is created; every read and write of the library uses this one
        /// file.
        /// </summary>
        private readonly string _path = Path.Combine(SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "bribevo-window-template-library.json");

        /// <summary>
        /// Set when the last read of the file failed, so that Save does not replace it.
        /// </summary>
        private bool _unreadable;

        /// <summary>
        /// Order matters: raw entries are read first (which also sets _unreadable), then built-ins
        /// are merged, then Normalize removes duplicate IDs with the first one winning and sorts
        /// the result. Because user entries come before built-ins, a user entry can never be
        /// displaced by a built-in.
        /// </summary>
        public List<WindowTemplateLibraryEntry> Load()
        {
            return Normalize(MergeBuiltInTemplates(LoadRawEntries()));
        }

        /// <summary>
        /// Stores exactly the given list after Normalize. Built-ins are not added here; they are
        /// merged back in on the next Load. A null list writes an empty array. After a failed read
        /// it throws and leaves the file as it is, since the list was built without its entries.
        /// </summary>
        public void Save(List<WindowTemplateLibraryEntry> items)
        {
            // The flag reflects only the most recent Load on this instance. It is false before any
            // Load, so a direct Save on a new instance writes without a read check.
            if (_unreadable)
            {
                throw new IOException("母版库文件无法读取，未保存: " + _path);
            }

            // A path with no directory part gives an empty or null dir; the directory step is then
            // skipped.
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // File.Create truncates an existing file, so the written list fully replaces what was
            // stored.
            using (var fs = File.Create(_path))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<WindowTemplateLibraryEntry>));
                serializer.WriteObject(fs, Normalize(items ?? new List<WindowTemplateLibraryEntry>()));
            }
        }

        /// <summary>
        /// Includes built-ins, so the count is not zero even when the file is missing or
        /// unreadable.
        /// </summary>
        public int Count()
        {
            return Load().Count;
        }

        /// <summary>
        /// A blank ID returns null without reading the file.
        /// </summary>
        public WindowTemplateLibraryEntry FindById(string templateId)
        {
            if (string.IsNullOrWhiteSpace(templateId))
            {
                return null;
            }

            // The ID is trimmed and compared ignoring case, so " ABC " finds an entry stored as
            // "abc". Built-ins are found too, since Load merges them in.
            return Load().FirstOrDefault(item =>
                string.Equals(item.TemplateId, templateId.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Several entries may share a rule key when they were upserted without overwriting. The
        /// first one in Normalize's sort order is returned, and null if none matches.
        /// </summary>
        public WindowTemplateLibraryEntry FindByRule(string windowStyle, string openMode, string hasTransom)
        {
            string templateKey = WindowTemplateLibraryCatalog.BuildTemplateKey(windowStyle, openMode, hasTransom);
            return Load().FirstOrDefault(item =>
                string.Equals(item.TemplateKey, templateKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// False when no entry has the ID or its RedrawMode is null, blank or any other value.
        /// </summary>
        public bool IsStaticCompatibilityTemplate(string templateId)
        {
            WindowTemplateLibraryEntry entry = FindById(templateId);
            return entry != null &&
                   string.Equals((entry.RedrawMode ?? string.Empty).Trim(), StaticCompatibilityMode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null entry is ignored and nothing is written. The entry is normalized before
        /// comparison, so a blank ID gets a new GUID and a blank key is built from style, open mode
        /// and transom.
        /// </summary>
        public void Upsert(WindowTemplateLibraryEntry entry, bool overwriteSameRule)
        {
            if (entry == null)
            {
                return;
            }

            WindowTemplateLibraryEntry normalized = NormalizeEntry(entry);
            List<WindowTemplateLibraryEntry> items = Load();
            // Any entry with the same ID, whether user or built-in, is replaced, so calling Upsert
            // twice with one ID leaves one entry.
            items.RemoveAll(item =>
                item != null &&
                string.Equals(item.TemplateId, normalized.TemplateId, StringComparison.OrdinalIgnoreCase));

            // With overwriteSameRule, other entries sharing the rule key are removed. If one of
            // them is a built-in, it stays away after the next Load, because MergeBuiltInTemplates
            // skips built-ins whose key a user entry already holds.
            if (overwriteSameRule)
            {
                items.RemoveAll(item =>
                    item != null &&
                    string.Equals(item.TemplateKey, normalized.TemplateKey, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(item.TemplateId, normalized.TemplateId, StringComparison.OrdinalIgnoreCase));
            }

            // The saved list also holds the merged built-ins. They are written to the file but
            // filtered out and rebuilt on the next Load, so edits to them do not last.
            items.Add(normalized);
            Save(items);
        }

        /// <summary>
        /// IDs are trimmed, blank ones dropped, and matching ignores case. An empty set returns
        /// without reading or writing. A deleted built-in ID reappears on the next Load unless a
        /// user entry holds its rule key.
        /// </summary>
        public void DeleteByIds(IEnumerable<string> templateIds)
        {
            // Duplicate IDs such as "a" and " A " collapse into one set entry.
            HashSet<string> ids = new HashSet<string>((templateIds ?? Enumerable.Empty<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim()), StringComparer.OrdinalIgnoreCase);
            if (ids.Count == 0)
            {
                return;
            }

            // Entries with a null TemplateId are tested as the empty string, which is never in the
            // set, so they are kept.
            Save(Load()
                .Where(item => item != null && !ids.Contains(item.TemplateId ?? string.Empty))
                .ToList());
        }

        /// <summary>
        /// Writes the given entries, not the library, after Normalize. A blank path does nothing
        /// and a null sequence writes an empty array. Unlike Save, this does not check the
        /// unreadable flag.
        /// </summary>
        public void Export(string filePath, IEnumerable<WindowTemplateLibraryEntry> items)
        {
            string safePath = (filePath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(safePath))
            {
                return;
            }

            string dir = Path.GetDirectoryName(safePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (var fs = File.Create(safePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<WindowTemplateLibraryEntry>));
                // Normalize drops nulls and duplicate IDs and sorts, so the exported file can hold
                // fewer entries than were passed.
                serializer.WriteObject(fs, Normalize((items ?? Enumerable.Empty<WindowTemplateLibraryEntry>()).ToList()));
            }
        }

        /// <summary>
        /// Merges entries from a JSON file into the library. A blank or missing path returns 0
        /// without touching the library. Read or parse errors from the file are not caught here.
        /// </summary>
        public int Import(string filePath, bool overwriteSameRule)
        {
            string safePath = (filePath ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(safePath) || !File.Exists(safePath))
            {
                return 0;
            }

            List<WindowTemplateLibraryEntry> imported;
            using (var fs = File.OpenRead(safePath))
            {
                var serializer = new DataContractJsonSerializer(typeof(List<WindowTemplateLibraryEntry>));
                // A file whose content is not a list gives null, and the merge then adds nothing.
                imported = serializer.ReadObject(fs) as List<WindowTemplateLibraryEntry>;
            }

            List<WindowTemplateLibraryEntry> current = Load();
            // Imported entries are normalized first, so blank IDs get GUIDs and duplicate IDs in
            // the file keep only the first.
            foreach (WindowTemplateLibraryEntry item in Normalize(imported ?? new List<WindowTemplateLibraryEntry>()))
            {
                // An existing entry with the same ID is removed before the rule check, so an
                // imported entry with a known ID replaces it.
                current.RemoveAll(existing =>
                    existing != null &&
                    string.Equals(existing.TemplateId, item.TemplateId, StringComparison.OrdinalIgnoreCase));
                // With overwriteSameRule, every existing entry sharing the key is removed before
                // the imported one is added. Without it, the imported entry is skipped while
                // another entry still holds that key.
                if (overwriteSameRule)
                {
                    current.RemoveAll(existing =>
                        existing != null &&
                        string.Equals(existing.TemplateKey, item.TemplateKey, StringComparison.OrdinalIgnoreCase));
                }
                else if (current.Any(existing =>
                             existing != null &&
                             string.Equals(existing.TemplateKey, item.TemplateKey, StringComparison.OrdinalIgnoreCase)))
                {
                    // Skipped entries still count toward the returned number.
                    continue;
                }

                current.Add(item);
            }

            Save(current);
            // Returns how many entries the file held, including nulls, duplicates and skipped
            // ones, not how many were added.
            return imported?.Count ?? 0;
        }

        /// <summary>
        /// Finds or creates a template for an object that carries a drawing path in a DetailDwgPath
        /// property, read by reflection. A null object or a blank path returns null without reading
        /// the library.
        /// </summary>
        public WindowTemplateLibraryEntry EnsureStaticCompatibilityTemplate(object item)
        {
            if (item == null)
            {
                return null;
            }

            // GetString returns an empty string when the property is missing, so objects without
            // DetailDwgPath also end here.
            string detailPath = (GetString(item, "DetailDwgPath") ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(detailPath))
            {
                return null;
            }

            // The key uses only the file name of the path, so objects with the same style, open
            // mode, transom and file name in different folders share one template.
            string templateKey = BuildStaticCompatibilityKey(item, detailPath);
            // An existing entry with the key is returned as is, without refreshing its sizes or
            // name.
            WindowTemplateLibraryEntry existing = Load()
                .FirstOrDefault(entry => string.Equals(entry.TemplateKey, templateKey, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return existing;
            }

            // Local time in a fixed invariant format, matching the format NormalizeEntry uses for
            // blank times.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Blank WindowStyle and OpenMode fall back to "单开" and "平开". Negative hole and transom
            // sizes are clamped to 0. The name ends with WinNo, or with six hex characters of a
            // new GUID when WinNo is blank.
            WindowTemplateLibraryEntry entry = new WindowTemplateLibraryEntry
            {
                TemplateId = Guid.NewGuid().ToString("N"),
                TemplateKey = templateKey,
                CategoryName = "静态兼容母版",
                WindowStyle = string.IsNullOrWhiteSpace(GetString(item, "WindowStyle"))
                    ? "单开"
                    : WindowTemplateLibraryCatalog.NormalizeWindowStyle(GetString(item, "WindowStyle")),
                OpenMode = string.IsNullOrWhiteSpace(GetString(item, "OpenMode"))
                    ? "平开"
                    : WindowTemplateLibraryCatalog.NormalizeOpenMode(GetString(item, "OpenMode")),
                HasTransom = ResolveItemHasTransom(item) ? "是" : "否",
                TemplateName = "静态兼容母版_" +
                               (string.IsNullOrWhiteSpace(GetString(item, "WinNo"))
                                   ? Guid.NewGuid().ToString("N").Substring(0, 6)
                                   : GetString(item, "WinNo").Trim()),
                FilePath = detailPath,
                CreatedTime = now,
                UpdatedTime = now,
                LeafCount = WindowTemplateLibraryCatalog.GetLeafCount(GetString(item, "WindowStyle")),
                SupportsDoorReuse = WindowTemplateLibraryCatalog.SupportsDoorReuse(GetString(item, "OpenMode")),
                SashCount = WindowTemplateLibraryCatalog.GetLeafCount(GetString(item, "WindowStyle")),
                BaseW = Math.Max(GetDouble(item, "HoleW"), 0),
                BaseH = Math.Max(GetDouble(item, "HoleH"), 0),
                BaseWidth = Math.Max(GetDouble(item, "HoleW"), 0),
                BaseHeight = Math.Max(GetDouble(item, "HoleH"), 0),
                BaseTransomHeight = Math.Max(GetDouble(item, "TransH"), 0),
                HorizontalRateJson = WindowTemplateLibraryCatalog.BuildHorizontalRateJson(GetString(item, "WindowStyle")),
                VerticalRateJson = WindowTemplateLibraryCatalog.BuildVerticalRateJson(
                    GetDouble(item, "HoleH"),
                    GetDouble(item, "TransH"),
                    ResolveItemHasTransom(item) ? "是" : "否"),
                ConstProfileThick = 60,
                ConstMullionWidth = 70,
                SashSymbolBlockId = WindowTemplateLibraryCatalog.ResolveSashSymbolBlockId(GetString(item, "OpenMode")),
                ParamSchemaJson = WindowTemplateLibraryCatalog.BuildParamSchemaJson(
                    GetString(item, "WindowStyle"),
                    GetString(item, "OpenMode"),
                    ResolveItemHasTransom(item) ? "是" : "否"),
                RedrawMode = StaticCompatibilityMode,
                SourceEntityCount = 1,
                Remark = "静态兼容母版：由旧 DetailDwgPath 自动迁移，建议重新拾取生成参数化版本。"
            };
            // Adds without removing other entries on the same rule key, so a normal template for
            // that rule stays in place. Save can throw here if the last read failed.
            Upsert(entry, false);
            // Returns the stored, normalized copy. The built entry is returned only if the lookup
            // finds nothing.
            return FindById(entry.TemplateId) ?? entry;
        }

        /// <summary>
        /// Example: style S, open mode M, TransH 500 and path "folder/W1.dwg" give
        /// "STATIC_COMPAT|S'|M'|是|W1.dwg", where S' and M' are the catalog-normalized style and
        /// mode.
        /// </summary>
        public static string BuildStaticCompatibilityKey(object item, string detailPath)
        {
            string style = WindowTemplateLibraryCatalog.NormalizeWindowStyle(GetString(item, "WindowStyle"));
            string openMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(GetString(item, "OpenMode"));
            string hasTransom = ResolveItemHasTransom(item) ? "是" : "否";
            // A null path becomes empty, which leaves an empty file-name segment at the end of the
            // key.
            string normalizedFileName = Path.GetFileName(detailPath ?? string.Empty) ?? string.Empty;
            return "STATIC_COMPAT|" + style + "|" + openMode + "|" + hasTransom + "|" + normalizedFileName.Trim();
        }

        /// <summary>
        /// A missing file yields an empty list. Any read or parse failure also yields an empty list,
        /// so the built-ins can still be used, and marks the file unreadable, so that Save never
        /// replaces it with a list built from that empty one.
        /// </summary>
        private List<WindowTemplateLibraryEntry> LoadRawEntries()
        {
            // Cleared on every read so that a later successful read allows saving again.
            _unreadable = false;
            try
            {
                if (!File.Exists(_path))
                {
                    return new List<WindowTemplateLibraryEntry>();
                }

                using (var fs = File.OpenRead(_path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<WindowTemplateLibraryEntry>));
                    // Content that parses to something other than a list is treated as an empty
                    // library but is not flagged as unreadable.
                    return serializer.ReadObject(fs) as List<WindowTemplateLibraryEntry> ?? new List<WindowTemplateLibraryEntry>();
                }
            }
            catch
            {
                // Any exception, including parse and access errors, lands here.
                _unreadable = true;
                return new List<WindowTemplateLibraryEntry>();
            }
        }

        /// <summary>
        /// Drops stored built-ins, normalizes the remaining user entries, then appends each freshly
        /// built built-in whose rule key no user entry holds. Built-ins are not checked against
        /// each other here; their duplicate IDs are removed later by Normalize.
        /// </summary>
        private static List<WindowTemplateLibraryEntry> MergeBuiltInTemplates(List<WindowTemplateLibraryEntry> current)
        {
            // Filtering by ID prefix or name prefix means stored copies of built-ins are always
            // replaced by the versions built in code.
            List<WindowTemplateLibraryEntry> merged = (current ?? new List<WindowTemplateLibraryEntry>())
                .Where(item => item != null && !LooksLikeBuiltInTemplate(item))
                .Select(NormalizeEntry)
                .ToList();
            // Keys are grouped ignoring case so that two user entries differing only in case do
            // not make ToDictionary throw.
            Dictionary<string, WindowTemplateLibraryEntry> existing = merged
                .Where(item => !string.IsNullOrWhiteSpace(item.TemplateKey))
                .GroupBy(item => item.TemplateKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // Built-ins are normalized before the key check so that their keys have the same shape
            // as the user entries' keys.
            foreach (WindowTemplateLibraryEntry builtIn in BuildBuiltInTemplates().Select(NormalizeEntry))
            {
                // Example: a user entry with the key of the dual casement built-in suppresses that
                // built-in, so FindByRule returns the user entry.
                if (existing.ContainsKey(builtIn.TemplateKey))
                {
                    continue;
                }

                merged.Add(builtIn);
            }

            return merged;
        }

        /// <summary>
        /// Recognizes built-ins by ID prefix or, for entries whose ID was changed, by the name
        /// prefix.
        /// </summary>
        private static bool LooksLikeBuiltInTemplate(WindowTemplateLibraryEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            // The name test ignores case, so a user entry whose name happens to start with the
            // prefix is also dropped on load.
            return IsBuiltInTemplate(entry) ||
                   (!string.IsNullOrWhiteSpace(entry.TemplateName) &&
                    entry.TemplateName.StartsWith(BuiltInPrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks only the "builtin_" ID prefix, ignoring case.
        /// </summary>
        private static bool IsBuiltInTemplate(WindowTemplateLibraryEntry entry)
        {
            return entry != null &&
                   !string.IsNullOrWhiteSpace(entry.TemplateId) &&
                   entry.TemplateId.StartsWith("builtin_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sort order: category rank, category name, leaf count from the style, open mode, transom
        /// flag, then name. Duplicate IDs keep the first one seen, so input order decides which
        /// copy survives.
        /// </summary>
        private static List<WindowTemplateLibraryEntry> Normalize(List<WindowTemplateLibraryEntry> items)
        {
            // A null list gives an empty list, and null entries are skipped before NormalizeEntry,
            // which requires a non-null entry.
            return (items ?? new List<WindowTemplateLibraryEntry>())
                .Where(item => item != null)
                .Select(NormalizeEntry)
                .GroupBy(item => item.TemplateId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => ResolveCategoryOrder(item.CategoryName))
                .ThenBy(item => item.CategoryName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => WindowTemplateLibraryCatalog.GetLeafCount(item.WindowStyle))
                .ThenBy(item => item.OpenMode, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.HasTransom, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.TemplateName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds a new entry and does not change the one passed in. Blank strings are filled from
        /// the catalog, the rest are trimmed, and sizes and counts are repaired as traced below.
        /// </summary>
        private static WindowTemplateLibraryEntry NormalizeEntry(WindowTemplateLibraryEntry entry)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            string windowStyle = WindowTemplateLibraryCatalog.NormalizeWindowStyle(entry.WindowStyle);
            string openMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(entry.OpenMode);
            string hasTransom = WindowTemplateLibraryCatalog.NormalizeTransom(entry.HasTransom);
            // A stored leaf count above 0 wins; otherwise it comes from the normalized style. It
            // also sets the expected segment count for the horizontal rates.
            int leafCount = entry.LeafCount > 0 ? entry.LeafCount : WindowTemplateLibraryCatalog.GetLeafCount(windowStyle);
            bool transomEnabled = string.Equals(hasTransom, "是", StringComparison.OrdinalIgnoreCase);
            // The Width/Height fields win over the W/H fields when positive. Example: BaseWidth 0
            // and BaseW 1200 give 1200. BaseWidth 1500 and BaseW 0 give 1500 here and BaseW 1500
            // below. Negative values end as 0.
            double normalizedBaseWidth = Math.Max(entry.BaseWidth > 0 ? entry.BaseWidth : entry.BaseW, 0);
            double normalizedBaseHeight = Math.Max(entry.BaseHeight > 0 ? entry.BaseHeight : entry.BaseH, 0);
            // Without a transom the transom height is forced to 0 and vertical rates are parsed
            // for one segment instead of two, even if the entry stored a height.
            double normalizedTransomHeight = transomEnabled
                ? Math.Max(entry.BaseTransomHeight, 0)
                : 0;

            // Non-blank CreatedTime and UpdatedTime are kept, so re-saving does not refresh them.
            // SupportsDoorReuse and TransomType can only be raised here, never cleared. The
            // geometry array is cloned, so the result does not share it with the input.
            return new WindowTemplateLibraryEntry
            {
                TemplateId = string.IsNullOrWhiteSpace(entry.TemplateId) ? Guid.NewGuid().ToString("N") : entry.TemplateId.Trim(),
                TemplateKey = string.IsNullOrWhiteSpace(entry.TemplateKey)
                    ? WindowTemplateLibraryCatalog.BuildTemplateKey(windowStyle, openMode, hasTransom)
                    : entry.TemplateKey.Trim(),
                CategoryName = string.IsNullOrWhiteSpace(entry.CategoryName)
                    ? WindowTemplateLibraryCatalog.GetCategoryName(openMode)
                    : entry.CategoryName.Trim(),
                WindowStyle = windowStyle,
                OpenMode = openMode,
                HasTransom = hasTransom,
                TemplateName = string.IsNullOrWhiteSpace(entry.TemplateName)
                    ? WindowTemplateLibraryCatalog.BuildTemplateDisplayName(windowStyle, openMode, hasTransom)
                    : entry.TemplateName.Trim(),
                FilePath = (entry.FilePath ?? string.Empty).Trim(),
                CreatedTime = string.IsNullOrWhiteSpace(entry.CreatedTime) ? now : entry.CreatedTime.Trim(),
                UpdatedTime = string.IsNullOrWhiteSpace(entry.UpdatedTime) ? now : entry.UpdatedTime.Trim(),
                LeafCount = leafCount,
                SupportsDoorReuse = entry.SupportsDoorReuse || WindowTemplateLibraryCatalog.SupportsDoorReuse(openMode),
                Level1Type = entry.Level1Type,
                Level2OpenType = entry.Level2OpenType,
                SashCount = entry.SashCount > 0 ? entry.SashCount : leafCount,
                TransomType = entry.TransomType > 0 || transomEnabled ? 1 : 0,
                BaseW = Math.Max(entry.BaseW > 0 ? entry.BaseW : normalizedBaseWidth, 0),
                BaseH = Math.Max(entry.BaseH > 0 ? entry.BaseH : normalizedBaseHeight, 0),
                BaseWidth = normalizedBaseWidth,
                BaseHeight = normalizedBaseHeight,
                BaseTransomHeight = normalizedTransomHeight,
                HorizontalRateJson = string.IsNullOrWhiteSpace(entry.HorizontalRateJson)
                    ? WindowTemplateLibraryCatalog.BuildHorizontalRateJson(windowStyle)
                    : WindowTemplateLibraryCatalog.SerializeRates(WindowTemplateLibraryCatalog.ParseRates(entry.HorizontalRateJson, leafCount, false)),
                VerticalRateJson = string.IsNullOrWhiteSpace(entry.VerticalRateJson)
                    ? WindowTemplateLibraryCatalog.BuildVerticalRateJson(normalizedBaseHeight, normalizedTransomHeight, hasTransom)
                    : WindowTemplateLibraryCatalog.SerializeRates(WindowTemplateLibraryCatalog.ParseRates(
                        entry.VerticalRateJson,
                        transomEnabled ? 2 : 1,
                        true)),
                ConstProfileThick = entry.ConstProfileThick > 0 ? entry.ConstProfileThick : 60,
                ConstMullionWidth = entry.ConstMullionWidth > 0 ? entry.ConstMullionWidth : 70,
                SashSymbolBlockId = string.IsNullOrWhiteSpace(entry.SashSymbolBlockId)
                    ? WindowTemplateLibraryCatalog.ResolveSashSymbolBlockId(openMode)
                    : entry.SashSymbolBlockId.Trim(),
                StandardFrameGeo = entry.StandardFrameGeo == null ? null : (byte[])entry.StandardFrameGeo.Clone(),
                ParamSchemaJson = string.IsNullOrWhiteSpace(entry.ParamSchemaJson)
                    ? WindowTemplateLibraryCatalog.BuildParamSchemaJson(windowStyle, openMode, hasTransom)
                    : entry.ParamSchemaJson.Trim(),
                RedrawMode = string.IsNullOrWhiteSpace(entry.RedrawMode) ? "AutoProfile" : entry.RedrawMode.Trim(),
                SourceEntityCount = Math.Max(entry.SourceEntityCount, 0),
                Remark = (entry.Remark ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// Yields the five special built-ins first, then generic series for four open modes.
        /// Because the specials come first, the series entries that ResolveBuiltInTemplateId maps
        /// to the same fixed IDs lose to them in Normalize's first-wins grouping.
        /// </summary>
        private static IEnumerable<WindowTemplateLibraryEntry> BuildBuiltInTemplates()
        {
            yield return CreateBuiltInDualCasementTemplate();
            yield return CreateBuiltInDualCasementTransomTemplate();
            yield return CreateBuiltInQuadCasementTemplate();
            yield return CreateBuiltInDualSlidingTemplate();
            yield return CreateBuiltInDualSlidingTransomTemplate();

            // Open mode strings are passed unnormalized; CreateGenericBuiltInTemplate normalizes
            // them.
            foreach (WindowTemplateLibraryEntry item in BuildBuiltInSeries(
                         "平开",
                         minLeafCount: 1,
                         maxLeafCount: 4,
                         includeTransomVariants: true))
            {
                yield return item;
            }

            foreach (WindowTemplateLibraryEntry item in BuildBuiltInSeries(
                         "推拉",
                         minLeafCount: 2,
                         maxLeafCount: 4,
                         includeTransomVariants: true))
            {
                yield return item;
            }

            foreach (WindowTemplateLibraryEntry item in BuildBuiltInSeries(
                         "上悬",
                         minLeafCount: 1,
                         maxLeafCount: 4,
                         includeTransomVariants: true))
            {
                yield return item;
            }

            foreach (WindowTemplateLibraryEntry item in BuildBuiltInSeries(
                         "固定",
                         minLeafCount: 1,
                         maxLeafCount: 4,
                         includeTransomVariants: true))
            {
                yield return item;
            }
        }

        /// <summary>
        /// For each leaf count in the range yields the plain entry, then the transom entry when
        /// includeTransomVariants is set. Example: 2 to 4 with transom variants yields six entries.
        /// </summary>
        private static IEnumerable<WindowTemplateLibraryEntry> BuildBuiltInSeries(
            string openMode,
            int minLeafCount,
            int maxLeafCount,
            bool includeTransomVariants)
        {
            // The minimum is raised to 1 and the maximum to at least the minimum, so a reversed
            // range such as 4 to 2 yields only leaf count 4.
            int safeMinLeafCount = Math.Max(1, minLeafCount);
            int safeMaxLeafCount = Math.Max(safeMinLeafCount, maxLeafCount);
            // Loop bounds are inclusive on both ends.
            for (int leafCount = safeMinLeafCount; leafCount <= safeMaxLeafCount; leafCount++)
            {
                yield return CreateGenericBuiltInTemplate(openMode, leafCount, false);
                if (includeTransomVariants)
                {
                    yield return CreateGenericBuiltInTemplate(openMode, leafCount, true);
                }
            }
        }

        /// <summary>
        /// The five special built-ins share a 50 mm frame and mullion, AutoProfile redraw and an
        /// empty file path, and differ in the values passed below.
        /// </summary>
        private static WindowTemplateLibraryEntry CreateBuiltInDualSlidingTemplate()
        {
            return CreateLegacySpecialBuiltIn(
                templateId: BuiltInDualSlidingTemplateId,
                windowStyle: "双开",
                openMode: "推拉",
                hasTransom: "否",
                leafCount: 2,
                supportsDoorReuse: false,
                level2OpenType: 1,
                transomType: 0,
                baseWidth: 1600,
                baseHeight: 1600,
                baseTransomHeight: 0,
                sashSymbolBlockId: "STD_SLIDING_SASH",
                remark: "内置双扇无亮子推拉窗母版：基准尺寸 1600x1600mm，左右双扇各 800mm，框/中梃 50mm。");
        }

        private static WindowTemplateLibraryEntry CreateBuiltInDualSlidingTransomTemplate()
        {
            return CreateLegacySpecialBuiltIn(
                templateId: BuiltInDualSlidingTransomTemplateId,
                windowStyle: "双开",
                openMode: "推拉",
                hasTransom: "是",
                leafCount: 2,
                supportsDoorReuse: false,
                level2OpenType: 1,
                transomType: 1,
                baseWidth: 1600,
                baseHeight: 2400,
                baseTransomHeight: 800,
                sashSymbolBlockId: "STD_SLIDING_SASH",
                remark: "内置双扇带亮子推拉窗母版：基准尺寸 1600x2400mm，上亮 800mm，下部双扇各 800mm，框/中梃 50mm。");
        }

        private static WindowTemplateLibraryEntry CreateBuiltInDualCasementTemplate()
        {
            return CreateLegacySpecialBuiltIn(
                templateId: BuiltInDualCasementTemplateId,
                windowStyle: "双开",
                openMode: "平开",
                hasTransom: "否",
                leafCount: 2,
                supportsDoorReuse: true,
                level2OpenType: 0,
                transomType: 0,
                baseWidth: 1600,
                baseHeight: 1600,
                baseTransomHeight: 0,
                sashSymbolBlockId: "STD_CASMENT_SASH",
                remark: "内置双扇平开无亮子窗母版：基准尺寸 1600x1600mm，左右双扇各 800mm，框/中梃 50mm。");
        }

        private static WindowTemplateLibraryEntry CreateBuiltInDualCasementTransomTemplate()
        {
            return CreateLegacySpecialBuiltIn(
                templateId: BuiltInDualCasementTransomTemplateId,
                windowStyle: "双开",
                openMode: "平开",
                hasTransom: "是",
                leafCount: 2,
                supportsDoorReuse: true,
                level2OpenType: 0,
                transomType: 1,
                baseWidth: 1600,
                baseHeight: 2400,
                baseTransomHeight: 800,
                sashSymbolBlockId: "STD_CASMENT_SASH",
                remark: "内置双扇带亮子平开窗母版：基准尺寸 1600x2400mm，上亮 800mm，下部双扇各 800mm，框/中梃 50mm。");
        }

        private static WindowTemplateLibraryEntry CreateBuiltInQuadCasementTemplate()
        {
            return CreateLegacySpecialBuiltIn(
                templateId: BuiltInQuadCasementTemplateId,
                windowStyle: "四开",
                openMode: "平开",
                hasTransom: "否",
                leafCount: 4,
                supportsDoorReuse: true,
                level2OpenType: 0,
                transomType: 0,
                baseWidth: 2400,
                baseHeight: 1600,
                baseTransomHeight: 0,
                sashSymbolBlockId: "STD_CASMENT_SASH",
                remark: "内置四扇无亮子平开窗母版：4 等分扇宽，外框/扇框/中梃全部 50mm，仅扇区域随洞口宽高拉伸。");
        }

        /// <summary>
        /// Builds a built-in from explicit values without going through the catalog's style and
        /// mode normalization. Key, category, rates and schema still come from the catalog, and the
        /// name gets the built-in prefix and a "_50框" suffix.
        /// </summary>
        private static WindowTemplateLibraryEntry CreateLegacySpecialBuiltIn(
            string templateId,
            string windowStyle,
            string openMode,
            string hasTransom,
            int leafCount,
            bool supportsDoorReuse,
            int level2OpenType,
            int transomType,
            double baseWidth,
            double baseHeight,
            double baseTransomHeight,
            string sashSymbolBlockId,
            string remark)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return new WindowTemplateLibraryEntry
            {
                TemplateId = templateId,
                TemplateKey = WindowTemplateLibraryCatalog.BuildTemplateKey(windowStyle, openMode, hasTransom),
                CategoryName = WindowTemplateLibraryCatalog.GetCategoryName(openMode),
                WindowStyle = windowStyle,
                OpenMode = openMode,
                HasTransom = hasTransom,
                TemplateName = BuiltInPrefix + windowStyle + openMode + (string.Equals(hasTransom, "是", StringComparison.OrdinalIgnoreCase) ? "有亮子" : "无亮子") + "_50框",
                FilePath = string.Empty,
                CreatedTime = now,
                UpdatedTime = now,
                LeafCount = leafCount,
                SupportsDoorReuse = supportsDoorReuse,
                Level1Type = 0,
                Level2OpenType = level2OpenType,
                SashCount = leafCount,
                TransomType = transomType,
                BaseW = baseWidth,
                BaseH = baseHeight,
                BaseWidth = baseWidth,
                BaseHeight = baseHeight,
                BaseTransomHeight = baseTransomHeight,
                HorizontalRateJson = WindowTemplateLibraryCatalog.BuildHorizontalRateJson(windowStyle),
                VerticalRateJson = WindowTemplateLibraryCatalog.BuildVerticalRateJson(baseHeight, baseTransomHeight, hasTransom),
                ConstProfileThick = 50,
                ConstMullionWidth = 50,
                SashSymbolBlockId = sashSymbolBlockId,
                ParamSchemaJson = WindowTemplateLibraryCatalog.BuildParamSchemaJson(windowStyle, openMode, hasTransom),
                RedrawMode = "AutoProfile",
                SourceEntityCount = 0,
                Remark = remark
            };
        }

        /// <summary>
        /// Builds one generic built-in from open mode, leaf count and transom. The style comes from
        /// the leaf count, the width from ResolveBuiltInBaseWidth, and the height is 2400 with an
        /// 800 transom or 1600 without one.
        /// </summary>
        private static WindowTemplateLibraryEntry CreateGenericBuiltInTemplate(string openMode, int leafCount, bool hasTransom)
        {
            string normalizedOpenMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(openMode);
            int safeLeafCount = Math.Max(1, leafCount);
            string windowStyle = WindowTemplateLibraryCatalog.BuildWindowStyleByCount(safeLeafCount);
            string normalizedTransom = hasTransom ? "是" : "否";
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Example: 3 leaves give 2400 wide; 1 leaf gives 900.
            double baseWidth = ResolveBuiltInBaseWidth(normalizedOpenMode, safeLeafCount);
            double baseHeight = hasTransom ? 2400 : 1600;
            double baseTransom = hasTransom ? 800 : 0;

            return new WindowTemplateLibraryEntry
            {
                TemplateId = ResolveBuiltInTemplateId(normalizedOpenMode, safeLeafCount, hasTransom),
                TemplateKey = WindowTemplateLibraryCatalog.BuildTemplateKey(windowStyle, normalizedOpenMode, normalizedTransom),
                CategoryName = WindowTemplateLibraryCatalog.GetCategoryName(normalizedOpenMode),
                WindowStyle = windowStyle,
                OpenMode = normalizedOpenMode,
                HasTransom = normalizedTransom,
                TemplateName = BuildBuiltInTemplateName(normalizedOpenMode, safeLeafCount, hasTransom),
                FilePath = string.Empty,
                CreatedTime = now,
                UpdatedTime = now,
                LeafCount = safeLeafCount,
                SupportsDoorReuse = WindowTemplateLibraryCatalog.SupportsDoorReuse(normalizedOpenMode),
                Level1Type = 0,
                Level2OpenType = ResolveBuiltInLevel2OpenType(normalizedOpenMode),
                SashCount = safeLeafCount,
                TransomType = hasTransom ? 1 : 0,
                BaseW = baseWidth,
                BaseH = baseHeight,
                BaseWidth = baseWidth,
                BaseHeight = baseHeight,
                BaseTransomHeight = baseTransom,
                HorizontalRateJson = WindowTemplateLibraryCatalog.BuildHorizontalRateJson(windowStyle),
                VerticalRateJson = WindowTemplateLibraryCatalog.BuildVerticalRateJson(baseHeight, baseTransom, normalizedTransom),
                ConstProfileThick = 50,
                ConstMullionWidth = 50,
                SashSymbolBlockId = WindowTemplateLibraryCatalog.ResolveSashSymbolBlockId(normalizedOpenMode),
                ParamSchemaJson = WindowTemplateLibraryCatalog.BuildParamSchemaJson(windowStyle, normalizedOpenMode, normalizedTransom),
                RedrawMode = "AutoProfile",
                SourceEntityCount = 0,
                Remark = BuildBuiltInTemplateRemark(normalizedOpenMode, safeLeafCount, hasTransom, baseWidth, baseHeight, baseTransom)
            };
        }

        /// <summary>
        /// The fixed IDs apply only to the five cases below; other combinations get a composed ID.
        /// Example: 3 leaves, top-hung, with transom give "builtin_triple_tophung_transom_50".
        /// </summary>
        private static string ResolveBuiltInTemplateId(string openMode, int leafCount, bool hasTransom)
        {
            string normalizedOpenMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(openMode);
            if (string.Equals(normalizedOpenMode, "平开", StringComparison.OrdinalIgnoreCase))
            {
                if (leafCount == 2 && !hasTransom)
                {
                    return BuiltInDualCasementTemplateId;
                }

                if (leafCount == 2 && hasTransom)
                {
                    return BuiltInDualCasementTransomTemplateId;
                }

                if (leafCount == 4 && !hasTransom)
                {
                    return BuiltInQuadCasementTemplateId;
                }
            }

            if (string.Equals(normalizedOpenMode, "推拉", StringComparison.OrdinalIgnoreCase))
            {
                if (leafCount == 2 && !hasTransom)
                {
                    return BuiltInDualSlidingTemplateId;
                }

                if (leafCount == 2 && hasTransom)
                {
                    return BuiltInDualSlidingTransomTemplateId;
                }
            }

            // The composed ID always starts with "builtin_", so IsBuiltInTemplate recognizes it.
            string countName = ResolveBuiltInCountName(leafCount);
            string modeName = ResolveBuiltInModeName(normalizedOpenMode);
            return "builtin_" + countName + "_" + modeName + (hasTransom ? "_transom" : string.Empty) + "_50";
        }

        /// <summary>
        /// Leaf counts below 1 are treated as 1, so 0 gives "single".
        /// </summary>
        private static string ResolveBuiltInCountName(int leafCount)
        {
            int safeLeafCount = Math.Max(1, leafCount);
            switch (safeLeafCount)
            {
                case 1:
                    return "single";
                case 2:
                    return "dual";
                case 3:
                    return "triple";
                case 4:
                    return "quad";
                default:
                    // Counts above 4 give "leaf" plus the number, for example 6 gives "leaf6".
                    return "leaf" + Math.Max(1, leafCount).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Any open mode other than the three listed, including unknown ones, is named "casement".
        /// </summary>
        private static string ResolveBuiltInModeName(string openMode)
        {
            string normalizedOpenMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(openMode);
            if (string.Equals(normalizedOpenMode, "推拉", StringComparison.OrdinalIgnoreCase))
            {
                return "sliding";
            }

            if (string.Equals(normalizedOpenMode, "上悬", StringComparison.OrdinalIgnoreCase))
            {
                return "tophung";
            }

            if (string.Equals(normalizedOpenMode, "固定", StringComparison.OrdinalIgnoreCase))
            {
                return "fixed";
            }

            return "casement";
        }

        /// <summary>
        /// Same mapping the special built-ins pass in by hand: sliding 1, top-hung 2, fixed 3,
        /// anything else 0.
        /// </summary>
        private static int ResolveBuiltInLevel2OpenType(string openMode)
        {
            string normalizedOpenMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(openMode);
            if (string.Equals(normalizedOpenMode, "推拉", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(normalizedOpenMode, "上悬", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (string.Equals(normalizedOpenMode, "固定", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            return 0;
        }

        /// <summary>
        /// One leaf is 900 wide, otherwise 800 per leaf; counts below 1 are treated as 1.
        /// </summary>
        private static double ResolveBuiltInBaseWidth(string openMode, int leafCount)
        {
            int safeLeafCount = Math.Max(1, leafCount);
            if (safeLeafCount == 1)
            {
                return 900;
            }

            return safeLeafCount * 800;
        }

        /// <summary>
        /// Same name shape as CreateLegacySpecialBuiltIn, so the name prefix marks every built-in.
        /// </summary>
        private static string BuildBuiltInTemplateName(string openMode, int leafCount, bool hasTransom)
        {
            string windowStyle = WindowTemplateLibraryCatalog.BuildWindowStyleByCount(leafCount);
            string normalizedOpenMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(openMode);
            return BuiltInPrefix + windowStyle + normalizedOpenMode + (hasTransom ? "有亮子" : "无亮子") + "_50框";
        }

        /// <summary>
        /// Text differs by transom: with one it adds the transom height. Sizes are printed with no
        /// decimals, so 2400.0 becomes "2400".
        /// </summary>
        private static string BuildBuiltInTemplateRemark(string openMode, int leafCount, bool hasTransom, double baseWidth, double baseHeight, double baseTransomHeight)
        {
            string windowStyle = WindowTemplateLibraryCatalog.BuildWindowStyleByCount(leafCount);
            string normalizedOpenMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(openMode);
            string mainRemarkModeText = hasTransom ? "有亮子" : "无亮子";
            // The invariant culture keeps these numbers free of group separators.
            string sizeText = baseWidth.ToString("0", CultureInfo.InvariantCulture) + "x" +
                              baseHeight.ToString("0", CultureInfo.InvariantCulture) + "mm";
            if (!hasTransom)
            {
                return "内置" + windowStyle + mainRemarkModeText + normalizedOpenMode +
                       "窗母版：基准尺寸 " + sizeText + "，外框/扇框/中梃 50mm，支持参数化等比变形。";
            }

            return "内置" + windowStyle + mainRemarkModeText + normalizedOpenMode +
                   "窗母版：基准尺寸 " + sizeText + "，上亮 " +
                   baseTransomHeight.ToString("0", CultureInfo.InvariantCulture) +
                   "mm，外框/扇框/中梃 50mm，支持参数化变形。";
        }

        /// <summary>
        /// Category rank used first in Normalize's sort; the name is trimmed before matching.
        /// </summary>
        private static int ResolveCategoryOrder(string categoryName)
        {
            string value = (categoryName ?? string.Empty).Trim();
            if (string.Equals(value, "平开窗/平开门", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(value, "推拉窗", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(value, "上悬窗", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (string.Equals(value, "固定窗/固定门", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            if (string.Equals(value, "静态兼容母版", StringComparison.OrdinalIgnoreCase))
            {
                return 8;
            }

            // Unknown and blank categories sort after all known ones, including the static
            // compatibility category.
            return 9;
        }

        /// <summary>
        /// True when the object's TransH is above 0 or its HasTransom normalizes to "是". A missing
        /// property counts as 0 or empty.
        /// </summary>
        private static bool ResolveItemHasTransom(object item)
        {
            return GetDouble(item, "TransH") > 0 || string.Equals(WindowTemplateLibraryCatalog.NormalizeTransom(GetString(item, "HasTransom")), "是", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches public instance properties by name, ignoring case; a null object gives null.
        /// </summary>
        private static PropertyInfo GetProperty(object item, string propertyName)
        {
            return item?.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        /// <summary>
        /// A missing property or null value yields an empty string, never null.
        /// </summary>
        private static string GetString(object item, string propertyName)
        {
            return Convert.ToString(GetProperty(item, propertyName)?.GetValue(item, null), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Reads a numeric property: null or missing gives 0, a double is returned as is, and other
        /// values are converted to invariant text and parsed.
        /// </summary>
        private static double GetDouble(object item, string propertyName)
        {
            object value = GetProperty(item, propertyName)?.GetValue(item, null);
            if (value == null)
            {
                return 0;
            }

            // Unboxing directly avoids a text round trip for double values.
            if (value is double d)
            {
                return d;
            }

            double parsed;
            // Example: int 1200 gives 1200 and decimal 12.5 gives 12.5. The text "1,200" fails
            // under NumberStyles.Float, which has no thousands separator, and gives 0, as does a
            // bool.
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : 0;
        }
    }
}
