/*
 * Keeps a list of window and door opening records, persisted as JSON, and fills it from tables or
 * text in the active drawing. It also draws detail sheets of window elevations with dimensions.
 * ShowPanel reuses one static dialog and feeds it through LoadItems, which reloads the stored list
 * and writes back any template-binding repairs. Extraction tries native table objects, then a
 * user-selected text region, then all model-space text, and merges the first non-empty result into
 * the stored list by window number. Insertion applies templates to checked records, asks for a
 * base point, draws paged cards in one transaction and remembers the next base point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using Bribevo.Core.Ui;
using Bribevo.Core.Windows;
using Application = GrxCAD.ApplicationServices.Application;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// Front end used by the panel dialog. Every public method either reads or writes the two JSON
    /// files through _store, or asks the user through the environment's services or a modal dialog.
    /// Template library work is delegated to WindowTemplateRuntimeBridge and
    /// WindowTemplateLibraryService, which are constructed fresh on each call rather than kept as
    /// fields.
    /// </summary>
    internal sealed class GcadCadSmartWindowService
    {
        /// <summary>
        /// Static, so every instance of this service shares one panel window for the process. It is
        /// replaced when the form has been disposed and set back to null when ShowPanel fails, so
        /// the next call builds a new dialog.
        /// </summary>
        private static GcadCadSmartWindowDialog _dialog;
        /// <summary>
        /// Supplies the message, drafting (point prompt) and selection services used below.
        /// </summary>
        private readonly GcadCadHostEnvironment _environment;
        /// <summary>
        /// Each service gets its own store object, but the file paths come from the shared runtime
        /// data directory, so all instances read and write the same two files.
        /// </summary>
        private readonly SmartWindowDataStore _store;

        public GcadCadSmartWindowService(GcadCadHostEnvironment environment)
        {
            // A null environment is replaced by a default one, so the service members below never
            // need null checks on it.
            _environment = environment ?? new GcadCadHostEnvironment();
            _store = new SmartWindowDataStore();
        }

        /// <summary>
        /// Steps run in a fixed order: create the dialog only when absent or disposed, reload items
        /// on every call so a reopened panel reflects the files, show it only if hidden, restore it
        /// if minimized, then bring it to the front. Any exception drops the static reference and
        /// reports the message plus the diagnostic log path instead of rethrowing.
        /// </summary>
        public void ShowPanel()
        {
            UiPanelDiagnosticLogService.Write("GstarCAD SmartWindow ShowPanel begin.");

            try
            {
                if (_dialog == null || _dialog.IsDisposed)
                {
                    UiPanelDiagnosticLogService.Write("GstarCAD SmartWindow creating dialog.");
                    _dialog = new GcadCadSmartWindowDialog(this);
                }

                UiPanelDiagnosticLogService.Write("GstarCAD SmartWindow load items.");
                // Calls this service's LoadItems, so binding repairs are saved before the dialog
                // sees the list.
                _dialog.LoadItems(LoadItems());

                if (!_dialog.Visible)
                {
                    UiPanelDiagnosticLogService.Write("GstarCAD SmartWindow show dialog.");
                    _dialog.Show();
                }

                // Show does not restore a minimized form, so the state is reset explicitly before
                // BringToFront and Focus.
                if (_dialog.WindowState == FormWindowState.Minimized)
                {
                    _dialog.WindowState = FormWindowState.Normal;
                }

                _dialog.BringToFront();
                _dialog.Focus();
                UiPanelDiagnosticLogService.Write("GstarCAD SmartWindow ShowPanel success.");
            }
            catch (Exception ex)
            {
                // Clearing the reference makes the next ShowPanel construct a fresh dialog rather
                // than reuse one left half-initialised.
                _dialog = null;
                UiPanelDiagnosticLogService.WriteException("GstarCAD SmartWindow ShowPanel", ex);
                _environment.MessageService.WriteMessage(
                    "智慧门窗面板打开失败: " + ex.Message + Environment.NewLine +
                    "日志: " + UiPanelDiagnosticLogService.LogPath);
            }
        }

        /// <summary>
        /// Returns the normalized stored list, which is empty when the file is missing or
        /// unreadable. RepairItemBindings reports whether it changed any record against the current
        /// template library; only then is the list written back, so plain reads do not rewrite the
        /// file.
        /// </summary>
        public List<SmartWindowItem> LoadItems()
        {
            var items = _store.Load();
            var library = new WindowTemplateLibraryService();
            if (WindowTemplateRuntimeBridge.RepairItemBindings(items, library))
            {
                _store.Save(items);
            }

            return items;
        }

        /// <summary>
        /// A null list is written as an empty one, which replaces every stored record.
        /// </summary>
        public void SaveItems(List<SmartWindowItem> items)
        {
            _store.Save(items ?? new List<SmartWindowItem>());
        }

        /// <summary>
        /// Writes the layout file with the flag cleared rather than deleting it, so the next
        /// insertion prompt has no default point.
        /// </summary>
        public void ClearNextInsertPoint()
        {
            _store.SaveNextInsertPoint(null);
        }

        /// <summary>
        /// Null when no point was saved, the flag is false, or the layout file cannot be read.
        /// </summary>
        public CadPoint GetNextInsertPoint()
        {
            return _store.LoadNextInsertPoint();
        }

        /// <summary>
        /// Without an active document, or when extraction finds nothing, the stored list is
        /// returned unchanged and nothing is saved. Otherwise the merged list replaces the stored
        /// one. MergeByWinNo keeps only numbers that were extracted, so stored records absent from
        /// this drawing are not part of the saved result.
        /// </summary>
        public List<SmartWindowItem> ExtractAndMerge()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return LoadItems();
            }

            // May prompt the user for a selection when the drawing holds no usable native tables;
            // a cancelled prompt falls through to scanning all model-space text.
            var extracted = SmartWindowExtractor.ExtractAll(document);
            if (extracted.Count == 0)
            {
                return LoadItems();
            }

            // Stored records contribute user-set fields (check state, lock, material, remark,
            // bindings) to matching extracted numbers; see MergeByWinNo for which fields come from
            // which side.
            var merged = SmartWindowDataStore.MergeByWinNo(LoadItems(), extracted);
            SaveItems(merged);
            _environment.MessageService.WriteMessage(
                "智慧门窗提取完成，共 " + merged.Count + " 条。");
            return merged;
        }

        /// <summary>
        /// Kept as a plain alias of the default-point variant.
        /// </summary>
        public int InsertCheckedDetails(List<SmartWindowItem> items)
        {
            return InsertCheckedDetailsWithDefaultPoint(items);
        }

        /// <summary>
        /// Only checked records with a non-blank number are inserted, ordered by number with
        /// ordinal case-insensitive comparison, so "C10" sorts before "C2" because '1' precedes
        /// '2'. Templates are applied before the base point prompt, and their changes are saved
        /// even if the prompt is then cancelled. Returns the number of cards drawn, or 0 when
        /// nothing is checked or the prompt is cancelled.
        /// </summary>
        public int InsertCheckedDetailsWithDefaultPoint(List<SmartWindowItem> items)
        {
            var checkedItems = (items ?? new List<SmartWindowItem>())
                .Where(item => item != null && item.IsChecked && !string.IsNullOrWhiteSpace(item.WinNo))
                .OrderBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (checkedItems.Count == 0)
            {
                _environment.MessageService.WriteMessage("没有勾选可插入的门窗。");
                return 0;
            }

            // One library instance is shared across all checked items so every item resolves
            // against the same loaded template set.
            var library = new WindowTemplateLibraryService();
            var templateChanged = false;
            foreach (var currentItem in checkedItems)
            {
                if (currentItem == null)
                {
                    continue;
                }

                // Unlocked records may have their parameters replaced by a bound or rule-matched
                // template; locked records only get their binding references repaired, leaving
                // style, opening mode and leaf sizes alone.
                if (!currentItem.ParametersLocked)
                {
                    // The flag is OR-accumulated so a single changed item triggers a save.
                    templateChanged |= WindowTemplateRuntimeBridge.TryApplyBoundOrMatchedTemplate(currentItem, library, useRuleFallback: true);
                }
                else
                {
                    templateChanged |= WindowTemplateRuntimeBridge.RepairItemBinding(currentItem, library);
                }
            }

            if (templateChanged)
            {
                // Saves the full list passed in, not only the checked subset, because the checked
                // items are the same objects and unchecked records must stay in the file.
                SaveItems(items ?? new List<SmartWindowItem>());
            }

            // The remembered point from the previous insertion is offered as the prompt default,
            // so consecutive batches stack downward without the user picking a point.
            var defaultPoint = _store.LoadNextInsertPoint();
            var basePoint = _environment.DraftingService.PromptForPoint(
                "请选择门窗详图插入基点",
                defaultPoint);
            // A cancelled prompt leaves the drawing and the remembered next point untouched.
            if (basePoint == null)
            {
                return 0;
            }

            // The picked point's Z is dropped; all cards are drawn on the Z = 0 plane.
            var committedInserted = SmartWindowRenderer.InsertDetails(checkedItems, new Point3d(basePoint.X, basePoint.Y, 0));
            _environment.MessageService.WriteMessage("智慧门窗详图插入完成，共 " + committedInserted + " 樘。");

            // Recomputes the page layout from the same items and base point without drawing, to
            // obtain the total height and the point below the last page. The drawn count is passed
            // so the reported count matches what was inserted.
            var layoutResult = SmartWindowRenderer.CalculateLayoutResult(checkedItems, new Point3d(basePoint.X, basePoint.Y, 0), committedInserted);
            // Persisting the next point makes it the default for the following call to this
            // method.
            _store.SaveNextInsertPoint(new CadPoint(layoutResult.NextBasePoint.X, layoutResult.NextBasePoint.Y));
            _environment.MessageService.WriteMessage(
                "椤垫暟: " + layoutResult.TotalPages +
                Environment.NewLine +
                "鎬婚珮: " + Math.Round(layoutResult.TotalHeight).ToString("0") +
                Environment.NewLine +
                "寤鸿\uE185涓嬩竴鍩虹偣: " +
                Math.Round(layoutResult.NextBasePoint.X).ToString("0") + "," +
                Math.Round(layoutResult.NextBasePoint.Y).ToString("0"));
            return committedInserted;
        }

        /// <summary>
        /// Builds a fresh library service just to count its entries.
        /// </summary>
        public int GetTemplateCount()
        {
            var library = new WindowTemplateLibraryService();
            return library.Count();
        }

        /// <summary>
        /// Opens the library dialog seeded from the current record's parameters; a cancelled dialog
        /// or a null result entry returns false. The entry is upserted, replacing an entry with the
        /// same rule. It is then read back by rule (window style, open mode, transom) so the record
        /// receives the library's stored entry, falling back to the dialog's entry when the lookup
        /// yields null. The record is only changed in memory; persisting it is left to the caller.
        /// </summary>
        public bool ImportTemplateLibrary(SmartWindowItem currentItem, out string statusText)
        {
            statusText = string.Empty;
            var library = new WindowTemplateLibraryService();
            var seed = WindowTemplateRuntimeBridge.BuildSeedFromItem(currentItem);
            using (var dialog = new WindowTemplateLibraryDialog(library, seed))
            {
                if (dialog.ShowDialog() != DialogResult.OK || dialog.ResultEntry == null)
                {
                    statusText = "已取消母版入库。";
                    return false;
                }

                // overwriteSameRule makes the rule triple the uniqueness key for this insert.
                library.Upsert(dialog.ResultEntry, overwriteSameRule: true);

                // The lookup key is the same rule triple that the upsert used to decide on
                // overwriting.
                var resolvedEntry = library.FindByRule(
                    dialog.ResultEntry.WindowStyle,
                    dialog.ResultEntry.OpenMode,
                    dialog.ResultEntry.HasTransom) ?? dialog.ResultEntry;

                if (currentItem != null)
                {
                    WindowTemplateRuntimeBridge.ApplyTemplateToItem(currentItem, resolvedEntry);
                }

                // TemplateName of the resolved entry is preferred; the dialog entry's name is used
                // when it is null.
                statusText = "门窗母版已入库：" + (resolvedEntry.TemplateName ?? dialog.ResultEntry.TemplateName) +
                             "，当前母版库 " + library.Count() + " 条。";
                return true;
            }
        }

        /// <summary>
        /// The manager dialog edits the library directly; the return value and status text only
        /// reflect its HasChanges flag, not the dialog result.
        /// </summary>
        public bool ManageTemplateLibrary(out string statusText)
        {
            statusText = string.Empty;
            var library = new WindowTemplateLibraryService();
            using (var dialog = new WindowTemplateLibraryManagerDialog(library))
            {
                dialog.ShowDialog();
                if (!dialog.HasChanges)
                {
                    statusText = "母版库未变更。";
                    return false;
                }

                statusText = "母版库已更新，当前母版库 " + library.Count() + " 条。";
                return true;
            }
        }

        /// <summary>
        /// Binds a detail DWG path to the selected record through the bridge. The path is not
        /// validated beyond the dialog's existence check, and the record is not saved here.
        /// </summary>
        public bool PickDetailDrawing(SmartWindowItem currentItem, out string detailPath, out string statusText)
        {
            detailPath = string.Empty;
            statusText = string.Empty;
            if (currentItem == null)
            {
                statusText = "请先选择门窗记录。";
                return false;
            }

            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择门窗详图 DWG";
                dialog.Filter = "DWG 文件 (*.dwg)|*.dwg|所有文件 (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    statusText = "已取消详图拾取。";
                    return false;
                }

                WindowTemplateRuntimeBridge.ApplyDetailPath(currentItem, dialog.FileName);
                detailPath = dialog.FileName;
                statusText = "已绑定详图路径：" + Path.GetFileName(dialog.FileName);
                return true;
            }
        }

        /// <summary>
        /// Replaces any template binding on the record with a binding to an entity picked in the
        /// drawing. ApplySourceBlock runs first, and then the template id, bind id and remark are
        /// overwritten, so those three fields end up as set here whatever the bridge wrote to them.
        /// The binding summary is built afterwards so it reflects the cleared template fields.
        /// </summary>
        public bool BindCurrentSourceBlock(SmartWindowItem currentItem, out string bindingSummary, out string statusText)
        {
            bindingSummary = string.Empty;
            statusText = string.Empty;
            if (currentItem == null)
            {
                statusText = "请先选择门窗记录。";
                return false;
            }

            var selection = _environment.SelectionService.PromptForEntityInfo("请选择要绑定的图中块或图元:");
            if (selection == null)
            {
                statusText = "已取消图中块拾取。";
                return false;
            }

            // Description is "layer / entity type", or only the entity type when the entity has no
            // layer name.
            var blockDescription = string.IsNullOrWhiteSpace(selection.LayerName)
                                 ? selection.EntityType
                                 : selection.LayerName + " / " + selection.EntityType;
            WindowTemplateRuntimeBridge.ApplySourceBlock(currentItem, selection.Handle, blockDescription);
            currentItem.TemplateId = string.Empty;
            currentItem.TemplateBindID = string.Empty;
            currentItem.Remark = "图中块: " + blockDescription;
            bindingSummary = GetBindingSummary(currentItem);
            statusText = "已绑定图中块：" + blockDescription;
            return true;
        }

        public string GetBindingSummary(SmartWindowItem currentItem)
        {
            var library = new WindowTemplateLibraryService();
            return WindowTemplateRuntimeBridge.BuildBindingSummary(currentItem, library);
        }

        public string GetDetailPathSummary(SmartWindowItem currentItem)
        {
            return WindowTemplateRuntimeBridge.BuildDetailPathSummary(currentItem);
        }

        /// <summary>
        /// Maps free text to one of four style labels by substring, tested in the order 双/2, 三/3,
        /// 四/4, so a text containing both "2" and "4" (for example "12扇4") yields 双开. Blank or
        /// unmatched text yields 单开. Each output maps to itself, so the method can be reapplied to
        /// already normalized values.
        /// </summary>
        internal static string NormalizeWindowStyle(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return "单开";
            }

            if (text.Contains("双") || text.Contains("2"))
            {
                return "双开";
            }

            if (text.Contains("三") || text.Contains("3"))
            {
                return "三开";
            }

            if (text.Contains("四") || text.Contains("4"))
            {
                return "四开";
            }

            return "单开";
        }

        /// <summary>
        /// Any text containing 推 becomes 推拉, containing 悬 becomes 上悬, and everything else,
        /// including empty, becomes 平开. The checks are ordered, so text with both characters maps
        /// to 推拉.
        /// </summary>
        internal static string NormalizeOpenMode(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Contains("推"))
            {
                return "推拉";
            }

            if (text.Contains("悬"))
            {
                return "上悬";
            }

            return "平开";
        }

        /// <summary>
        /// Yes when the text contains 有 or equals 是, "Y" or "1" exactly; comparison is
        /// case-sensitive, so "y" or "Yes" map to 否.
        /// </summary>
        internal static string NormalizeHasTransom(string value)
        {
            var text = (value ?? string.Empty).Trim();
            return text.Contains("有") || text == "是" || text == "Y" || text == "1"
                ? "是"
                : "否";
        }

        /// <summary>
        /// Goes through NormalizeWindowStyle, so raw inputs work too: "3" gives 3 and an empty
        /// string gives 1. The result is always between 1 and 4.
        /// </summary>
        internal static int GetLeafCount(string windowStyle)
        {
            switch (NormalizeWindowStyle(windowStyle))
            {
                case "双开":
                    return 2;
                case "三开":
                    return 3;
                case "四开":
                    return 4;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Persists two JSON files under the runtime data directory: the record list and the next
        /// insertion point. Reads swallow every error and return empty or null; writes let
        /// exceptions propagate. Every load and save passes through Normalize, so the file and the
        /// in-memory lists share one normalized shape.
        /// </summary>
        private sealed class SmartWindowDataStore
        {
            /// <summary>
            /// Paths are resolved once, when the store is constructed.
            /// </summary>
            private readonly string _path = Path.Combine(
                SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
                "smartwindow-items.json");

            private readonly string _layoutPath = Path.Combine(
                SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
                "smartwindow-layout.json");

            /// <summary>
            /// A missing file, a corrupt file or any IO error returns an empty list. A later Save
            /// will then overwrite that file with whatever list it is given.
            /// </summary>
            public List<SmartWindowItem> Load()
            {
                try
                {
                    if (!File.Exists(_path))
                    {
                        return new List<SmartWindowItem>();
                    }

                    using (var stream = File.OpenRead(_path))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(List<SmartWindowItem>));
                        // A document that deserializes to something other than a list (for example
                        // a JSON null) is treated as empty.
                        var items = serializer.ReadObject(stream) as List<SmartWindowItem> ?? new List<SmartWindowItem>();
                        return Normalize(items);
                    }
                }
                catch
                {
                    return new List<SmartWindowItem>();
                }
            }

            /// <summary>
            /// Records with null or blank numbers are dropped by Normalize before writing.
            /// File.Create truncates any existing file, so the write replaces the whole list.
            /// </summary>
            public void Save(List<SmartWindowItem> items)
            {
                var normalized = Normalize(items ?? new List<SmartWindowItem>());
                var dir = Path.GetDirectoryName(_path);
                // Path.Combine with a file name always has a directory part here, but the guard
                // keeps CreateDirectory from receiving an empty string.
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using (var stream = File.Create(_path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<SmartWindowItem>));
                    serializer.WriteObject(stream, normalized);
                }
            }

            /// <summary>
            /// Returns null for a missing file, an unreadable file, a null document or a cleared
            /// flag; only a flagged preference produces a point.
            /// </summary>
            public CadPoint LoadNextInsertPoint()
            {
                try
                {
                    if (!File.Exists(_layoutPath))
                    {
                        return null;
                    }

                    using (var stream = File.OpenRead(_layoutPath))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(SmartWindowLayoutPreference));
                        var preference = serializer.ReadObject(stream) as SmartWindowLayoutPreference;
                        if (preference == null || !preference.HasNextInsertPoint)
                        {
                            return null;
                        }

                        return new CadPoint(preference.NextInsertPointX, preference.NextInsertPointY);
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// A null point writes the flag as false with zero coordinates, so the file always
            /// exists after this call and LoadNextInsertPoint relies on the flag rather than on the
            /// file's presence.
            /// </summary>
            public void SaveNextInsertPoint(CadPoint point)
            {
                var dir = Path.GetDirectoryName(_layoutPath);
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using (var stream = File.Create(_layoutPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(SmartWindowLayoutPreference));
                    serializer.WriteObject(stream, new SmartWindowLayoutPreference
                    {
                        HasNextInsertPoint = point != null,
                        NextInsertPointX = point?.X ?? 0d,
                        NextInsertPointY = point?.Y ?? 0d
                    });
                }
            }

            /// <summary>
            /// Stored records are keyed by number case-insensitively, the last duplicate winning.
            /// For each extracted record with a matching number, a new record takes hole size from
            /// the drawing and keeps user fields (checked, lock, material, remark, detail path,
            /// source block, template ids) from storage. Style, open mode, transom and leaf widths
            /// come from the drawing unless the stored record is locked. Unmatched extracted
            /// records are added unchanged. Stored-only records are not in the result.
            /// </summary>
            public static List<SmartWindowItem> MergeByWinNo(List<SmartWindowItem> current, List<SmartWindowItem> extracted)
            {
                var currentMap = Normalize(current ?? new List<SmartWindowItem>())
                    .Where(item => !string.IsNullOrWhiteSpace(item.WinNo))
                    .GroupBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
                var merged = new List<SmartWindowItem>();
                foreach (var incoming in Normalize(extracted ?? new List<SmartWindowItem>()))
                {
                    if (string.IsNullOrWhiteSpace(incoming.WinNo))
                    {
                        continue;
                    }

                    // Example: stored "C1521" locked as 双开 with Leaf1W 700, extracted "C1521"
                    // 1500×2100 as 单开: the result is 1500×2100, 双开, Leaf1W 700, with the stored
                    // check state.
                    if (currentMap.TryGetValue(incoming.WinNo, out var exists))
                    {
                        // UpdatedTime is always reset to now for matched records, even when
                        // nothing changed.
                        var updated = new SmartWindowItem
                        {
                            WinNo = incoming.WinNo,
                            HoleW = incoming.HoleW,
                            HoleH = incoming.HoleH,
                            WindowStyle = incoming.WindowStyle,
                            OpenMode = incoming.OpenMode,
                            HasTransom = incoming.HasTransom,
                            TransH = incoming.TransH,
                            Leaf1W = incoming.Leaf1W,
                            Leaf2W = incoming.Leaf2W,
                            Leaf3W = incoming.Leaf3W,
                            Leaf4W = incoming.Leaf4W,
                            IsChecked = exists.IsChecked,
                            UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            ParametersLocked = exists.ParametersLocked,
                            Material = exists.Material,
                            Remark = exists.Remark,
                            DetailDwgPath = exists.DetailDwgPath,
                            SourceBlockHandles = exists.SourceBlockHandles,
                            SourceBlockName = exists.SourceBlockName,
                            TemplateId = exists.TemplateId,
                            TemplateBindID = exists.TemplateBindID
                        };
                        // Locked parameters win over extracted ones; hole width and height still
                        // follow the drawing.
                        if (exists.ParametersLocked)
                        {
                            updated.WindowStyle = exists.WindowStyle;
                            updated.OpenMode = exists.OpenMode;
                            updated.HasTransom = exists.HasTransom;
                            updated.TransH = exists.TransH;
                            updated.Leaf1W = exists.Leaf1W;
                            updated.Leaf2W = exists.Leaf2W;
                            updated.Leaf3W = exists.Leaf3W;
                            updated.Leaf4W = exists.Leaf4W;
                        }

                        merged.Add(updated);
                    }
                    else
                    {
                        merged.Add(incoming);
                    }
                }

                // Removes case-insensitive duplicates from the extracted side, keeping the later
                // one, then sorts by number.
                return merged
                    .GroupBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.Last())
                    .OrderBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            /// <summary>
            /// Builds new record objects rather than editing the inputs, drops null records and
            /// blank numbers, and trims every string. It clamps numeric fields with Sanitize, maps
            /// style, open mode and transom through the static normalizers, and stamps a blank
            /// UpdatedTime with the current time.
            /// </summary>
            private static List<SmartWindowItem> Normalize(List<SmartWindowItem> items)
            {
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                return (items ?? new List<SmartWindowItem>())
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.WinNo))
                    .Select(item => new SmartWindowItem
                    {
                        WinNo = (item.WinNo ?? string.Empty).Trim(),
                        HoleW = Sanitize(item.HoleW),
                        HoleH = Sanitize(item.HoleH),
                        WindowStyle = NormalizeWindowStyle(item.WindowStyle),
                        OpenMode = NormalizeOpenMode(item.OpenMode),
                        HasTransom = NormalizeHasTransom(item.HasTransom),
                        TransH = Sanitize(item.TransH),
                        Leaf1W = Sanitize(item.Leaf1W),
                        Leaf2W = Sanitize(item.Leaf2W),
                        Leaf3W = Sanitize(item.Leaf3W),
                        Leaf4W = Sanitize(item.Leaf4W),
                        IsChecked = item.IsChecked,
                        UpdatedTime = string.IsNullOrWhiteSpace(item.UpdatedTime) ? now : item.UpdatedTime,
                        ParametersLocked = item.ParametersLocked,
                        Material = (item.Material ?? string.Empty).Trim(),
                        Remark = (item.Remark ?? string.Empty).Trim(),
                        DetailDwgPath = (item.DetailDwgPath ?? string.Empty).Trim(),
                        SourceBlockHandles = (item.SourceBlockHandles ?? string.Empty).Trim(),
                        SourceBlockName = (item.SourceBlockName ?? string.Empty).Trim(),
                        TemplateId = (item.TemplateId ?? string.Empty).Trim(),
                        TemplateBindID = (item.TemplateBindID ?? string.Empty).Trim()
                    })
                    .ToList();
            }

            /// <summary>
            /// NaN, either infinity and negative values become 0, so -5 gives 0 and 1500 stays
            /// 1500.
            /// </summary>
            private static double Sanitize(double value)
            {
                return double.IsNaN(value) || double.IsInfinity(value) || value < 0
                    ? 0
                    : value;
            }
        }

        /// <summary>
        /// The explicit camel-case member names fix the JSON keys, so renaming these properties
        /// does not change the file format.
        /// </summary>
        [DataContract]
        private sealed class SmartWindowLayoutPreference
        {
            [DataMember(Name = "hasNextInsertPoint")]
            public bool HasNextInsertPoint { get; set; }

            [DataMember(Name = "nextInsertPointX")]
            public double NextInsertPointX { get; set; }

            [DataMember(Name = "nextInsertPointY")]
            public double NextInsertPointY { get; set; }
        }

        /// <summary>
        /// Member names are the JSON keys, so renaming a property orphans the stored value.
        /// DataContract deserialization does not run constructors or property initializers, so
        /// values missing from the file load as null, false or 0. Normalize then replaces the null
        /// strings, but IsChecked stays false rather than the initializer's true.
        /// </summary>
        [DataContract]
        public sealed class SmartWindowItem
        {
            [DataMember]
            public string WinNo { get; set; } = string.Empty;

            /// <summary>
            /// Opening width in drawing units; 0 after Sanitize when unknown or negative.
            /// </summary>
            [DataMember]
            public double HoleW { get; set; }

            [DataMember]
            public double HoleH { get; set; }

            [DataMember]
            public string WindowStyle { get; set; } = "单开";

            [DataMember]
            public string OpenMode { get; set; } = "平开";

            [DataMember]
            public string HasTransom { get; set; } = "否";

            /// <summary>
            /// Transom height; 0 or less lets the renderer choose a default from the inner height.
            /// </summary>
            [DataMember]
            public double TransH { get; set; }

            /// <summary>
            /// Leaf1W to Leaf4W are optional leaf widths; 0 means that leaf shares the width evenly
            /// (see ResolveLeafWidths).
            /// </summary>
            [DataMember]
            public double Leaf1W { get; set; }

            [DataMember]
            public double Leaf2W { get; set; }

            [DataMember]
            public double Leaf3W { get; set; }

            [DataMember]
            public double Leaf4W { get; set; }

            /// <summary>
            /// True here only for records created in code; see the class note for deserialized
            /// records.
            /// </summary>
            [DataMember]
            public bool IsChecked { get; set; } = true;

            [DataMember]
            public string UpdatedTime { get; set; } = string.Empty;

            /// <summary>
            /// When true, extraction merges and template application keep this record's style,
            /// opening mode, transom and leaf widths.
            /// </summary>
            [DataMember]
            public bool ParametersLocked { get; set; }

            [DataMember]
            public string Material { get; set; } = string.Empty;

            [DataMember]
            public string Remark { get; set; } = string.Empty;

            [DataMember]
            public string DetailDwgPath { get; set; } = string.Empty;

            [DataMember]
            public string SourceBlockHandles { get; set; } = string.Empty;

            [DataMember]
            public string SourceBlockName { get; set; } = string.Empty;

            [DataMember]
            public string TemplateId { get; set; } = string.Empty;

            [DataMember]
            public string TemplateBindID { get; set; } = string.Empty;
        }

        /// <summary>
        /// Turns drawing content into records with three strategies, tried in order by ExtractAll.
        /// The strategies are native Table objects, a user selection interpreted as a ruled table
        /// (or as loose text rows), and all model-space text as loose rows. All results are
        /// deduplicated by number, last one winning, and sorted.
        /// </summary>
        private static class SmartWindowExtractor
        {
            /// <summary>
            /// Matches a FM, M or C prefix, optional spaces and hyphen, 2 to 6 digits and a tail of
            /// letters, digits or hyphens, bounded by word boundaries. .NET treats CJK characters
            /// as word characters, so a number glued to Chinese text such as "窗C1521" does not
            /// match this pattern.
            /// </summary>
            private static readonly Regex WindowNumberRegex =
                new Regex(@"\b(FM|M|C)\s*[-]?\s*\d{2,6}[A-Z0-9\-]*\b", RegexOptions.IgnoreCase);
            /// <summary>
            /// Same shape without word boundaries or inner spaces; it is applied after
            /// NormalizeWinNo has removed whitespace, so "c - 1521" becomes "C-1521".
            /// </summary>
            private static readonly Regex CompactWindowNumberRegex =
                new Regex(@"(?:FM|M|C)[-]?\d{2,6}[A-Z0-9\-]*", RegexOptions.IgnoreCase);
            /// <summary>
            /// Two numbers with optional decimals separated by x, X, ×, * or one further character
            /// in the class, with optional spaces around the separator; "1500 × 2100" yields groups
            /// 1500 and 2100.
            /// </summary>
            private static readonly Regex WindowSizeRegex =
                new Regex(@"(\d+(?:\.\d+)?)\s*[xX×*脳]\s*(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);

            /// <summary>
            /// The first strategy that yields any record wins and later ones are not run. The
            /// selection prompt therefore only appears when no native table produced a record, and
            /// a cancelled prompt leads to the full model-space text scan. The result can be empty.
            /// </summary>
            public static List<SmartWindowItem> ExtractAll(Document document)
            {
                var fromNativeTables = TryExtractFromNativeTables(document);
                UiPanelDiagnosticLogService.Write(
                    "SmartWindow ExtractAll nativeTableCount=" +
                    fromNativeTables.Count.ToString(CultureInfo.InvariantCulture));
                if (fromNativeTables.Count > 0)
                {
                    document.Editor.WriteMessage("\n智慧门窗已按原生表格提取 " + fromNativeTables.Count + " 条。");
                    return fromNativeTables;
                }

                var fromSelectedRegion = ExtractFromSelectedTextRegion(document);
                UiPanelDiagnosticLogService.Write(
                    "SmartWindow ExtractAll selectedRegionCount=" +
                    fromSelectedRegion.Count.ToString(CultureInfo.InvariantCulture));
                if (fromSelectedRegion.Count > 0)
                {
                    document.Editor.WriteMessage("\n智慧门窗已按框选门窗表提取 " + fromSelectedRegion.Count + " 条。");
                    return fromSelectedRegion;
                }

                var fromDrawingTexts = ExtractFromDrawingTexts(document);
                UiPanelDiagnosticLogService.Write(
                    "SmartWindow ExtractAll drawingTextCount=" +
                    fromDrawingTexts.Count.ToString(CultureInfo.InvariantCulture));
                if (fromDrawingTexts.Count > 0)
                {
                    document.Editor.WriteMessage("\n智慧门窗已按图中文字提取 " + fromDrawingTexts.Count + " 条。");
                }

                return fromDrawingTexts;
            }

            /// <summary>
            /// Reads only model space, under a document lock and a read transaction, and parses
            /// every Table with at least two rows and two columns. Records from all such tables are
            /// pooled before deduplication, so a number repeated across tables keeps the last one
            /// read.
            /// </summary>
            private static List<SmartWindowItem> TryExtractFromNativeTables(Document document)
            {
                var result = new List<SmartWindowItem>();
                if (document == null)
                {
                    return result;
                }

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return result;
                    }

                    foreach (ObjectId objectId in modelSpace)
                    {
                        if (!(transaction.GetObject(objectId, OpenMode.ForRead) is Table table))
                        {
                            continue;
                        }

                        if (table.Rows.Count < 2 || table.Columns.Count < 2)
                        {
                            continue;
                        }

                        result.AddRange(ParseTable(table));
                    }

                    transaction.Commit();
                }

                return MergeSameWinNo(result);
            }

            /// <summary>
            /// Row 0 is taken as the header row and a number column is required. Dimensions come
            /// from a combined size column when it parses, otherwise from separate width and height
            /// columns. A row is kept when either dimension is positive. There is no 300 to 10000
            /// range check here, unlike the grid and text parsers.
            /// </summary>
            private static List<SmartWindowItem> ParseTable(Table table)
            {
                var result = new List<SmartWindowItem>();
                var headers = ReadHeaders(table);
                if (headers.Count == 0)
                {
                    return result;
                }

                // Keywords are tried in this order, so a specific header is preferred over a
                // generic one that merely contains 编号.
                var numberIndex = FindHeaderIndex(headers, "设计编号", "门窗编号", "窗编号", "编号");
                if (numberIndex < 0)
                {
                    return result;
                }

                var sizeIndex = FindHeaderIndex(headers, "洞口尺寸", "尺寸", "规格");

                for (var row = 1; row < table.Rows.Count; row++)
                {
                    var winNo = NormalizeWinNo(GetCell(table, row, numberIndex));
                    if (string.IsNullOrWhiteSpace(winNo))
                    {
                        continue;
                    }

                    var width = 0d;
                    var height = 0d;

                    // If the size cell fails to parse, both width and height fall back to the
                    // separate columns.
                    if (sizeIndex >= 0 && TryParseSize(GetCell(table, row, sizeIndex), out var parsedWidth, out var parsedHeight))
                    {
                        width = parsedWidth;
                        height = parsedHeight;
                    }
                    else
                    {
                        width = GetCellNumber(table, row, headers, "洞口宽", "宽");
                        height = GetCellNumber(table, row, headers, "洞口高", "高");
                    }

                    var item = new SmartWindowItem
                    {
                        WinNo = winNo,
                        HoleW = width,
                        HoleH = height,
                        WindowStyle = "单开",
                        OpenMode = "平开",
                        HasTransom = "否",
                        IsChecked = true,
                        UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };

                    if (item.HoleW > 0 || item.HoleH > 0)
                    {
                        result.Add(item);
                    }
                }

                return result;
            }

            /// <summary>
            /// Maps header text to its column, case-insensitively; blank headers are skipped and a
            /// repeated header keeps its first column.
            /// </summary>
            private static Dictionary<string, int> ReadHeaders(Table table)
            {
                var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var col = 0; col < table.Columns.Count; col++)
                {
                    var text = NormalizeCellText(GetCell(table, 0, col));
                    if (string.IsNullOrWhiteSpace(text) || headers.ContainsKey(text))
                    {
                        continue;
                    }

                    headers[text] = col;
                }

                return headers;
            }

            /// <summary>
            /// Returns the column of a header containing the earliest keyword in the list that any
            /// header contains, or -1. Matching is by substring, so the keyword 宽 also matches a
            /// header such as 洞口宽度.
            /// </summary>
            private static int FindHeaderIndex(Dictionary<string, int> headers, params string[] names)
            {
                foreach (var name in names ?? Array.Empty<string>())
                {
                    foreach (var pair in headers)
                    {
                        if (pair.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return pair.Value;
                        }
                    }
                }

                return -1;
            }

            /// <summary>
            /// Returns 0 when no header matches, which ParseTable treats the same as an unparseable
            /// cell.
            /// </summary>
            private static double GetCellNumber(
                Table table,
                int row,
                Dictionary<string, int> headers,
                params string[] names)
            {
                var index = FindHeaderIndex(headers, names);
                return index >= 0 ? ParseNumber(GetCell(table, row, index)) : 0d;
            }

            /// <summary>
            /// Out-of-range indexes, a null table and any exception from reading the cell all yield
            /// an empty string, so callers never deal with errors.
            /// </summary>
            private static string GetCell(Table table, int row, int col)
            {
                if (table == null || row < 0 || col < 0 || row >= table.Rows.Count || col >= table.Columns.Count)
                {
                    return string.Empty;
                }

                try
                {
                    var value = table.Cells[row, col].TextString;
                    return value ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Prompts for a selection restricted to text, attributes, block references, lines and
            /// polylines. It gathers text cells and axis-aligned ruling segments with world
            /// coordinates, and first tries to read them as a ruled grid. When the grid yields
            /// nothing, it reads the same text as loose rows. Cancelled or empty selections return
            /// an empty list without opening a transaction.
            /// </summary>
            private static List<SmartWindowItem> ExtractFromSelectedTextRegion(Document document)
            {
                var result = new List<SmartWindowItem>();
                if (document == null)
                {
                    return result;
                }

                var editor = document.Editor;
                var options = new PromptSelectionOptions
                {
                    MessageForAdding = "\n请选择或框选门窗表文字区域: "
                };
                // The <OR ... OR> operator pair lets an entity match any one of the listed DXF
                // start names.
                var filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Operator, "<OR"),
                    new TypedValue((int)DxfCode.Start, "TEXT"),
                    new TypedValue((int)DxfCode.Start, "MTEXT"),
                    new TypedValue((int)DxfCode.Start, "ATTRIB"),
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.Start, "LINE"),
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                    new TypedValue((int)DxfCode.Start, "POLYLINE"),
                    new TypedValue((int)DxfCode.Operator, "OR>")
                });
                var selection = editor.GetSelection(options, filter);
                if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count <= 0)
                {
                    return result;
                }

                var cells = new List<TableTextCell>();
                var gridSegments = new List<GridSegment>();
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject selected in selection.Value)
                    {
                        if (selected == null)
                        {
                            continue;
                        }

                        // The extra false argument does not open erased objects; entities that are
                        // not Entity come back null and are ignored by the collectors.
                        var entity = transaction.GetObject(selected.ObjectId, OpenMode.ForRead, false) as Entity;
                        // Both collectors start from the identity transform, so top-level entities
                        // keep their world coordinates and nested ones are mapped through their
                        // block transforms.
                        CollectCells(entity, transaction, cells, Matrix3d.Identity, 0);
                        CollectGridSegments(entity, transaction, gridSegments, Matrix3d.Identity, 0);
                    }

                    transaction.Commit();
                }

                var gridParsed = ParseGridTextCells(cells, gridSegments);
                if (gridParsed.Count > 0)
                {
                    return gridParsed;
                }

                UiPanelDiagnosticLogService.Write(
                    "SmartWindow grid parse empty, fallback to text rows. textCount=" +
                    cells.Count.ToString(CultureInfo.InvariantCulture) +
                    ", segmentCount=" + gridSegments.Count.ToString(CultureInfo.InvariantCulture));
                return ParseTextCells(cells);
            }

            /// <summary>
            /// Text-only scan of every model-space entity, including text inside block references;
            /// no ruling lines are used, so results depend on ParseTextCells' anchor and row
            /// heuristics.
            /// </summary>
            private static List<SmartWindowItem> ExtractFromDrawingTexts(Document document)
            {
                var cells = new List<TableTextCell>();
                if (document == null)
                {
                    return new List<SmartWindowItem>();
                }

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return new List<SmartWindowItem>();
                    }

                    foreach (ObjectId objectId in modelSpace)
                    {
                        var entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                        CollectCells(entity, transaction, cells, Matrix3d.Identity, 0);
                    }

                    transaction.Commit();
                }

                return ParseTextCells(cells);
            }

            /// <summary>
            /// Records DBText, MText and attribute references with their insertion positions mapped
            /// by transform. For a block reference it adds the reference's own attributes with the
            /// current transform, then recurses into the definition with the composed transform.
            /// Recursion stops past depth 4, so at most five levels are read.
            /// </summary>
            private static void CollectCells(
                Entity entity,
                Transaction transaction,
                List<TableTextCell> cells,
                Matrix3d transform,
                int depth)
            {
                // The depth limit bounds work on deeply nested or self-referencing block
                // structures.
                if (entity == null || depth > 4)
                {
                    return;
                }

                if (entity is DBText text)
                {
                    cells.Add(new TableTextCell(
                        text.TextString,
                        text.Position.TransformBy(transform),
                        text.Height));
                    return;
                }

                // MText uses its Location point, so the captured position depends on the text's
                // attachment setting.
                if (entity is MText mtext)
                {
                    cells.Add(new TableTextCell(
                        mtext.Text,
                        mtext.Location.TransformBy(transform),
                        mtext.TextHeight));
                    return;
                }

                if (entity is AttributeReference attribute)
                {
                    cells.Add(new TableTextCell(
                        attribute.TextString,
                        attribute.Position.TransformBy(transform),
                        attribute.Height));
                    return;
                }

                if (!(entity is BlockReference block))
                {
                    return;
                }

                // Attribute references belong to the reference and already sit in its owner's
                // coordinates, so they take the current transform rather than the composed one.
                foreach (ObjectId attrId in block.AttributeCollection)
                {
                    var attrEntity = transaction.GetObject(attrId, OpenMode.ForRead, false) as AttributeReference;
                    if (attrEntity == null)
                    {
                        continue;
                    }

                    cells.Add(new TableTextCell(
                        attrEntity.TextString,
                        attrEntity.Position.TransformBy(transform),
                        attrEntity.Height));
                }

                if (!(transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead, false) is BlockTableRecord definition))
                {
                    return;
                }

                // The block transform is applied first and then the outer transform, taking
                // definition coordinates up to world coordinates.
                var nextTransform = transform * block.BlockTransform;
                foreach (ObjectId objectId in definition)
                {
                    var nested = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                    CollectCells(nested, transaction, cells, nextTransform, depth + 1);
                }
            }

            /// <summary>
            /// Collects ruling segments from lines and lightweight polylines, including those
            /// nested in blocks to the same depth limit. Arc segments (non-zero bulge) are skipped.
            /// Other entity types contribute nothing.
            /// </summary>
            private static void CollectGridSegments(
                Entity entity,
                Transaction transaction,
                List<GridSegment> segments,
                Matrix3d transform,
                int depth)
            {
                if (entity == null || depth > 4)
                {
                    return;
                }

                if (entity is Line line)
                {
                    AddGridSegment(
                        segments,
                        line.StartPoint.TransformBy(transform),
                        line.EndPoint.TransformBy(transform));
                    return;
                }

                if (entity is Polyline polyline)
                {
                    var vertexCount = polyline.NumberOfVertices;
                    // Each straight edge from vertex i to i+1 is tested; the closing edge is
                    // handled separately below.
                    for (var i = 0; i < vertexCount - 1; i++)
                    {
                        if (Math.Abs(polyline.GetBulgeAt(i)) > 0.0001)
                        {
                            continue;
                        }

                        AddGridSegment(
                            segments,
                            new Point3d(
                                polyline.GetPoint2dAt(i).X,
                                polyline.GetPoint2dAt(i).Y,
                                0).TransformBy(transform),
                            new Point3d(
                                polyline.GetPoint2dAt(i + 1).X,
                                polyline.GetPoint2dAt(i + 1).Y,
                                0).TransformBy(transform));
                    }

                    // Closed polylines add the edge back to vertex 0 when that edge is straight,
                    // so a rectangle drawn as one closed polyline supplies all four borders.
                    if (polyline.Closed && vertexCount > 2 && Math.Abs(polyline.GetBulgeAt(vertexCount - 1)) <= 0.0001)
                    {
                        AddGridSegment(
                            segments,
                            new Point3d(
                                polyline.GetPoint2dAt(vertexCount - 1).X,
                                polyline.GetPoint2dAt(vertexCount - 1).Y,
                                0).TransformBy(transform),
                            new Point3d(
                                polyline.GetPoint2dAt(0).X,
                                polyline.GetPoint2dAt(0).Y,
                                0).TransformBy(transform));
                    }

                    return;
                }

                if (!(entity is BlockReference block))
                {
                    return;
                }

                if (!(transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead, false) is BlockTableRecord definition))
                {
                    return;
                }

                var nextTransform = transform * block.BlockTransform;
                foreach (ObjectId objectId in definition)
                {
                    var nested = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                    CollectGridSegments(nested, transaction, segments, nextTransform, depth + 1);
                }
            }

            /// <summary>
            /// Keeps only segments at least 50 units long on their dominant axis that are
            /// horizontal or vertical within a tolerance of max(0.2 % of length, 5). Diagonals are
            /// discarded. For example, (0,0) to (3000,4) has length 3000 and tolerance 6; |dy| 4 is
            /// within it, so it becomes a horizontal segment at y = 2 spanning 0 to 3000.
            /// </summary>
            private static void AddGridSegment(List<GridSegment> segments, Point3d start, Point3d end)
            {
                if (segments == null)
                {
                    return;
                }

                var dx = end.X - start.X;
                var dy = end.Y - start.Y;
                var absDx = Math.Abs(dx);
                var absDy = Math.Abs(dy);
                var length = Math.Max(absDx, absDy);
                if (length < 50)
                {
                    return;
                }

                var tolerance = Math.Max(length * 0.002, 5);
                if (absDy <= tolerance && absDx > tolerance)
                {
                    segments.Add(GridSegment.CreateHorizontal(start, end));
                    return;
                }

                if (absDx <= tolerance && absDy > tolerance)
                {
                    segments.Add(GridSegment.CreateVertical(start, end));
                }
            }

            /// <summary>
            /// Reads a ruled table: it clusters segment coordinates into column and row lines, and
            /// builds cells closed on all four sides. It finds the first data row after a header
            /// row, locates the number and dimension columns by header text, and reads one record
            /// per data row. Each failure point logs a diagnostic and returns empty, so the caller
            /// can fall back to row-based text parsing.
            /// </summary>
            private static List<SmartWindowItem> ParseGridTextCells(
                List<TableTextCell> cells,
                List<GridSegment> segments)
            {
                var texts = (cells ?? new List<TableTextCell>())
                    .Where(cell => !string.IsNullOrWhiteSpace(cell.Text))
                    .OrderByDescending(cell => cell.Position.Y)
                    .ThenBy(cell => cell.Position.X)
                    .ToList();
                var grid = (segments ?? new List<GridSegment>())
                    .Where(item => item != null && item.Length >= 50)
                    .ToList();
                // At least four segments are needed, the minimum to bound a single cell.
                if (texts.Count < 2 || grid.Count < 4)
                {
                    return new List<SmartWindowItem>();
                }

                // Each positive text height counts as at least 120, and 120 is used when none is
                // positive. The line tolerance is 35 % of that average with a floor of 20: heights
                // 250 and 100 average (250 + 120) / 2 = 185, giving a tolerance of 64.75.
                var avgTextHeight = texts
                    .Where(cell => cell.TextHeight > 0)
                    .Select(cell => Math.Max(cell.TextHeight, 120))
                    .DefaultIfEmpty(120)
                    .Average();
                var lineTolerance = Math.Max(Math.Max(avgTextHeight, 120) * 0.35, 20);

                // Endpoints of every segment, vertical and horizontal alike, are clustered into
                // candidate column lines, sorted left to right.
                var fixedCoordinates = ClusterCoordinates(
                    grid.SelectMany(item => new[] { item.StartX, item.EndX }),
                    lineTolerance)
                    .OrderBy(value => value)
                    .ToList();
                // Row lines are sorted top to bottom, so row index 0 is the topmost band.
                var fixedYCoordinates = ClusterCoordinates(
                    grid.SelectMany(item => new[] { item.StartY, item.EndY }),
                    lineTolerance)
                    .OrderByDescending(value => value)
                    .ToList();
                if (fixedCoordinates.Count < 2 || fixedYCoordinates.Count < 2)
                {
                    return new List<SmartWindowItem>();
                }

                var gridCells = BuildGridCells(
                    fixedCoordinates,
                    fixedYCoordinates,
                    grid,
                    texts,
                    lineTolerance);
                if (gridCells.Count == 0)
                {
                    UiPanelDiagnosticLogService.Write(
                        "SmartWindow ParseGridTextCells gridCells=0");
                    return new List<SmartWindowItem>();
                }

                var dataStartRowIndex = FindGridDataStartRowIndex(gridCells);
                if (dataStartRowIndex < 0)
                {
                    UiPanelDiagnosticLogService.Write(
                        "SmartWindow ParseGridTextCells dataStartRowIndex=-1");
                    return new List<SmartWindowItem>();
                }

                // The header is every cell above the data start row, so multi-row headers are
                // searched as one set.
                var headerRow = gridCells
                    .Where(cell => cell.RowIndex < dataStartRowIndex)
                    .OrderBy(cell => cell.ColumnIndex)
                    .ToList();
                var numberColumn = FindHeaderColumnIndex(headerRow, "设计编号", "门窗编号", "窗编号", "编号", "图号");
                var widthColumn = FindHeaderColumnIndex(headerRow, "洞口宽", "宽度", "宽(mm)", "宽");
                var heightColumn = FindHeaderColumnIndex(headerRow, "洞口高", "高度", "高(mm)", "高");
                // A combined size column is only looked up when separate width and height columns
                // are not both present.
                var sizeColumn = widthColumn >= 0 && heightColumn >= 0
                    ? -1
                    : FindHeaderColumnIndex(headerRow, "洞口尺寸", "尺寸", "规格");
                // A number column is mandatory, and so is either a size column or both width and
                // height columns.
                if (numberColumn < 0 || (sizeColumn < 0 && (widthColumn < 0 || heightColumn < 0)))
                {
                    UiPanelDiagnosticLogService.Write(
                        "SmartWindow ParseGridTextCells header miss. dataStartRowIndex=" +
                        dataStartRowIndex.ToString(CultureInfo.InvariantCulture) +
                        ", numberColumn=" + numberColumn.ToString(CultureInfo.InvariantCulture) +
                        ", sizeColumn=" + sizeColumn.ToString(CultureInfo.InvariantCulture) +
                        ", widthColumn=" + widthColumn.ToString(CultureInfo.InvariantCulture) +
                        ", heightColumn=" + heightColumn.ToString(CultureInfo.InvariantCulture));
                    return new List<SmartWindowItem>();
                }

                var result = new List<SmartWindowItem>();
                var lastRow = gridCells.Max(cell => cell.RowIndex);
                for (var rowIndex = dataStartRowIndex; rowIndex <= lastRow; rowIndex++)
                {
                    var rowCells = gridCells
                        .Where(cell => cell.RowIndex == rowIndex)
                        .OrderBy(cell => cell.ColumnIndex)
                        .ToList();
                    if (rowCells.Count == 0)
                    {
                        continue;
                    }

                    // Any cell containing a header keyword, even a lone 宽 or 高 in a remark, makes
                    // the whole row be skipped as a repeated header.
                    if (rowCells.Any(cell => ComputeHeaderScore(cell.Text) > 0))
                    {
                        continue;
                    }

                    // When the number cell holds no recognizable number, the first number anywhere
                    // in the joined row text is used.
                    var winNo = NormalizeWinNo(GetGridCellText(rowCells, numberColumn));
                    if (string.IsNullOrWhiteSpace(winNo))
                    {
                        winNo = FindWinNo(string.Join(" ", rowCells.Select(cell => cell.Text)));
                    }

                    if (string.IsNullOrWhiteSpace(winNo))
                    {
                        continue;
                    }

                    var width = 0d;
                    var height = 0d;
                    // Dimension sources in priority order: the size column, then the width and
                    // height columns for a value still 0 or less, then the first two in-range
                    // numbers to the right of the number column.
                    if (sizeColumn >= 0)
                    {
                        TryParseSize(GetGridCellText(rowCells, sizeColumn), out width, out height);
                    }

                    if (width <= 0 && widthColumn >= 0)
                    {
                        width = ParseNumber(GetGridCellText(rowCells, widthColumn));
                    }

                    if (height <= 0 && heightColumn >= 0)
                    {
                        height = ParseNumber(GetGridCellText(rowCells, heightColumn));
                    }

                    if (width <= 0 || height <= 0)
                    {
                        if (TryParseAdjacentDimensions(rowCells, numberColumn, out var adjacentWidth, out var adjacentHeight))
                        {
                            if (width <= 0)
                            {
                                width = adjacentWidth;
                            }

                            if (height <= 0)
                            {
                                height = adjacentHeight;
                            }
                        }
                    }

                    // Both dimensions must lie in 300 to 10000 inclusive, otherwise the row is
                    // dropped.
                    if (!IsReasonableDimension(width) || !IsReasonableDimension(height))
                    {
                        continue;
                    }

                    // Style is guessed from the digits in the number; opening mode and transom get
                    // fixed defaults.
                    result.Add(new SmartWindowItem
                    {
                        WinNo = winNo,
                        HoleW = width,
                        HoleH = height,
                        WindowStyle = InferWindowStyleByNo(winNo),
                        OpenMode = "平开",
                        HasTransom = "否",
                        IsChecked = true,
                        UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }

                UiPanelDiagnosticLogService.Write(
                    "SmartWindow ParseGridTextCells parsed=" +
                    result.Count.ToString(CultureInfo.InvariantCulture) +
                    ", textCount=" + texts.Count.ToString(CultureInfo.InvariantCulture) +
                    ", segmentCount=" + grid.Count.ToString(CultureInfo.InvariantCulture) +
                    ", xs=" + fixedCoordinates.Count.ToString(CultureInfo.InvariantCulture) +
                    ", ys=" + fixedYCoordinates.Count.ToString(CultureInfo.InvariantCulture));

                // Duplicate numbers keep the last row read, which is the lowest one in the table.
                return MergeSameWinNo(result);
            }

            /// <summary>
            /// Forms a cell for every pair of consecutive row lines and column lines that are more
            /// than the tolerance apart and bounded on all four sides by a segment. Texts whose
            /// insertion points fall inside the cell expanded by the tolerance are joined top-down,
            /// then left to right. Indexes are positions in the clustered lists, so skipped bands
            /// leave gaps, and a text on a shared border can appear in two cells.
            /// </summary>
            private static List<GridTableCell> BuildGridCells(
                List<double> fixedCoordinates,
                List<double> fixedYCoordinates,
                List<GridSegment> segments,
                List<TableTextCell> texts,
                double tolerance)
            {
                var result = new List<GridTableCell>();
                for (var rowIndex = 0; rowIndex < fixedYCoordinates.Count - 1; rowIndex++)
                {
                    var top = fixedYCoordinates[rowIndex];
                    var bottom = fixedYCoordinates[rowIndex + 1];
                    if (top - bottom <= tolerance)
                    {
                        continue;
                    }

                    for (var columnIndex = 0; columnIndex < fixedCoordinates.Count - 1; columnIndex++)
                    {
                        var left = fixedCoordinates[columnIndex];
                        var right = fixedCoordinates[columnIndex + 1];
                        if (right - left <= tolerance)
                        {
                            continue;
                        }

                        // A cell whose borders are not all drawn, such as a merged region, is not
                        // emitted; its text is then absent from the grid.
                        if (!HasHorizontalBoundary(segments, top, left, right, tolerance) ||
                            !HasHorizontalBoundary(segments, bottom, left, right, tolerance) ||
                            !HasVerticalBoundary(segments, left, bottom, top, tolerance) ||
                            !HasVerticalBoundary(segments, right, bottom, top, tolerance))
                        {
                            continue;
                        }

                        var cellTexts = texts
                            .Where(text =>
                                text.Position.X >= left - tolerance &&
                                text.Position.X <= right + tolerance &&
                                text.Position.Y <= top + tolerance &&
                                text.Position.Y >= bottom - tolerance)
                            .OrderByDescending(text => text.Position.Y)
                            .ThenBy(text => text.Position.X)
                            .ToList();

                        result.Add(new GridTableCell
                        {
                            RowIndex = rowIndex,
                            ColumnIndex = columnIndex,
                            Left = left,
                            Right = right,
                            Top = top,
                            Bottom = bottom,
                            Text = string.Join(" ", cellTexts.Select(item => NormalizeCellText(item.Text))
                                .Where(item => !string.IsNullOrWhiteSpace(item))).Trim()
                        });
                    }
                }

                return result;
            }

            /// <summary>
            /// Requires one horizontal segment within the tolerance of y that spans left to right
            /// on its own (with the tolerance at each end); a border drawn as two pieces meeting
            /// midway does not count.
            /// </summary>
            private static bool HasHorizontalBoundary(
                List<GridSegment> segments,
                double y,
                double left,
                double right,
                double tolerance)
            {
                return segments.Any(item =>
                    item.IsHorizontal &&
                    Math.Abs(item.FixedCoordinate - y) <= tolerance &&
                    item.StartCoordinate <= left + tolerance &&
                    item.EndCoordinate >= right - tolerance);
            }

            /// <summary>
            /// Vertical counterpart of HasHorizontalBoundary: one segment near x must span bottom
            /// to top.
            /// </summary>
            private static bool HasVerticalBoundary(
                List<GridSegment> segments,
                double x,
                double bottom,
                double top,
                double tolerance)
            {
                return segments.Any(item =>
                    item.IsVertical &&
                    Math.Abs(item.FixedCoordinate - x) <= tolerance &&
                    item.StartCoordinate <= bottom + tolerance &&
                    item.EndCoordinate >= top - tolerance);
            }

            /// <summary>
            /// Single pass over the sorted values, comparing each with the running average of the
            /// current cluster and closing the cluster when the gap exceeds the tolerance. For
            /// example, 0, 10, 15, 100 with tolerance 20 gives 0 and 10 (average 5), then 15
            /// (average 8.33), then 100 starts a new cluster, so the result is 8.33 and 100. Evenly
            /// spaced values can drift into one long cluster.
            /// </summary>
            private static List<double> ClusterCoordinates(IEnumerable<double> values, double tolerance)
            {
                var sorted = (values ?? Enumerable.Empty<double>()).OrderBy(value => value).ToList();
                var clusters = new List<double>();
                if (sorted.Count == 0)
                {
                    return clusters;
                }

                var currentSum = sorted[0];
                var currentCount = 1;
                var currentAverage = sorted[0];
                for (var i = 1; i < sorted.Count; i++)
                {
                    var value = sorted[i];
                    if (Math.Abs(value - currentAverage) <= tolerance)
                    {
                        currentSum += value;
                        currentCount++;
                        currentAverage = currentSum / currentCount;
                        continue;
                    }

                    clusters.Add(currentSum / currentCount);
                    currentSum = value;
                    currentCount = 1;
                    currentAverage = value;
                }

                clusters.Add(currentSum / currentCount);
                return clusters;
            }

            /// <summary>
            /// Picks the row with the highest total header score, the topmost on ties, or -1 when
            /// no row has any header keyword.
            /// </summary>
            private static int FindHeaderRowIndex(List<GridTableCell> gridCells)
            {
                return gridCells
                    .GroupBy(cell => cell.RowIndex)
                    .Select(group => new
                    {
                        RowIndex = group.Key,
                        Score = group.Sum(cell => ComputeHeaderScore(cell.Text))
                    })
                    .Where(item => item.Score > 0)
                    .OrderByDescending(item => item.Score)
                    .ThenBy(item => item.RowIndex)
                    .Select(item => item.RowIndex)
                    .DefaultIfEmpty(-1)
                    .First();
            }

            /// <summary>
            /// Runs an exact-match pass over all keywords before a substring pass. An exact header
            /// 宽度 is therefore chosen over a cell that merely contains 宽, even though 宽 comes later
            /// in the keyword list. Returns -1 for a null row or no match.
            /// </summary>
            private static int FindHeaderColumnIndex(IEnumerable<GridTableCell> headerRow, params string[] keywords)
            {
                if (headerRow == null)
                {
                    return -1;
                }

                foreach (var keyword in keywords ?? Array.Empty<string>())
                {
                    var exact = headerRow.FirstOrDefault(cell =>
                        string.Equals(NormalizeCellText(cell.Text), keyword, StringComparison.OrdinalIgnoreCase));
                    if (exact != null)
                    {
                        return exact.ColumnIndex;
                    }
                }

                foreach (var keyword in keywords ?? Array.Empty<string>())
                {
                    var contains = headerRow.FirstOrDefault(cell => ContainsAny(cell.Text, keyword));
                    if (contains != null)
                    {
                        return contains.ColumnIndex;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Walks rows top-down. Rows before the first header-like row, such as a title band,
            /// are ignored. After that, the first row with no header keyword and at least one cell
            /// that reads as a window number is the data start. Returns -1 when no header or no
            /// such row exists.
            /// </summary>
            private static int FindGridDataStartRowIndex(List<GridTableCell> gridCells)
            {
                var headerSeen = false;
                foreach (var group in gridCells.GroupBy(cell => cell.RowIndex).OrderBy(group => group.Key))
                {
                    var hasHeaderHint = group.Any(cell => ComputeHeaderScore(cell.Text) > 0);
                    if (hasHeaderHint)
                    {
                        headerSeen = true;
                        continue;
                    }

                    if (!headerSeen)
                    {
                        continue;
                    }

                    if (group.Any(cell => IsWindowNoText(cell.Text)))
                    {
                        return group.Key;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Weights keyword groups: number 5, size 4, width 2, height 2, each counted at most
            /// once. "洞口尺寸(宽x高)" scores 4 + 2 + 2 = 8 and "洞口宽度" scores 2. Callers mostly only test
            /// for a score above 0.
            /// </summary>
            private static int ComputeHeaderScore(string text)
            {
                var score = 0;
                if (ContainsAny(text, "设计编号", "门窗编号", "窗编号", "编号", "图号"))
                {
                    score += 5;
                }

                if (ContainsAny(text, "洞口尺寸", "尺寸", "规格"))
                {
                    score += 4;
                }

                if (ContainsAny(text, "洞口宽", "宽度", "宽(mm)", "宽"))
                {
                    score += 2;
                }

                if (ContainsAny(text, "洞口高", "高度", "高(mm)", "高"))
                {
                    score += 2;
                }

                return score;
            }

            /// <summary>
            /// Returns empty when the row has no cell at that column index, including index -1.
            /// </summary>
            private static string GetGridCellText(List<GridTableCell> rowCells, int columnIndex)
            {
                var cell = rowCells?.FirstOrDefault(item => item.ColumnIndex == columnIndex);
                return cell?.Text ?? string.Empty;
            }

            /// <summary>
            /// Scans cells to the right of the number column in column order and takes the first
            /// two whose digits parse to 300 to 10000 as width then height. For a row "C1521 |
            /// 1500mm | 2100 | 2", it takes 1500 and 2100 and ignores 2 as out of range.
            /// </summary>
            private static bool TryParseAdjacentDimensions(
                List<GridTableCell> rowCells,
                int numberColumn,
                out double width,
                out double height)
            {
                width = 0;
                height = 0;
                if (rowCells == null || rowCells.Count == 0)
                {
                    return false;
                }

                var candidates = rowCells
                    .Where(cell => cell.ColumnIndex > numberColumn)
                    .Select(cell => new { Cell = cell, Value = ParseNumber(cell.Text) })
                    .Where(item => IsReasonableDimension(item.Value))
                    .OrderBy(item => item.Cell.ColumnIndex)
                    .ToList();
                if (candidates.Count < 2)
                {
                    return false;
                }

                width = candidates[0].Value;
                height = candidates[1].Value;
                return true;
            }

            /// <summary>
            /// Groups text into rows by Y. When header anchors are found, it reads rows below the
            /// header by column position. If that yields nothing, it reads every row as a line and
            /// needs both a window number and a W×H size in the joined text. Fewer than two texts
            /// return empty.
            /// </summary>
            private static List<SmartWindowItem> ParseTextCells(List<TableTextCell> cells)
            {
                var texts = (cells ?? new List<TableTextCell>())
                    .Where(cell => !string.IsNullOrWhiteSpace(cell.Text))
                    .OrderByDescending(cell => cell.Position.Y)
                    .ThenBy(cell => cell.Position.X)
                    .ToList();
                if (texts.Count < 2)
                {
                    return new List<SmartWindowItem>();
                }

                var avgHeight = texts
                    .Where(cell => cell.TextHeight > 0)
                    .Select(cell => Math.Max(cell.TextHeight, 120))
                    .DefaultIfEmpty(120)
                    .Average();
                // Row tolerance is 80 % of the average height but at least 120; an average of 200
                // gives 160, and 120 gives 120 because 96 is below the floor.
                var rows = GroupRows(texts, Math.Max(avgHeight * 0.8, 120));
                var anchors = DetectAnchors(rows);
                var result = new List<SmartWindowItem>();

                if (anchors != null)
                {
                    UiPanelDiagnosticLogService.Write(
                        "SmartWindow ParseTextCells anchors numberX=" +
                        anchors.NumberX.ToString("0.##", CultureInfo.InvariantCulture) +
                        ", widthX=" + anchors.WidthX.ToString("0.##", CultureInfo.InvariantCulture) +
                        ", heightX=" + anchors.HeightX.ToString("0.##", CultureInfo.InvariantCulture) +
                        ", sizeX=" + anchors.SizeX.ToString("0.##", CultureInfo.InvariantCulture) +
                        ", dataStartY=" + anchors.DataStartY.ToString("0.##", CultureInfo.InvariantCulture));

                    foreach (var row in rows)
                    {
                        // A row whose highest text reaches DataStartY belongs to the header or to
                        // content above it and is skipped.
                        if (row.Max(cell => cell.Position.Y) >= anchors.DataStartY)
                        {
                            continue;
                        }

                        if (TryParseFixedFormatRow(row, anchors, out var fixedItem))
                        {
                            result.Add(fixedItem);
                        }
                    }
                }

                if (result.Count > 0)
                {
                    UiPanelDiagnosticLogService.Write(
                        "SmartWindow ParseTextCells fixedFormatCount=" +
                        result.Count.ToString(CultureInfo.InvariantCulture));
                    return MergeSameWinNo(result);
                }

                // Line fallback: each row's texts are joined left to right, so the number and the
                // size may come from any cells of the row.
                foreach (var row in rows)
                {
                    var line = string.Join(" ", row.Select(item => item.Text));
                    var winNo = FindWinNo(line);
                    if (string.IsNullOrWhiteSpace(winNo))
                    {
                        continue;
                    }

                    if (!TryParseSize(line, out var width, out var height))
                    {
                        continue;
                    }

                    result.Add(new SmartWindowItem
                    {
                        WinNo = winNo,
                        HoleW = width,
                        HoleH = height,
                        WindowStyle = "单开",
                        OpenMode = "平开",
                        HasTransom = "否",
                        IsChecked = true,
                        UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                }

                UiPanelDiagnosticLogService.Write(
                    "SmartWindow ParseTextCells rowFallbackCount=" +
                    result.Count.ToString(CultureInfo.InvariantCulture));
                return MergeSameWinNo(result);
            }

            /// <summary>
            /// Greedy grouping: each cell joins the first existing row whose first cell is within
            /// the tolerance in Y, otherwise it starts a new row. The input is sorted top-down, so
            /// each row's first cell is its topmost text and rows come out top-down. Cells within
            /// each row are then sorted by X.
            /// </summary>
            private static List<List<TableTextCell>> GroupRows(List<TableTextCell> cells, double tolerance)
            {
                var rows = new List<List<TableTextCell>>();
                foreach (var cell in cells)
                {
                    var row = rows.FirstOrDefault(item =>
                        Math.Abs(item[0].Position.Y - cell.Position.Y) <= tolerance);
                    if (row == null)
                    {
                        row = new List<TableTextCell>();
                        rows.Add(row);
                    }

                    row.Add(cell);
                }

                foreach (var row in rows)
                {
                    row.Sort((a, b) => a.Position.X.CompareTo(b.Position.X));
                }

                return rows;
            }

            /// <summary>
            /// Locates header texts for number, size, width and height anywhere in the rows. Column
            /// anchors are the header insertion X values, with -1 for a missing header. DataStartY
            /// is the lowest header Y minus max(35 % of the row step, 40). ColumnTolerance is
            /// max(1.6 × step, 220); a step of 400 gives a tolerance of 640 and puts data start 140
            /// below the lowest header. Returns null when the number header is missing, or the size
            /// header is missing and width or height is too.
            /// </summary>
            private static TableColumnAnchors DetectAnchors(List<List<TableTextCell>> rows)
            {
                var numberHeader = FindHeaderCell(rows, "设计编号", "门窗编号", "窗编号", "编号", "图号");
                var sizeHeader = FindHeaderCell(rows, "洞口尺寸", "尺寸", "规格");
                var widthHeader = FindHeaderCell(rows, "洞口宽", "宽度", "宽(mm)", "宽");
                var heightHeader = FindHeaderCell(rows, "洞口高", "高度", "高(mm)", "高");
                if (numberHeader == null || ((widthHeader == null || heightHeader == null) && sizeHeader == null))
                {
                    UiPanelDiagnosticLogService.Write(
                        "SmartWindow DetectAnchors failed. numberHeader=" + (numberHeader?.Text ?? "<null>") +
                        ", sizeHeader=" + (sizeHeader?.Text ?? "<null>") +
                        ", widthHeader=" + (widthHeader?.Text ?? "<null>") +
                        ", heightHeader=" + (heightHeader?.Text ?? "<null>"));
                    return null;
                }

                var headerYs = new List<double>
                {
                    numberHeader.Position.Y
                };
                if (widthHeader != null)
                {
                    headerYs.Add(widthHeader.Position.Y);
                }

                if (heightHeader != null)
                {
                    headerYs.Add(heightHeader.Position.Y);
                }

                if (sizeHeader != null)
                {
                    headerYs.Add(sizeHeader.Position.Y);
                }

                var rowStep = EstimateRowStep(rows);

                return new TableColumnAnchors
                {
                    NumberX = numberHeader.Position.X,
                    WidthX = widthHeader?.Position.X ?? -1,
                    HeightX = heightHeader?.Position.X ?? -1,
                    SizeX = sizeHeader?.Position.X ?? -1,
                    ColumnTolerance = Math.Max(Math.Max(rowStep * 1.6, 220), 120),
                    DataStartY = headerYs.Min() - Math.Max(rowStep * 0.35, 40)
                };
            }

            /// <summary>
            /// Exact match over all keywords first, then substring match, scanning cells in row
            /// order (top-down, then left to right).
            /// </summary>
            private static TableTextCell FindHeaderCell(List<List<TableTextCell>> rows, params string[] keywords)
            {
                var allCells = rows.SelectMany(row => row).ToList();
                foreach (var keyword in keywords ?? Array.Empty<string>())
                {
                    var exact = allCells.FirstOrDefault(cell =>
                        string.Equals(NormalizeCellText(cell.Text), keyword, StringComparison.OrdinalIgnoreCase));
                    if (exact != null)
                    {
                        return exact;
                    }
                }

                foreach (var keyword in keywords ?? Array.Empty<string>())
                {
                    var contains = allCells.FirstOrDefault(cell => ContainsAny(cell.Text, keyword));
                    if (contains != null)
                    {
                        return contains;
                    }
                }

                return null;
            }

            /// <summary>
            /// Uses each row's top Y, sorts descending and collects gaps over 1 unit, then returns
            /// the middle gap of the sorted list (the upper of the two middles for an even count).
            /// Gaps 300, 400, 450, 900 give index 2, so 450. With no gaps it returns 120.
            /// </summary>
            private static double EstimateRowStep(List<List<TableTextCell>> rows)
            {
                var rowYs = rows
                    .Select(row => row.Max(cell => cell.Position.Y))
                    .OrderByDescending(y => y)
                    .ToList();
                var deltas = new List<double>();
                for (var i = 1; i < rowYs.Count; i++)
                {
                    var delta = rowYs[i - 1] - rowYs[i];
                    if (delta > 1)
                    {
                        deltas.Add(delta);
                    }
                }

                if (deltas.Count == 0)
                {
                    return 120;
                }

                deltas.Sort();
                var mid = deltas.Count / 2;
                return deltas[mid];
            }

            /// <summary>
            /// The number cell is the window-number text nearest the number anchor within the
            /// tolerance. Size comes first from a parseable cell near the size anchor, then from
            /// in-range numbers near the width and height anchors for values still 0 or less. Both
            /// dimensions must be 300 to 10000. IsChecked is not set, so the initializer leaves it
            /// true.
            /// </summary>
            private static bool TryParseFixedFormatRow(
                List<TableTextCell> row,
                TableColumnAnchors anchors,
                out SmartWindowItem item)
            {
                item = null;
                if (row == null || row.Count == 0 || anchors == null)
                {
                    return false;
                }

                var sortedRow = row.OrderBy(cell => cell.Position.X).ToList();
                var numberCell = FindNearestColumnCell(
                    sortedRow,
                    anchors.NumberX,
                    anchors.ColumnTolerance,
                    cell => IsWindowNoText(cell.Text));
                if (numberCell == null)
                {
                    return false;
                }

                var width = 0d;
                var height = 0d;
                var sizeCell = FindNearestColumnCell(
                    sortedRow,
                    anchors.SizeX,
                    anchors.ColumnTolerance,
                    cell => TryParseSize(cell.Text, out _, out _));
                if (sizeCell != null)
                {
                    TryParseSize(sizeCell.Text, out width, out height);
                }

                if (width <= 0 && anchors.WidthX >= 0)
                {
                    var widthCell = FindNearestColumnCell(
                        sortedRow,
                        anchors.WidthX,
                        anchors.ColumnTolerance,
                        cell => IsReasonableDimension(ParseNumber(cell.Text)));
                    width = widthCell == null ? 0 : ParseNumber(widthCell.Text);
                }

                if (height <= 0 && anchors.HeightX >= 0)
                {
                    var heightCell = FindNearestColumnCell(
                        sortedRow,
                        anchors.HeightX,
                        anchors.ColumnTolerance,
                        cell => IsReasonableDimension(ParseNumber(cell.Text)));
                    height = heightCell == null ? 0 : ParseNumber(heightCell.Text);
                }

                if (!IsReasonableDimension(width) || !IsReasonableDimension(height))
                {
                    return false;
                }

                var winNo = NormalizeWinNo(numberCell.Text);
                if (string.IsNullOrWhiteSpace(winNo))
                {
                    return false;
                }

                item = new SmartWindowItem
                {
                    WinNo = winNo,
                    HoleW = width,
                    HoleH = height,
                    WindowStyle = InferWindowStyleByNo(winNo),
                    OpenMode = "平开",
                    HasTransom = "否",
                    UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                return true;
            }

            /// <summary>
            /// A negative target X is treated as "column not present" and returns null. Among cells
            /// passing the predicate and within the tolerance, the one with the smallest X distance
            /// wins, the leftmost on ties because the input is sorted by X.
            /// </summary>
            private static TableTextCell FindNearestColumnCell(
                List<TableTextCell> cells,
                double targetX,
                double tolerance,
                Func<TableTextCell, bool> predicate)
            {
                if (targetX < 0)
                {
                    return null;
                }

                return (cells ?? new List<TableTextCell>())
                    .Where(cell => predicate(cell) && Math.Abs(cell.Position.X - targetX) <= tolerance)
                    .OrderBy(cell => Math.Abs(cell.Position.X - targetX))
                    .FirstOrDefault();
            }

            /// <summary>
            /// True only when the text yields a normalized number, that number is not a header word
            /// or a size, and the bounded pattern matches it. For "C1500X2100" the compact pattern
            /// captures the whole string, but "1500X2100" parses as a size, so it is rejected.
            /// </summary>
            private static bool IsWindowNoText(string text)
            {
                var winNo = NormalizeWinNo(text);
                if (string.IsNullOrWhiteSpace(winNo))
                {
                    return false;
                }

                if (ContainsAny(winNo, "设计编号", "门窗编号", "窗编号", "编号", "图号"))
                {
                    return false;
                }

                if (TryParseSize(winNo, out _, out _))
                {
                    return false;
                }

                return WindowNumberRegex.IsMatch(winNo);
            }

            /// <summary>
            /// Substring test, ignoring case, against the CR/LF-stripped text; blank keywords are
            /// skipped and null text only matches nothing.
            /// </summary>
            private static bool ContainsAny(string text, params string[] keywords)
            {
                var normalized = NormalizeCellText(text);
                foreach (var keyword in keywords ?? Array.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(keyword))
                    {
                        continue;
                    }

                    if (normalized.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Inclusive range 300 to 10000: 250 is rejected and 10000 is accepted.
            /// </summary>
            private static bool IsReasonableDimension(double value)
            {
                return value >= 300 && value <= 10000;
            }

            /// <summary>
            /// Uses the word-bounded pattern on the raw text and then normalizes the first match;
            /// returns empty when no match.
            /// </summary>
            private static string FindWinNo(string text)
            {
                var normalized = NormalizeCellText(text);
                var match = WindowNumberRegex.Match(normalized);
                return match.Success ? NormalizeWinNo(match.Value) : string.Empty;
            }

            /// <summary>
            /// Case-insensitive dictionary where later items replace earlier ones, then sorted by
            /// number; the spelling kept is that of the first occurrence's key.
            /// </summary>
            private static List<SmartWindowItem> MergeSameWinNo(List<SmartWindowItem> items)
            {
                var map = new Dictionary<string, SmartWindowItem>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items ?? new List<SmartWindowItem>())
                {
                    if (string.IsNullOrWhiteSpace(item.WinNo))
                    {
                        continue;
                    }

                    map[item.WinNo] = item;
                }

                return map.Values
                    .OrderBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            /// <summary>
            /// Takes the first size pattern in the CR/LF-stripped text; both values must be
            /// positive. "洞口 1500×2100 mm" gives 1500 and 2100, and "0x2100" fails because width is
            /// 0.
            /// </summary>
            private static bool TryParseSize(string text, out double width, out double height)
            {
                width = 0;
                height = 0;
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }

                var normalized = NormalizeCellText(text);
                var match = WindowSizeRegex.Match(normalized);
                if (!match.Success)
                {
                    return false;
                }

                width = ParseNumber(match.Groups[1].Value);
                height = ParseNumber(match.Groups[2].Value);
                return width > 0 && height > 0;
            }

            /// <summary>
            /// Keeps only digits and dots before parsing with the invariant culture: "1,500" gives
            /// 1500, "-300" gives 300, "C1521" gives 1521, and "1.5.0" fails to parse and gives 0.
            /// </summary>
            private static double ParseNumber(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return 0;
                }

                var filtered = new string(text.Where(ch => char.IsDigit(ch) || ch == '.').ToArray());
                return double.TryParse(
                    filtered,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value)
                    ? value
                    : 0;
            }

            /// <summary>
            /// Upper-cases, turns em dashes and full-width hyphens into '-', removes all whitespace
            /// and returns the first compact match; "c - 1521a" becomes "C-1521A". Text without a
            /// FM, M or C prefix followed by digits gives an empty string.
            /// </summary>
            private static string NormalizeWinNo(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return string.Empty;
                }

                var upper = NormalizeCellText(text).ToUpperInvariant();
                upper = upper.Replace("—", "-").Replace("－", "-");
                upper = Regex.Replace(upper, @"\s+", string.Empty);
                var match = CompactWindowNumberRegex.Match(upper);
                if (!match.Success)
                {
                    return string.Empty;
                }

                return Regex.Replace(match.Value.ToUpperInvariant(), @"\s+", string.Empty);
            }

            /// <summary>
            /// Only strips CR and LF and trims; other inline text formatting is left in place.
            /// </summary>
            private static string NormalizeCellText(string text)
            {
                return string.IsNullOrWhiteSpace(text)
                    ? string.Empty
                    : text.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
            }

            /// <summary>
            /// Text is normalized on construction, so every consumer sees trimmed single-line text.
            /// </summary>
            private sealed class TableTextCell
            {
                public TableTextCell(string text, Point3d position, double textHeight)
                {
                    Text = NormalizeCellText(text);
                    Position = position;
                    TextHeight = textHeight;
                }

                public string Text { get; }

                public Point3d Position { get; }

                public double TextHeight { get; }
            }

            /// <summary>
            /// FixedCoordinate is the constant axis (Y for horizontal, X for vertical) and
            /// Start/EndCoordinate run along the other axis with start not greater than end. StartX
            /// to EndY repeat the same extent in plain X and Y for coordinate clustering.
            /// </summary>
            private sealed class GridSegment
            {
                public bool IsHorizontal { get; set; }

                public bool IsVertical { get; set; }

                public double FixedCoordinate { get; set; }

                public double StartCoordinate { get; set; }

                public double EndCoordinate { get; set; }

                public double StartX { get; set; }

                public double StartY { get; set; }

                public double EndX { get; set; }

                public double EndY { get; set; }

                /// <summary>
                /// For vertical segments this is the Y extent; a segment flagged neither way would
                /// also fall into that branch.
                /// </summary>
                public double Length => IsHorizontal
                    ? Math.Abs(EndX - StartX)
                    : Math.Abs(EndY - StartY);

                /// <summary>
                /// Endpoint order is normalized and the slight Y difference of a near-horizontal
                /// line is averaged into one Y.
                /// </summary>
                public static GridSegment CreateHorizontal(Point3d start, Point3d end)
                {
                    var left = Math.Min(start.X, end.X);
                    var right = Math.Max(start.X, end.X);
                    var y = (start.Y + end.Y) * 0.5;
                    return new GridSegment
                    {
                        IsHorizontal = true,
                        FixedCoordinate = y,
                        StartCoordinate = left,
                        EndCoordinate = right,
                        StartX = left,
                        EndX = right,
                        StartY = y,
                        EndY = y
                    };
                }

                public static GridSegment CreateVertical(Point3d start, Point3d end)
                {
                    var bottom = Math.Min(start.Y, end.Y);
                    var top = Math.Max(start.Y, end.Y);
                    var x = (start.X + end.X) * 0.5;
                    return new GridSegment
                    {
                        IsVertical = true,
                        FixedCoordinate = x,
                        StartCoordinate = bottom,
                        EndCoordinate = top,
                        StartX = x,
                        EndX = x,
                        StartY = bottom,
                        EndY = top
                    };
                }
            }

            /// <summary>
            /// RowIndex and ColumnIndex are positions in the clustered row and column line lists,
            /// not consecutive counters.
            /// </summary>
            private sealed class GridTableCell
            {
                public int RowIndex { get; set; }

                public int ColumnIndex { get; set; }

                public double Left { get; set; }

                public double Right { get; set; }

                public double Top { get; set; }

                public double Bottom { get; set; }

                public string Text { get; set; }
            }

            /// <summary>
            /// An X anchor of -1 marks a header that was not found.
            /// </summary>
            private sealed class TableColumnAnchors
            {
                public double NumberX { get; set; }

                public double WidthX { get; set; }

                public double HeightX { get; set; }

                public double SizeX { get; set; }

                public double ColumnTolerance { get; set; }

                public double DataStartY { get; set; }
            }

            /// <summary>
            /// Checks the whole number for the digits 4, 3 and 2 in that order: "C2432" gives 四开,
            /// "C1521" gives 双开, and "C1815" has none of them and gives 单开.
            /// </summary>
            private static string InferWindowStyleByNo(string winNo)
            {
                var text = (winNo ?? string.Empty).ToUpperInvariant();
                if (text.Contains("4"))
                {
                    return "四开";
                }

                if (text.Contains("3"))
                {
                    return "三开";
                }

                if (text.Contains("2"))
                {
                    return "双开";
                }

                return "单开";
            }

            /// <summary>
            /// Returns null when the block table cannot be opened as a BlockTable.
            /// </summary>
            private static BlockTableRecord GetModelSpace(Transaction transaction, Database database)
            {
                var blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (blockTable == null)
                {
                    return null;
                }

                return transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
            }
        }

        /// <summary>
        /// Draws records as cards in a page grid of CardsPerRow columns and RowsPerPage rows. Pages
        /// stack downward from the base point, each with a title band and an info band. Each card
        /// holds a number and size table at the bottom and a 1:1 window elevation with aligned
        /// dimensions above it. Layers and the dimension style are created on demand inside the
        /// caller's transaction.
        /// </summary>
        private static class SmartWindowRenderer
        {
            /// <summary>
            /// Summary returned by CalculateLayoutResult for reporting and for the next insertion
            /// point.
            /// </summary>
            public sealed class InsertLayoutResult
            {
                public InsertLayoutResult(int count, int totalPages, double totalWidth, double totalHeight, Point3d nextBasePoint)
                {
                    Count = count;
                    TotalPages = totalPages;
                    TotalWidth = totalWidth;
                    TotalHeight = totalHeight;
                    NextBasePoint = nextBasePoint;
                }

                public int Count { get; }

                public int TotalPages { get; }

                public double TotalWidth { get; }

                public double TotalHeight { get; }

                public Point3d NextBasePoint { get; }
            }

            /// <summary>
            /// Outline (Draw*) equals the hole size; Inner* is the outline inset by the frame
            /// thickness. SashTop is the top of the leaf area, below the transom bar when there is
            /// one. HoleSegmentXs and VerticalSegmentYs are the boundaries used for chained
            /// dimensions.
            /// </summary>
            private sealed class WindowElevationGeometry
            {
                public WindowElevationGeometry(
                    double drawLeft,
                    double drawBottom,
                    double drawRight,
                    double drawTop,
                    double innerLeft,
                    double innerBottom,
                    double innerRight,
                    double innerTop,
                    double sashTop,
                    double frameThickness,
                    bool hasTransom,
                    double transomSplitY,
                    List<double> holeSegmentXs,
                    List<double> verticalSegmentYs)
                {
                    DrawLeft = drawLeft;
                    DrawBottom = drawBottom;
                    DrawRight = drawRight;
                    DrawTop = drawTop;
                    InnerLeft = innerLeft;
                    InnerBottom = innerBottom;
                    InnerRight = innerRight;
                    InnerTop = innerTop;
                    SashTop = sashTop;
                    FrameThickness = frameThickness;
                    HasTransom = hasTransom;
                    TransomSplitY = transomSplitY;
                    HoleSegmentXs = holeSegmentXs ?? new List<double>();
                    VerticalSegmentYs = verticalSegmentYs ?? new List<double>();
                }

                public double DrawLeft { get; }

                public double DrawBottom { get; }

                public double DrawRight { get; }

                public double DrawTop { get; }

                public double InnerLeft { get; }

                public double InnerBottom { get; }

                public double InnerRight { get; }

                public double InnerTop { get; }

                public double SashTop { get; }

                public double FrameThickness { get; }

                public bool HasTransom { get; }

                public double TransomSplitY { get; }

                public List<double> HoleSegmentXs { get; }

                public List<double> VerticalSegmentYs { get; }
            }

            /// <summary>
            /// Layer names used for every drawn entity; EnsureLayer creates them when absent.
            /// </summary>
            private const string OutlineLayerName = "jz-绔嬮潰";
            private const string TableLayerName = "jz-详图表格";
            private const string DimLayerName = "jz-门窗标注";
            private const string DimStyleName = "BRIBEVO_WINDOW_DIM_1_50";
            private const string PreferredDimTextStyleName = "A-DIM_T3";
            private const string PreferredDimArrowName = "ArchTick";
            /// <summary>
            /// AutoCAD Color Index values; entities get these colors explicitly rather than by
            /// layer.
            /// </summary>
            private const short OutlineColor = 142;
            private const short TableColor = 2;
            private const short TableTextColor = 7;
            private const short DimLayerColor = 3;
            /// <summary>
            /// Lengths below are drawing units. ProfileThickness caps the frame thickness, and
            /// InfoRowHeight is each of the two info rows under the elevation.
            /// </summary>
            private const double ProfileThickness = 50;
            private const double InfoRowHeight = 420;
            private const double CardMinWidth = 4200;
            private const double CardMinHeight = 6040;
            private const double Padding = 500;
            private const double DetailGap = 800;
            private const double FormalDetailPaddingRatio = 0.08;
            private const double FormalDetailMinPadding = 650;
            private const double FormalDetailMaxPadding = 1100;
            private const double MaxRowWidth = 32000;
            private const double TextHeight = 180;
            /// <summary>
            /// Together with RowsPerPage this gives 12 cards per page; CalculateLayoutResult
            /// repeats that capacity as the literal 12, so both must change together.
            /// </summary>
            private const int CardsPerRow = 3;
            private const double PageTitleHeight = 1120;
            private const double PageTitleGap = 180;
            private const double PageCellGap = 0;
            private const int RowsPerPage = 4;
            private const double PageSectionGap = 1600;
            /// <summary>
            /// Vertical space left between the lowest drawn card and the next suggested base point.
            /// </summary>
            private const double NextInsertGap = 1800;

            /// <summary>
            /// The inner offsets place chained segment dimensions; the outer offsets place the
            /// overall width and height dimensions further out.
            /// </summary>
            private const double HorizontalInnerDimOffset = 240;
            private const double HorizontalOuterDimOffset = 560;
            private const double VerticalInnerDimOffset = 240;
            private const double VerticalOuterDimOffset = 560;

            /// <summary>
            /// Draws all items into the current space (model or the active layout) in one
            /// transaction, in the order given. All cards share one size: the largest required
            /// width and height over all items. Returns the number of cards drawn, which equals the
            /// item count, or 0 without an active document or writable current space.
            /// </summary>
            public static int InsertDetails(List<SmartWindowItem> items, Point3d basePoint)
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return 0;
                }

                var totalInserted = 0;
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    EnsureLayer(document.Database, transaction, OutlineLayerName, OutlineColor);
                    EnsureLayer(document.Database, transaction, TableLayerName, TableColor);
                    EnsureLayer(document.Database, transaction, DimLayerName, DimLayerColor);
                    EnsureDimensionStyle(document.Database, transaction);
                    // Card width is max(4200, hole width + 2200) over all items: widths 1500 and
                    // 2400 give max(4200, 4600) = 4600.
                    var cardWidth = items.Count == 0
                        ? CardMinWidth
                        : items.Max(GetRequiredCardWidth);
                    var cardHeight = items.Count == 0
                        ? CardMinHeight
                        : items.Max(GetRequiredCardHeight);
                    var pageItems = new List<SmartWindowItem>(items);

                    var pageCapacity = CardsPerRow * RowsPerPage;
                    // 14 items give ceil(14 / 12) = 2 pages; an empty list still gives one page of
                    // headers and an empty one-row grid.
                    var totalPages = Math.Max(1, (int)Math.Ceiling(pageItems.Count / (double)pageCapacity));
                    // The page pitch always assumes RowsPerPage rows, so pages keep a uniform
                    // spacing even when the last one is partly filled.
                    var pageBlockHeight = GetPageBlockHeight(cardHeight);
                    var generatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    for (var pageIndex = 0; pageIndex < totalPages; pageIndex++)
                    {
                        var pageRows = pageItems
                            .Skip(pageIndex * pageCapacity)
                            .Take(pageCapacity)
                            .ToList();
                        var currentRows = Math.Max(1, (int)Math.Ceiling(pageRows.Count / (double)CardsPerRow));
                        // With card height 6040 the page block is 1120 + 180 + 4 × 6040 = 25460,
                        // so page 2 starts 25460 + 1600 = 27060 below the base point.
                        var pageTop = basePoint.Y - pageIndex * (pageBlockHeight + PageSectionGap);
                        var pageGridTop = pageTop - PageTitleHeight - PageTitleGap;

                        DrawPageHeader(modelSpace, transaction, basePoint.X, pageTop, cardWidth, "门窗立面详图");
                        DrawPageHeaderInfo(modelSpace, transaction, basePoint.X, pageTop, cardWidth, pageItems.Count,
                            currentRows, pageIndex + 1, totalPages, generatedAt);
                        DrawPageGrid(modelSpace, transaction, basePoint.X, pageGridTop, cardWidth, cardHeight, currentRows);

                        for (var rowPosition = 0; rowPosition < pageRows.Count; rowPosition++)
                        {
                            var item = pageRows[rowPosition];
                            var localRowIndex = rowPosition / CardsPerRow;
                            var columnIndex = rowPosition % CardsPerRow;
                            // Cards in a partial row are centered by shifting the start column:
                            // one card goes to column 1 and two cards start at column 0.
                            var rowSlots = Math.Min(CardsPerRow, pageRows.Count - localRowIndex * CardsPerRow);
                            var startColumn = GetRowStartColumn(rowSlots);
                            var cardLeft = basePoint.X + (startColumn + columnIndex) * (cardWidth + PageCellGap);
                            var cardTop = pageGridTop - localRowIndex * (cardHeight + PageCellGap);
                            DrawCardFormal(modelSpace, transaction, item, cardLeft, cardTop, cardWidth, cardHeight);
                            totalInserted++;
                        }
                    }

                    transaction.Commit();
                }

                return totalInserted;
            }

            /// <summary>
            /// Repeats InsertDetails' page geometry without drawing, to find the lowest grid bottom
            /// over all pages. With 5 items and card height 6040, there is one page of 2 rows. The
            /// grid top is 1300 below the base and its bottom 1300 + 12080 = 13380 below, so
            /// TotalHeight is 13380 and the next point is 1800 lower at 15180. A non-negative
            /// countOverride replaces the item count in the result.
            /// </summary>
            public static InsertLayoutResult CalculateLayoutResult(List<SmartWindowItem> items, Point3d basePoint, int countOverride)
            {
                var source = items ?? new List<SmartWindowItem>();
                var cardWidth = source.Count == 0
                    ? CardMinWidth
                    : source.Max(GetRequiredCardWidth);
                var cardHeight = source.Count == 0
                    ? CardMinHeight
                    : source.Max(GetRequiredCardHeight);
                var pageCapacity = 12;
                var totalPages = Math.Max(1, (int)Math.Ceiling(source.Count / (double)pageCapacity));
                var pageBlockHeight = GetPageBlockHeight(cardHeight);
                var lastTop = basePoint.Y;
                for (int page = 0; page < totalPages; page++)
                {
                    // This value is the number of items on the page; it is turned into a row count
                    // on the next line.
                    var currentRows = Math.Min(pageCapacity, Math.Max(0, source.Count - page * pageCapacity));
                    var localRows = Math.Max(1, (int)Math.Ceiling(currentRows / (double)CardsPerRow));
                    var pageTop = basePoint.Y - page * (pageBlockHeight + PageSectionGap);
                    var gridTop = pageTop - PageTitleHeight - PageTitleGap;
                    var blockBottom = gridTop - (cardHeight * localRows) - (PageCellGap * Math.Max(0, localRows - 1));
                    lastTop = Math.Min(lastTop, blockBottom);
                }

                return new InsertLayoutResult(
                    countOverride >= 0 ? countOverride : source.Count,
                    totalPages,
                    GetPageTotalWidth(cardWidth),
                    basePoint.Y - lastTop,
                    new Point3d(basePoint.X, lastTop - NextInsertGap, 0d));
            }

            /// <summary>
            /// Draws the title band as a rectangle PageTitleHeight tall across all columns, plus a
            /// separator 560 below its top, with the title centered in the upper part at height
            /// 270.
            /// </summary>
            private static void DrawPageHeader(
                BlockTableRecord space,
                Transaction transaction,
                double left,
                double top,
                double cardWidth,
                string title)
            {
                var totalWidth = cardWidth * CardsPerRow + PageCellGap;
                var bottom = top - PageTitleHeight;
                DrawRectangle(space, transaction, left, bottom, left + totalWidth, top, TableLayerName, TableColor);

                var infoBottom = top - 560;
                DrawLine(space, transaction, new Point3d(left, infoBottom, 0), new Point3d(left + totalWidth, infoBottom, 0), TableLayerName, TableColor);
                AddCenteredText(space, transaction, title, left + totalWidth * 0.5, infoBottom + (top - infoBottom) * 0.5, 270, TableLayerName, TableTextColor);
            }

            /// <summary>
            /// Splits the lower part of the title band into four equal columns with three dividers.
            /// It centers one label at 1/8, 3/8, 5/8 and 7/8 of the width, showing the item count,
            /// CardsPerRow, the row count and the generatedAt string.
            /// </summary>
            private static void DrawPageHeaderInfo(
                BlockTableRecord space,
                Transaction transaction,
                double left,
                double top,
                double cardWidth,
                int itemCount,
                int rowCount,
                string generatedAt)
            {
                var totalWidth = cardWidth * CardsPerRow + PageCellGap;
                var bottom = top - PageTitleHeight;
                var separatorY = top - 560;
                var columnHeight = separatorY - bottom;
                for (var i = 1; i < 4; i++)
                {
                    var x = left + totalWidth * i / 4.0;
                    DrawLine(space, transaction, new Point3d(x, bottom, 0), new Point3d(x, separatorY, 0), TableLayerName, TableColor);
                }

                AddCenteredText(space, transaction, "鎬绘暟 " + itemCount,
                    left + totalWidth * 0.125, bottom + columnHeight * 0.5, 180, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "鍒楁暟 " + CardsPerRow,
                    left + totalWidth * 0.375, bottom + columnHeight * 0.5, 180, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "琛屾暟 " + rowCount,
                    left + totalWidth * 0.625, bottom + columnHeight * 0.5, 180, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "鐢熸垚 " + generatedAt,
                    left + totalWidth * 0.875, bottom + columnHeight * 0.5, 180, TableLayerName, TableTextColor);
            }

            /// <summary>
            /// Prefixes the timestamp with "page/total", for example "2/3  " followed by the
            /// timestamp, and passes it as the fourth column's text.
            /// </summary>
            private static void DrawPageHeaderInfo(
                BlockTableRecord space,
                Transaction transaction,
                double left,
                double top,
                double cardWidth,
                int itemCount,
                int rowCount,
                int pageNumber,
                int totalPages,
                string generatedAt)
            {
                var pageInfo = pageNumber + "/" + totalPages + "  " + generatedAt;
                DrawPageHeaderInfo(space, transaction, left, top, cardWidth, itemCount, rowCount, pageInfo);
            }

            /// <summary>
            /// Frames the card area for the given row count and draws the inner column and row
            /// dividers. With PageCellGap 0, cards share edges with the grid lines. All CardsPerRow
            /// columns are drawn even when a row holds fewer cards.
            /// </summary>
            private static void DrawPageGrid(
                BlockTableRecord space,
                Transaction transaction,
                double left,
                double top,
                double cardWidth,
                double cardHeight,
                int rowCount)
            {
                var totalWidth = cardWidth * CardsPerRow + PageCellGap;
                var totalHeight = cardHeight * rowCount + PageCellGap * Math.Max(0, rowCount - 1);
                var right = left + totalWidth;
                var bottom = top - totalHeight;

                DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);

                for (var i = 1; i < CardsPerRow; i++)
                {
                    var x = left + cardWidth * i + PageCellGap * i;
                    DrawLine(space, transaction, new Point3d(x, bottom, 0), new Point3d(x, top, 0), TableLayerName, TableColor);
                }

                for (var i = 1; i < rowCount; i++)
                {
                    var y = top - cardHeight * i - PageCellGap * i;
                    DrawLine(space, transaction, new Point3d(left, y, 0), new Point3d(right, y, 0), TableLayerName, TableColor);
                }
            }

            /// <summary>
            /// Draws the card frame and an 840-unit info area at the bottom, split into two
            /// 420-unit rows and a 920-unit label column. Labels sit at +630 and +210, the centers
            /// of the two rows, and values are shrunk to fit. The elevation area above is inset by
            /// GetFormalDetailPadding; a 4200 × 6040 card gives min side × 0.08 = 336, raised to
            /// 650.
            /// </summary>
            private static void DrawCardFormal(
                BlockTableRecord space,
                Transaction transaction,
                SmartWindowItem item,
                double left,
                double top,
                double cardWidth,
                double cardHeight)
            {
                var right = left + cardWidth;
                var bottom = top - cardHeight;
                var infoRowBottomY = bottom + 840;
                var infoSplitX = left + 920;

                DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);
                DrawLine(space, transaction, new Point3d(left, infoRowBottomY, 0), new Point3d(right, infoRowBottomY, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new Point3d(left, bottom + InfoRowHeight, 0), new Point3d(right, bottom + InfoRowHeight, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new Point3d(infoSplitX, bottom, 0), new Point3d(infoSplitX, infoRowBottomY, 0), TableLayerName, TableColor);

                AddCenteredText(space, transaction, "门窗编号", Mid(left, infoSplitX), bottom + 630, 180, TableLayerName, TableTextColor);
                AddCenteredCellText(space, transaction, item.WinNo, infoSplitX, right, bottom + 630, 180, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "洞口尺寸", Mid(left, infoSplitX), bottom + 210, 180, TableLayerName, TableTextColor);
                AddCenteredCellText(space, transaction, FormatSize(item), infoSplitX, right, bottom + 210, 180, TableLayerName, TableTextColor);

                var padding = GetFormalDetailPadding(cardWidth, cardHeight);
                var windowLeft = left + padding;
                var windowRight = right - padding;
                var windowBottom = infoRowBottomY + padding;
                var windowTop = top - padding;
                var geometry = DrawWindowElevation(space, transaction, item, windowLeft, windowBottom, windowRight, windowTop);
                DrawWindowDimensions(space, transaction, item, geometry);
            }

            /// <summary>
            /// Produces the same card layout as DrawCardFormal with identical drawing steps.
            /// </summary>
            private static void DrawCard(
                BlockTableRecord space,
                Transaction transaction,
                SmartWindowItem item,
                double left,
                double top,
                double cardWidth,
                double cardHeight)
            {
                var right = left + cardWidth;
                var bottom = top - cardHeight;
                var infoRowBottomY = bottom + 840;
                var infoSplitX = left + 920;

                DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);
                DrawLine(space, transaction, new Point3d(left, infoRowBottomY, 0), new Point3d(right, infoRowBottomY, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new Point3d(left, bottom + InfoRowHeight, 0), new Point3d(right, bottom + InfoRowHeight, 0), TableLayerName, TableColor);
                DrawLine(space, transaction, new Point3d(infoSplitX, bottom, 0), new Point3d(infoSplitX, infoRowBottomY, 0), TableLayerName, TableColor);

                AddCenteredText(space, transaction, "门窗编号", Mid(left, infoSplitX), bottom + 630, 180, TableLayerName, TableTextColor);
                AddCenteredCellText(space, transaction, item.WinNo, infoSplitX, right, bottom + 630, 180, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "洞口尺寸", Mid(left, infoSplitX), bottom + 210, 180, TableLayerName, TableTextColor);
                AddCenteredCellText(space, transaction, FormatSize(item), infoSplitX, right, bottom + 210, 180, TableLayerName, TableTextColor);

                var padding = GetFormalDetailPadding(cardWidth, cardHeight);
                var windowLeft = left + padding;
                var windowRight = right - padding;
                var windowBottom = infoRowBottomY + padding;
                var windowTop = top - padding;
                var geometry = DrawWindowElevation(space, transaction, item, windowLeft, windowBottom, windowRight, windowTop);
                DrawWindowDimensions(space, transaction, item, geometry);
            }

            /// <summary>
            /// Draws the outline and the inner frame, and a transom bar one frame thick above the
            /// sash top when there is a transom. It then draws leaves left to right with a mullion
            /// rectangle after each leaf except the last. The last leaf ends at InnerRight to
            /// absorb rounding. For an inner width of 1400, 2 leaves and a frame of 50, the usable
            /// width 1350 gives 675 per leaf, and the second leaf starts 725 from the inner left.
            /// </summary>
            private static WindowElevationGeometry DrawWindowElevation(
                BlockTableRecord space,
                Transaction transaction,
                SmartWindowItem item,
                double left,
                double bottom,
                double right,
                double top)
            {
                var geometry = CreateWindowElevationGeometry(item, left, bottom, right, top);

                DrawRectangle(space, transaction, geometry.DrawLeft, geometry.DrawBottom, geometry.DrawRight, geometry.DrawTop, OutlineLayerName, OutlineColor);
                DrawRectangle(space, transaction, geometry.InnerLeft, geometry.InnerBottom, geometry.InnerRight, geometry.InnerTop, OutlineLayerName, OutlineColor);

                if (geometry.HasTransom)
                {
                    DrawRectangle(
                        space,
                        transaction,
                        geometry.InnerLeft,
                        geometry.SashTop,
                        geometry.InnerRight,
                        geometry.SashTop + geometry.FrameThickness,
                        OutlineLayerName,
                        OutlineColor);
                }

                var leafCount = GetLeafCount(item.WindowStyle);
                // Mullions take (leafCount - 1) × frame thickness out of the inner width before it
                // is shared among the leaves; the result is never negative.
                var leafWidths = ResolveLeafWidths(item, leafCount, Math.Max(geometry.InnerRight - geometry.InnerLeft - ((leafCount - 1) * geometry.FrameThickness), 0));
                var currentLeft = geometry.InnerLeft;

                for (var i = 0; i < leafCount; i++)
                {
                    var sashLeft = currentLeft;
                    var sashRight = i == leafCount - 1
                        ? geometry.InnerRight
                        : sashLeft + leafWidths[i];
                    if (i < leafCount - 1)
                    {
                        var mullionLeft = sashRight;
                        DrawRectangle(
                            space,
                            transaction,
                            mullionLeft,
                            geometry.InnerBottom,
                            mullionLeft + geometry.FrameThickness,
                            geometry.SashTop,
                            OutlineLayerName,
                            OutlineColor);
                    }

                    DrawSash(space, transaction, item.OpenMode,
                        sashLeft,
                        geometry.InnerBottom,
                        sashRight,
                        geometry.SashTop,
                        i,
                        geometry.FrameThickness);
                    currentLeft = sashRight + geometry.FrameThickness;
                }

                return geometry;
            }

            /// <summary>
            /// The outline is the hole size at 1:1, centered in the available box and not scaled.
            /// GetRequiredCardWidth and GetRequiredCardHeight reserve hole + 2200 (plus 840 for
            /// height), which covers the 840 info area and at most 1100 padding per side, so the
            /// outline fits its box. Sizes below 1 are raised to 1.
            /// </summary>
            private static WindowElevationGeometry CreateWindowElevationGeometry(
                SmartWindowItem item,
                double left,
                double bottom,
                double right,
                double top)
            {
                var availableWidth = Math.Max(right - left, 1);
                var availableHeight = Math.Max(top - bottom, 1);
                var holeWidth = Math.Max(item.HoleW, 1);
                var holeHeight = Math.Max(item.HoleH, 1);
                var outlineWidth = holeWidth;
                var outlineHeight = holeHeight;
                var outlineLeft = left + (availableWidth - outlineWidth) * 0.5;
                var outlineBottom = bottom + (availableHeight - outlineHeight) * 0.5;
                var outlineRight = outlineLeft + outlineWidth;
                var outlineTop = outlineBottom + outlineHeight;
                // Frame thickness is a quarter of a sixteenth... more precisely min(width, height)
                // / 8 clamped to 18 through 50: a 1500 × 2100 hole gives 187.5, capped to 50, and
                // a 120 × 300 hole gives 15, raised to 18.
                var frameThickness = Math.Max(18, Math.Min(ProfileThickness, Math.Min(outlineWidth, outlineHeight) / 8));
                var innerLeft = outlineLeft + frameThickness;
                var innerBottom = outlineBottom + frameThickness;
                var innerRight = outlineRight - frameThickness;
                var innerTop = outlineTop - frameThickness;
                var hasTransom = item.HasTransom == "是";
                var transomHeight = 0d;
                var transomSplitY = outlineTop;
                if (hasTransom)
                {
                    // Without a transom height the default is min(600, 25 % of the inner height);
                    // otherwise TransH is capped at hole height minus two frames. For a 2100 hole
                    // with a 50 frame, the inner height is 2000, so the default is 500 and the
                    // split is 500 below the top.
                    var maxTransomHeight = Math.Max(holeHeight - (frameThickness * 2), 1);
                    transomHeight = item.TransH <= 0
                        ? Math.Min(600, Math.Max((innerTop - innerBottom) * 0.25, 1))
                        : Math.Min(item.TransH, maxTransomHeight);
                    transomSplitY = outlineTop - transomHeight;
                }

                // Leaves stop one frame below the transom split, leaving room for the bar drawn in
                // DrawWindowElevation.
                var sashTop = hasTransom ? transomSplitY - frameThickness : innerTop;
                var leafCount = GetLeafCount(item.WindowStyle);
                // Leaf boundaries for dimensions are shared over the full outline width, not the
                // mullion-reduced inner width used for drawing, so dimension chains add up to the
                // hole width.
                var leafWidths = ResolveLeafWidths(item, leafCount, outlineWidth);
                var holeSegmentXs = new List<double> { outlineLeft };
                var currentHoleX = outlineLeft;
                for (var i = 0; i < leafWidths.Count; i++)
                {
                    currentHoleX += leafWidths[i];
                    holeSegmentXs.Add(i == leafWidths.Count - 1 ? outlineRight : currentHoleX);
                }

                var verticalSegmentYs = new List<double> { outlineBottom };
                // A split dimension is added only when the transom height lies strictly inside the
                // hole.
                if (hasTransom && transomHeight > 0 && transomHeight < holeHeight)
                {
                    verticalSegmentYs.Add(transomSplitY);
                }

                verticalSegmentYs.Add(outlineTop);

                return new WindowElevationGeometry(
                    outlineLeft,
                    outlineBottom,
                    outlineRight,
                    outlineTop,
                    innerLeft,
                    innerBottom,
                    innerRight,
                    innerTop,
                    sashTop,
                    frameThickness,
                    hasTransom,
                    transomSplitY,
                    holeSegmentXs,
                    verticalSegmentYs);
            }

            /// <summary>
            /// Insets the leaf by one frame thickness and skips leaves too small to draw. It then
            /// adds an opening symbol by mode: 推拉 gets two diagonals starting at the horizontal
            /// midpoint, and 上悬 gets a V from both top corners to the bottom middle. Any other mode
            /// gets a chevron whose tip is on the left middle for even indexes and on the right
            /// middle for odd ones, so neighbouring leaves mirror each other.
            /// </summary>
            private static void DrawSash(
                BlockTableRecord space,
                Transaction transaction,
                string openMode,
                double left,
                double bottom,
                double right,
                double top,
                int index,
                double frameThickness)
            {
                var sashLeft = left + frameThickness;
                var sashRight = right - frameThickness;
                var sashBottom = bottom + frameThickness;
                var sashTop = top - frameThickness;
                if (sashRight <= sashLeft || sashTop <= sashBottom)
                {
                    return;
                }

                DrawRectangle(space, transaction, sashLeft, sashBottom, sashRight, sashTop, OutlineLayerName, OutlineColor);

                var mode = NormalizeOpenMode(openMode);
                if (mode == "推拉")
                {
                    var mid = (sashLeft + sashRight) * 0.5;
                    DrawLine(space, transaction, new Point3d(mid, sashBottom, 0), new Point3d(sashRight, sashTop, 0), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new Point3d(mid, sashTop, 0), new Point3d(sashLeft, sashBottom, 0), OutlineLayerName, OutlineColor);
                    return;
                }

                if (mode == "上悬")
                {
                    DrawLine(space, transaction, new Point3d(sashLeft, sashTop, 0), new Point3d((sashLeft + sashRight) * 0.5, sashBottom, 0), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new Point3d(sashRight, sashTop, 0), new Point3d((sashLeft + sashRight) * 0.5, sashBottom, 0), OutlineLayerName, OutlineColor);
                    return;
                }

                var midY = (sashBottom + sashTop) * 0.5;
                if (index % 2 == 0)
                {
                    DrawLine(space, transaction, new Point3d(sashLeft, midY, 0), new Point3d(sashRight, sashTop, 0), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new Point3d(sashLeft, midY, 0), new Point3d(sashRight, sashBottom, 0), OutlineLayerName, OutlineColor);
                }
                else
                {
                    DrawLine(space, transaction, new Point3d(sashRight, midY, 0), new Point3d(sashLeft, sashTop, 0), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new Point3d(sashRight, midY, 0), new Point3d(sashLeft, sashBottom, 0), OutlineLayerName, OutlineColor);
                }
            }

            /// <summary>
            /// Uses the first leafCount configured widths. When any is positive, the leaves with
            /// values share a fraction (leafCount - missing) / leafCount of the width in proportion
            /// to their values, and each missing leaf gets an equal share. For a width of 1350 with
            /// 600, 0 and 300, that gives 900 × 600/900 = 600, 450 and 300. With no positive value
            /// the width is split evenly.
            /// </summary>
            private static List<double> ResolveLeafWidths(SmartWindowItem item, int leafCount, double usableWidth)
            {
                var values = new[]
                {
                    item.Leaf1W,
                    item.Leaf2W,
                    item.Leaf3W,
                    item.Leaf4W
                };

                var sum = values.Take(leafCount).Where(value => value > 0).Sum();
                if (sum > 0)
                {
                    var missing = values.Take(leafCount).Count(value => value <= 0);
                    var filledWidth = usableWidth * (leafCount - missing) / leafCount;
                    return values.Take(leafCount)
                        .Select(value => value > 0 ? filledWidth * (value / sum) : usableWidth / leafCount)
                        .ToList();
                }

                var each = leafCount <= 0 ? usableWidth : usableWidth / leafCount;
                return Enumerable.Range(0, leafCount).Select(_ => each).ToList();
            }

            /// <summary>
            /// Draws the overall height on the outer left offset and the overall width on the outer
            /// bottom offset. Chained segment dimensions on the inner offsets are drawn only when
            /// there is more than one segment: transom and lower part vertically, one segment per
            /// leaf horizontally. Text is overridden with rounded values, taken from the record for
            /// the overall sizes and from geometry for the segments.
            /// </summary>
            private static void DrawWindowDimensions(
                BlockTableRecord space,
                Transaction transaction,
                SmartWindowItem item,
                WindowElevationGeometry geometry)
            {
                if (space == null || transaction == null || item == null || geometry == null)
                {
                    return;
                }

                var verticalOuterX = geometry.DrawLeft - VerticalOuterDimOffset;
                var verticalInnerX = geometry.DrawLeft - VerticalInnerDimOffset;
                var horizontalInnerY = geometry.DrawBottom - HorizontalInnerDimOffset;
                var horizontalOuterY = geometry.DrawBottom - HorizontalOuterDimOffset;

                DrawVerticalDimension(space, transaction, geometry.DrawLeft, verticalOuterX, geometry.DrawBottom, geometry.DrawTop, FormatDimensionValue(item.HoleH));

                if (geometry.VerticalSegmentYs.Count > 2)
                {
                    for (var i = 0; i < geometry.VerticalSegmentYs.Count - 1; i++)
                    {
                        var fromY = geometry.VerticalSegmentYs[i];
                        var toY = geometry.VerticalSegmentYs[i + 1];
                        DrawVerticalDimension(space, transaction, geometry.DrawLeft, verticalInnerX, fromY, toY,
                            FormatDimensionValue(toY - fromY));
                    }
                }

                if (geometry.HoleSegmentXs.Count > 2)
                {
                    for (var i = 0; i < geometry.HoleSegmentXs.Count - 1; i++)
                    {
                        var fromX = geometry.HoleSegmentXs[i];
                        var toX = geometry.HoleSegmentXs[i + 1];
                        DrawHorizontalDimension(space, transaction, fromX, toX, geometry.DrawBottom, horizontalInnerY,
                            FormatDimensionValue(toX - fromX));
                    }
                }

                DrawHorizontalDimension(space, transaction, geometry.DrawLeft, geometry.DrawRight, geometry.DrawBottom, horizontalOuterY,
                    FormatDimensionValue(item.HoleW));
            }

            /// <summary>
            /// Joins a transom part and numbered leaf widths with " / ", for example "亮子450 / 1#700
            /// / 2#800", and returns 按洞口均分 when the record has neither.
            /// </summary>
            private static string BuildLeafSummary(SmartWindowItem item)
            {
                var parts = new List<string>();
                if (item.HasTransom == "是" && item.TransH > 0)
                {
                    parts.Add("亮子" + Math.Round(item.TransH).ToString("0"));
                }

                var widths = new[] { item.Leaf1W, item.Leaf2W, item.Leaf3W, item.Leaf4W };
                for (var i = 0; i < widths.Length; i++)
                {
                    if (widths[i] > 0)
                    {
                        parts.Add((i + 1) + "#" + Math.Round(widths[i]).ToString("0"));
                    }
                }

                if (parts.Count == 0)
                {
                    return "按洞口均分";
                }

                return string.Join(" / ", parts);
            }

            /// <summary>
            /// Delegates to the outer class so drawing and normalization count leaves the same way.
            /// </summary>
            private static int GetLeafCount(string style)
            {
                return GcadCadSmartWindowService.GetLeafCount(style);
            }

            /// <summary>
            /// Rounded width and height joined by a lowercase x, for example "1500x2100".
            /// </summary>
            private static string FormatSize(SmartWindowItem item)
            {
                return Math.Round(item.HoleW).ToString("0") + "x" + Math.Round(item.HoleH).ToString("0");
            }

            /// <summary>
            /// Invariant culture with no decimals, so 1499.6 prints as "1500" on every system
            /// locale.
            /// </summary>
            private static string FormatDimensionValue(double value)
            {
                return Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
            }

            private static double Mid(double left, double right)
            {
                return (left + right) * 0.5;
            }

            /// <summary>
            /// Integer division centers a partial row: 1 card gives (3 - 1) / 2 = 1, and 2 or 3
            /// cards give 0. Counts below 1 are treated as 1.
            /// </summary>
            private static int GetRowStartColumn(int rowItemCount)
            {
                return Math.Max(0, (CardsPerRow - Math.Max(1, rowItemCount)) / 2);
            }

            /// <summary>
            /// Always counts RowsPerPage rows, so it is the fixed vertical pitch between page tops
            /// minus PageSectionGap.
            /// </summary>
            private static double GetPageBlockHeight(double cardHeight)
            {
                return PageTitleHeight + PageTitleGap + (cardHeight * RowsPerPage) + (PageCellGap * Math.Max(0, RowsPerPage - 1));
            }

            private static double GetPageTotalWidth(double cardWidth)
            {
                return cardWidth * CardsPerRow + PageCellGap;
            }

            /// <summary>
            /// Hole width plus 2200 with a floor of 4200: a 1500 hole stays at 4200 and a 2400 hole
            /// needs 4600. A null item counts as a width of 1.
            /// </summary>
            private static double GetRequiredCardWidth(SmartWindowItem item)
            {
                var holeW = Math.Max(item?.HoleW ?? 0, 1);
                return Math.Max(CardMinWidth, holeW + 2200d);
            }

            /// <summary>
            /// Hole height plus 2200 plus the 840 info area, with a floor of 6040: a 3500 hole
            /// gives 6540 and a 2100 hole stays at 6040.
            /// </summary>
            private static double GetRequiredCardHeight(SmartWindowItem item)
            {
                var holeH = Math.Max(item?.HoleH ?? 0, 1);
                return Math.Max(CardMinHeight, holeH + 2200d + 840d);
            }

            /// <summary>
            /// 8 % of the smaller card side clamped to 650 through 1100: a 12000-unit square card
            /// gives 960, and a 20000 square gives 1100.
            /// </summary>
            private static double GetFormalDetailPadding(double cardWidth, double cardHeight)
            {
                var relative = Math.Min(cardWidth, cardHeight) * FormalDetailPaddingRatio;
                return Math.Max(FormalDetailMinPadding, Math.Min(FormalDetailMaxPadding, relative));
            }

            /// <summary>
            /// Adds a closed four-vertex lightweight polyline on the given layer with an explicit
            /// ACI color; the caller's transaction owns it from here.
            /// </summary>
            private static void DrawRectangle(
                BlockTableRecord space,
                Transaction transaction,
                double left,
                double bottom,
                double right,
                double top,
                string layerName,
                short colorIndex)
            {
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new Point2d(left, bottom), 0, 0, 0);
                polyline.AddVertexAt(1, new Point2d(right, bottom), 0, 0, 0);
                polyline.AddVertexAt(2, new Point2d(right, top), 0, 0, 0);
                polyline.AddVertexAt(3, new Point2d(left, top), 0, 0, 0);
                polyline.Closed = true;
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            /// <summary>
            /// Draws a single segment as a two-vertex polyline so all outlines share the same
            /// entity type.
            /// </summary>
            private static void DrawLine(
                BlockTableRecord space,
                Transaction transaction,
                Point3d start,
                Point3d end,
                string layerName,
                short colorIndex)
            {
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new Point2d(start.X, start.Y), 0, 0, 0);
                polyline.AddVertexAt(1, new Point2d(end.X, end.Y), 0, 0, 0);
                polyline.Layer = layerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            /// <summary>
            /// Text is center-middle aligned on the alignment point. AdjustAlignment runs after the
            /// text joins the database, so its position is computed from that database's settings.
            /// No text style is set, so the database's default applies.
            /// </summary>
            private static void AddCenteredText(
                BlockTableRecord space,
                Transaction transaction,
                string text,
                double centerX,
                double centerY,
                double height,
                string layerName,
                short colorIndex)
            {
                var dbText = new DBText
                {
                    TextString = text ?? string.Empty,
                    Height = height,
                    Layer = layerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex),
                    HorizontalMode = TextHorizontalMode.TextCenter,
                    VerticalMode = TextVerticalMode.TextVerticalMid,
                    AlignmentPoint = new Point3d(centerX, centerY, 0)
                };
                space.AppendEntity(dbText);
                transaction.AddNewlyCreatedDBObject(dbText, true);
                dbText.AdjustAlignment(space.Database);
            }

            /// <summary>
            /// Shrinks the text to fit the span between left and right and centers it there.
            /// </summary>
            private static void AddCenteredCellText(
                BlockTableRecord space,
                Transaction transaction,
                string text,
                double left,
                double right,
                double centerY,
                double height,
                string layerName,
                short colorIndex)
            {
                var fittedHeight = GetFittedTextHeight(text, right - left, height);
                AddCenteredText(space, transaction, text, Mid(left, right), centerY, fittedHeight, layerName, colorIndex);
            }

            /// <summary>
            /// The allowed width is the cell width minus 160, at least 120. Text within it keeps
            /// its height; wider text is scaled down proportionally, but not below 62 %. For a 500
            /// cell, "1500x2100" at 180 estimates 9 × 0.62 × 180 = 1004.4 against 340, so 60.9 is
            /// raised to 111.6.
            /// </summary>
            private static double GetFittedTextHeight(string text, double cellWidth, double baseHeight)
            {
                var content = text ?? string.Empty;
                if (string.IsNullOrWhiteSpace(content))
                {
                    return baseHeight;
                }

                var maxTextWidth = Math.Max(cellWidth - 160, 120);
                var estimatedTextWidth = EstimateTextWidth(content, baseHeight);
                if (estimatedTextWidth <= maxTextWidth)
                {
                    return baseHeight;
                }

                var safeHeight = baseHeight * (maxTextWidth / estimatedTextWidth);
                return Math.Max(baseHeight * 0.62, safeHeight);
            }

            /// <summary>
            /// Rough width from per-character factors of the height: 0.35 for whitespace, 0.62 for
            /// ASCII and 1.0 for any other character, such as CJK.
            /// </summary>
            private static double EstimateTextWidth(string text, double height)
            {
                var widthFactor = 0d;
                var content = text ?? string.Empty;
                for (var i = 0; i < content.Length; i++)
                {
                    var ch = content[i];
                    if (char.IsWhiteSpace(ch))
                    {
                        widthFactor += 0.35;
                    }
                    else if (ch <= 0x7F)
                    {
                        widthFactor += 0.62;
                    }
                    else
                    {
                        widthFactor += 1.0;
                    }
                }

                return widthFactor * height;
            }

            /// <summary>
            /// Opens or creates the named dimension style and rewrites all its settings on every
            /// call, so edits made to that style in the drawing are replaced. Scale 50 with text
            /// size 3 and arrow size 1 gives 150 and 50 drawing units. The text style is set only
            /// if it exists. When the style table or record cannot be opened, the database's
            /// current style is returned.
            /// </summary>
            private static ObjectId EnsureDimensionStyle(Database database, Transaction transaction)
            {
                if (database == null || transaction == null)
                {
                    return ObjectId.Null;
                }

                if (!(transaction.GetObject(database.DimStyleTableId, OpenMode.ForRead) is DimStyleTable table))
                {
                    return database.Dimstyle;
                }

                DimStyleTableRecord dimStyle;
                ObjectId dimStyleId;
                if (table.Has(DimStyleName))
                {
                    dimStyleId = table[DimStyleName];
                    dimStyle = transaction.GetObject(dimStyleId, OpenMode.ForWrite) as DimStyleTableRecord;
                    if (dimStyle == null)
                    {
                        return database.Dimstyle;
                    }
                }
                else
                {
                    // The table was opened for read, so it is upgraded before adding the new
                    // record.
                    table.UpgradeOpen();
                    dimStyle = new DimStyleTableRecord
                    {
                        Name = DimStyleName
                    };
                    dimStyleId = table.Add(dimStyle);
                    transaction.AddNewlyCreatedDBObject(dimStyle, true);
                }

                dimStyle.Dimscale = 50;
                dimStyle.Dimtxt = 3;
                dimStyle.Dimasz = 1;
                dimStyle.Dimexo = 1;
                dimStyle.Dimexe = 3;
                dimStyle.Dimdle = 0;
                dimStyle.Dimgap = 1;
                dimStyle.Dimtad = 1;
                dimStyle.Dimjust = 0;
                dimStyle.Dimdec = 0;
                dimStyle.Dimtmove = 0;
                dimStyle.Dimtih = false;
                dimStyle.Dimtoh = false;
                dimStyle.Dimse1 = false;
                dimStyle.Dimse2 = false;
                dimStyle.Dimblks = PreferredDimArrowName;
                dimStyle.Dimblk1s = PreferredDimArrowName;
                dimStyle.Dimblk2s = PreferredDimArrowName;

                var preferredTextStyleId = ResolveTextStyleId(database, transaction, PreferredDimTextStyleName);
                if (!preferredTextStyleId.IsNull)
                {
                    dimStyle.Dimtxsty = preferredTextStyleId;
                }

                return dimStyleId;
            }

            /// <summary>
            /// Returns ObjectId.Null for missing inputs or an absent style, which leaves the
            /// dimension style's own text style in place.
            /// </summary>
            private static ObjectId ResolveTextStyleId(Database database, Transaction transaction, string styleName)
            {
                if (database == null || transaction == null || string.IsNullOrWhiteSpace(styleName))
                {
                    return ObjectId.Null;
                }

                if (!(transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead, false) is TextStyleTable table))
                {
                    return ObjectId.Null;
                }

                return table.Has(styleName) ? table[styleName] : ObjectId.Null;
            }

            /// <summary>
            /// Measures between two points on the source line, placing the dimension line through
            /// their midpoint at dimY.
            /// </summary>
            private static void DrawHorizontalDimension(
                BlockTableRecord space,
                Transaction transaction,
                double x1,
                double x2,
                double sourceY,
                double dimY,
                string text)
            {
                AppendAlignedDimension(
                    space,
                    transaction,
                    new Point2d(x1, sourceY),
                    new Point2d(x2, sourceY),
                    new Point2d((x1 + x2) * 0.5, dimY),
                    text);
            }

            /// <summary>
            /// Measures between two points on the vertical source line, with the dimension line at
            /// dimX.
            /// </summary>
            private static void DrawVerticalDimension(
                BlockTableRecord space,
                Transaction transaction,
                double sourceX,
                double dimX,
                double y1,
                double y2,
                string text)
            {
                AppendAlignedDimension(
                    space,
                    transaction,
                    new Point2d(sourceX, y1),
                    new Point2d(sourceX, y2),
                    new Point2d(dimX, (y1 + y2) * 0.5),
                    text);
            }

            /// <summary>
            /// Makes an aligned dimension with the ensured style, replacing the measured text when
            /// an override is given. Layer and color are assigned after SetDatabaseDefaults so that
            /// call does not replace them with the database's current values.
            /// </summary>
            private static void AppendAlignedDimension(
                BlockTableRecord space,
                Transaction transaction,
                Point2d start,
                Point2d end,
                Point2d dimLinePoint,
                string textOverride)
            {
                var dimStyleId = EnsureDimensionStyle(space.Database, transaction);
                var dimension = new AlignedDimension(
                    new Point3d(start.X, start.Y, 0),
                    new Point3d(end.X, end.Y, 0),
                    new Point3d(dimLinePoint.X, dimLinePoint.Y, 0),
                    string.Empty,
                    dimStyleId);
                if (!string.IsNullOrWhiteSpace(textOverride))
                {
                    dimension.DimensionText = textOverride;
                }

                dimension.Dimtfill = 0;
                dimension.Dimclrd = Color.FromColorIndex(ColorMethod.ByAci, DimLayerColor);
                dimension.Dimclre = Color.FromColorIndex(ColorMethod.ByAci, DimLayerColor);
                dimension.Dimclrt = Color.FromColorIndex(ColorMethod.ByAci, TableTextColor);
                dimension.SetDatabaseDefaults();
                dimension.Layer = DimLayerName;
                dimension.Color = Color.FromColorIndex(ColorMethod.ByAci, DimLayerColor);
                space.AppendEntity(dimension);
                transaction.AddNewlyCreatedDBObject(dimension, true);
            }

            /// <summary>
            /// Creates the layer only when missing; an existing layer keeps its own color and
            /// properties.
            /// </summary>
            private static void EnsureLayer(Database database, Transaction transaction, string layerName, short colorIndex)
            {
                var table = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (table == null || table.Has(layerName))
                {
                    return;
                }

                table.UpgradeOpen();
                var record = new LayerTableRecord
                {
                    Name = layerName,
                    Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
                };
                table.Add(record);
                transaction.AddNewlyCreatedDBObject(record, true);
            }
        }
    }
}
