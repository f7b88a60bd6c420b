/*
 * Backs an AutoCAD panel that keeps a list of window and door records in a JSON file, fills that
 * list from schedule content in the active drawing, and draws elevation detail cards for the
 * checked records. The service owns one static dialog and a data store, and the dialog calls back
 * into LoadItems, SaveItems, ExtractAndMerge and the insert methods. Extraction tries three
 * sources in turn: native table objects, a user selection parsed as a ruled grid or as text rows,
 * and finally all model space text. Extracted rows are merged into stored records by window
 * number, and stored user fields are kept. Insertion lays cards out in pages of three columns by
 * four rows inside one transaction. It then stores a suggested next base point in a second JSON
 * file, which becomes the default for the next point prompt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using Bribevo.Core.Ui;
using Bribevo.Core.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// Every call goes through the store, so each load reads the file on disk again and holds no
    /// record state between calls.
    /// </summary>
    internal sealed class AutoCadSmartWindowService
    {
        /// <summary>
        /// Static, so every service instance shares one dialog; ShowPanel reuses it while it is
        /// alive and builds a new one after it is disposed or after a failure clears it.
        /// </summary>
        private static AutoCadSmartWindowDialog _dialog;
        /// <summary>
        /// Supplies the message, drafting and selection services; the constructor builds a default
        /// environment when null is passed.
        /// </summary>
        private readonly AutoCadHostEnvironment _environment;
        /// <summary>
        /// Reads and writes the record list and the next insert point; see SmartWindowDataStore for
        /// the file rules.
        /// </summary>
        private readonly SmartWindowDataStore _store;

        public AutoCadSmartWindowService(AutoCadHostEnvironment environment)
        {
            _environment = environment ?? new AutoCadHostEnvironment();
            _store = new SmartWindowDataStore();
        }

        /// <summary>
        /// Creates the dialog on first use or after disposal, then refreshes its records from disk
        /// on every call, even when the dialog is already visible. It shows, restores and focuses
        /// the dialog. Any exception is logged, the error and log path go to the command line, and
        /// nothing is thrown to the caller.
        /// </summary>
        public void ShowPanel()
        {
            UiPanelDiagnosticLogService.Write("AutoCAD SmartWindow ShowPanel begin.");
            try
            {
                if (_dialog == null || _dialog.IsDisposed)
                {
                    UiPanelDiagnosticLogService.Write("AutoCAD SmartWindow creating dialog.");
                    _dialog = new AutoCadSmartWindowDialog(this);
                }

                UiPanelDiagnosticLogService.Write("AutoCAD SmartWindow load items.");
                _dialog.LoadItems(LoadItems());
                if (!_dialog.Visible)
                {
                    UiPanelDiagnosticLogService.Write("AutoCAD SmartWindow show dialog.");
                    _dialog.Show();
                }

                // Show does nothing for a form that is already visible, so a minimized dialog has
                // to be restored explicitly before BringToFront can raise it.
                if (_dialog.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                {
                    _dialog.WindowState = System.Windows.Forms.FormWindowState.Normal;
                }

                _dialog.BringToFront();
                _dialog.Focus();
                UiPanelDiagnosticLogService.Write("AutoCAD SmartWindow ShowPanel success.");
            }
            catch (Exception ex)
            {
                // Dropping the reference makes the next ShowPanel build a fresh dialog instead of
                // reusing one that may be half-built.
                _dialog = null;
                UiPanelDiagnosticLogService.WriteException("AutoCAD SmartWindow ShowPanel", ex);
                _environment.MessageService.WriteMessage(
                    "智慧门窗面板打开失败: " + ex.Message + Environment.NewLine +
                    "日志: " + UiPanelDiagnosticLogService.LogPath);
            }
        }

        /// <summary>
        /// Store.Load already returns an empty list when the file is missing or unreadable, so this
        /// never throws on a bad file. The bridge may repair template bindings in place, and the
        /// list is written back only when it reports a change, so a plain open does not rewrite the
        /// file.
        /// </summary>
        public List<SmartWindowItem> LoadItems()
        {
            var items = _store.Load();
            var templateService = new WindowTemplateLibraryService();
            if (WindowTemplateRuntimeBridge.RepairItemBindings(items, templateService))
            {
                _store.Save(items);
            }

            return items;
        }

        /// <summary>
        /// Null is saved as an empty list, which replaces the file with zero records.
        /// </summary>
        public void SaveItems(List<SmartWindowItem> items)
        {
            _store.Save(items ?? new List<SmartWindowItem>());
        }

        /// <summary>
        /// Writes a layout file flagged as having no point rather than deleting it;
        /// GetNextInsertPoint then returns null and the next prompt has no default.
        /// </summary>
        public void ClearNextInsertPoint()
        {
            _store.SaveNextInsertPoint(null);
        }

        /// <summary>
        /// Null when the layout file is missing, unreadable or flagged as empty.
        /// </summary>
        public CadPoint GetNextInsertPoint()
        {
            return _store.LoadNextInsertPoint();
        }

        /// <summary>
        /// Without an active document, or when the extraction finds no window, the saved records
        /// are returned unchanged, with no save.
        /// </summary>
        public List<SmartWindowItem> ExtractAndMerge()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return LoadItems();
            }

            // ExtractAll can show a selection prompt when model space holds no usable table
            // object.
            var extracted = SmartWindowExtractor.ExtractAll(document);
            if (extracted.Count == 0)
            {
                return LoadItems();
            }

            // The merged list is built only from extracted rows, so stored records whose number
            // was not found in this extraction are left out of the saved file.
            var merged = SmartWindowDataStore.MergeByWinNo(LoadItems(), extracted);
            SaveItems(merged);
            _environment.MessageService.WriteMessage("智慧门窗提取完成，共 " + merged.Count + " 条。");
            return merged;
        }

        public int InsertCheckedDetails(List<SmartWindowItem> items)
        {
            return InsertCheckedDetailsWithDefaultPoint(items);
        }

        /// <summary>
        /// Works only on checked records with a non-blank number, sorted by number without regard
        /// to case. Unlocked records get a bound or matched template applied, and locked ones only
        /// have their binding repaired. Any change saves the caller's whole list. The user then
        /// picks a base point, with the stored next point as the default. Cancelling returns 0, but
        /// the save has already happened. After drawing, the point below the layout is stored as
        /// the new default.
        /// </summary>
        public int InsertCheckedDetailsWithDefaultPoint(List<SmartWindowItem> items)
        {
            var selectedItems = (items ?? new List<SmartWindowItem>())
                .Where(item => item != null && item.IsChecked && !string.IsNullOrWhiteSpace(item.WinNo))
                .OrderBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (selectedItems.Count == 0)
            {
                _environment.MessageService.WriteMessage("没有勾选可插入的门窗。");
                return 0;
            }

            var templateService = new WindowTemplateLibraryService();
            var repairedAny = false;
            foreach (var item in selectedItems)
            {
                if (item == null)
                {
                    continue;
                }

                if (!item.ParametersLocked)
                {
                    // The compound assignment never short-circuits, so every selected record is
                    // still processed after the first change.
                    repairedAny |= WindowTemplateRuntimeBridge.TryApplyBoundOrMatchedTemplate(item, templateService, true);
                }
                else
                {
                    repairedAny |= WindowTemplateRuntimeBridge.RepairItemBinding(item, templateService);
                }
            }

            if (repairedAny)
            {
                // Saves the full list passed in, not the filtered selection, so unchecked records
                // stay in the file.
                SaveItems(items ?? new List<SmartWindowItem>());
            }

            var defaultPoint = _store.LoadNextInsertPoint();
            // A null point means the user cancelled the prompt.
            var point = _environment.DraftingService.PromptForPoint("请选择门窗详图插入基点", defaultPoint);
            if (point == null)
            {
                return 0;
            }

            var inserted = SmartWindowRenderer.InsertDetails(selectedItems, new Point3d(point.X, point.Y, 0d));
            _environment.MessageService.WriteMessage("智慧门窗详图插入完成，共 " + inserted + " 樘。");
            // Recomputes the layout from the same items and base point that InsertDetails used, so
            // the stored next point sits below what was actually drawn; the count drawn is passed
            // through as the reported count.
            var layout = SmartWindowRenderer.CalculateLayoutResult(selectedItems, new Point3d(point.X, point.Y, 0d), inserted);
            _store.SaveNextInsertPoint(new CadPoint(layout.NextBasePoint.X, layout.NextBasePoint.Y));
            _environment.MessageService.WriteMessage(
                "页数: " + layout.TotalPages + Environment.NewLine +
                "总高: " + Math.Round(layout.TotalHeight).ToString("0", CultureInfo.InvariantCulture) + Environment.NewLine +
                "建议下一基点: " + Math.Round(layout.NextBasePoint.X).ToString("0", CultureInfo.InvariantCulture) + "," +
                Math.Round(layout.NextBasePoint.Y).ToString("0", CultureInfo.InvariantCulture));
            return inserted;
        }

        public int GetTemplateCount()
        {
            return new WindowTemplateLibraryService().Count();
        }

        /// <summary>
        /// Opens the template dialog seeded from the current record. On OK with a result, the entry
        /// is upserted into the library, which is then queried by style, opening mode and transom.
        /// The rule match, or the new entry when nothing matches, is applied to the current record
        /// in memory. Cancelling returns false and leaves the record unchanged.
        /// </summary>
        public bool ImportTemplateLibrary(SmartWindowItem currentItem, out string statusText)
        {
            statusText = string.Empty;
            var library = new WindowTemplateLibraryService();
            var seed = WindowTemplateRuntimeBridge.BuildSeedFromItem(currentItem);
            using (var dialog = new WindowTemplateLibraryDialog(library, seed))
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || dialog.ResultEntry == null)
                {
                    statusText = "已取消母版入库。";
                    return false;
                }

                library.Upsert(dialog.ResultEntry, true);
                var matchedEntry = library.FindByRule(
                    dialog.ResultEntry.WindowStyle,
                    dialog.ResultEntry.OpenMode,
                    dialog.ResultEntry.HasTransom) ?? dialog.ResultEntry;
                if (currentItem != null)
                {
                    WindowTemplateRuntimeBridge.ApplyTemplateToItem(currentItem, matchedEntry);
                }

                // The status shows the matched entry's name, falling back to the new entry's name,
                // and the library count read after the upsert.
                statusText = "门窗母版已入库：" + (matchedEntry.TemplateName ?? dialog.ResultEntry.TemplateName) +
                             "，当前母版库 " + library.Count().ToString(CultureInfo.InvariantCulture) + " 条。";
                return true;
            }
        }

        /// <summary>
        /// Shows the manager modally and returns true only when the dialog reports changes; the
        /// status text then carries the library count after the edit.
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

                statusText = "母版库已更新，当前母版库 " + library.Count().ToString(CultureInfo.InvariantCulture) + " 条。";
                return true;
            }
        }

        /// <summary>
        /// Needs a selected record. Lets the user pick an existing file, with a DWG filter or all
        /// files, and binds the full path to the record through the bridge, while the status text
        /// shows only the file name. The record changes in memory only; the caller has to save.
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

            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "选择门窗详图 DWG";
                dialog.Filter = "DWG 文件 (*.dwg)|*.dwg|所有文件 (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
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
        /// Prompts for one entity and binds its handle to the record together with a label.
        /// Template id and bind id are cleared, so the record no longer refers to a library
        /// template, and the remark is overwritten with the label. Nothing is saved here.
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

            // The label is "layer / type", or the type alone when the layer name is blank; layer L
            // and type T give "L / T".
            var target = string.IsNullOrWhiteSpace(selection.LayerName)
                ? selection.EntityType
                : selection.LayerName + " / " + selection.EntityType;
            WindowTemplateRuntimeBridge.ApplySourceBlock(currentItem, selection.Handle, target);
            currentItem.TemplateId = string.Empty;
            currentItem.TemplateBindID = string.Empty;
            currentItem.Remark = "图中块: " + target;
            bindingSummary = GetBindingSummary(currentItem);
            statusText = "已绑定图中块：" + target;
            return true;
        }

        public string GetBindingSummary(SmartWindowItem currentItem)
        {
            return WindowTemplateRuntimeBridge.BuildBindingSummary(currentItem, new WindowTemplateLibraryService());
        }

        public string GetDetailPathSummary(SmartWindowItem currentItem)
        {
            return WindowTemplateRuntimeBridge.BuildDetailPathSummary(currentItem);
        }

        /// <summary>
        /// Maps free text to one of four leaf styles. The checks run in the order two, three, four,
        /// and each accepts either the Chinese numeral or the digit anywhere in the text, so "1200"
        /// becomes double because it contains "2". Blank or unmatched text becomes single.
        /// </summary>
        internal static string NormalizeWindowStyle(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text)) return "单开";
            if (text.Contains("双") || text.Contains("2")) return "双开";
            if (text.Contains("三") || text.Contains("3")) return "三开";
            if (text.Contains("四") || text.Contains("4")) return "四开";
            return "单开";
        }

        /// <summary>
        /// Sliding when the text contains 推, top-hung when it contains 悬, otherwise casement; null
        /// and blank also give casement.
        /// </summary>
        internal static string NormalizeOpenMode(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Contains("推")) return "推拉";
            if (text.Contains("悬")) return "上悬";
            return "平开";
        }

        /// <summary>
        /// Yes for any text containing 有, or for an exact trimmed match of 是, "Y" or "1"; the match
        /// is case-sensitive, so "y" gives no.
        /// </summary>
        internal static string NormalizeHasTransom(string value)
        {
            var text = (value ?? string.Empty).Trim();
            return text.Contains("有") || text == "是" || text == "Y" || text == "1" ? "是" : "否";
        }

        /// <summary>
        /// Always 1 to 4, because the style is normalized first and anything unrecognized counts as
        /// one leaf.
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
        /// One schedule row as stored in JSON. Data member names default to the property names, so
        /// renaming a property changes the file format and makes old files lose that field.
        /// Defaults are single leaf, casement, no transom and checked, so extracted rows are
        /// selected for insertion unless the user unchecks them.
        /// </summary>
        [DataContract]
        public sealed class SmartWindowItem
        {
            [DataMember]
            public string WinNo { get; set; } = string.Empty;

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

            [DataMember]
            public double TransH { get; set; }

            [DataMember]
            public double Leaf1W { get; set; }

            [DataMember]
            public double Leaf2W { get; set; }

            [DataMember]
            public double Leaf3W { get; set; }

            [DataMember]
            public double Leaf4W { get; set; }

            [DataMember]
            public bool IsChecked { get; set; } = true;

            [DataMember]
            public string UpdatedTime { get; set; } = string.Empty;

            /// <summary>
            /// When set, MergeByWinNo keeps the stored style, mode, transom and leaf widths instead
            /// of the extracted ones, though hole sizes still come from extraction. Insertion then
            /// only repairs the template binding and applies no template.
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
        /// Keeps two JSON files in the runtime data directory, one for the record list and one for
        /// the layout preference. Loads swallow every error and return an empty list or null. Saves
        /// create the directory, overwrite the file and let IO errors reach the caller. Both
        /// directions pass records through Normalize.
        /// </summary>
        private sealed class SmartWindowDataStore
        {
            private readonly string _path = Path.Combine(
                SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
                "smartwindow-items.json");

            private readonly string _layoutPath = Path.Combine(
                SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
                "smartwindow-layout.json");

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
                        // A JSON null or a root that is not a list becomes an empty list before
                        // normalizing.
                        return Normalize(serializer.ReadObject(stream) as List<SmartWindowItem> ?? new List<SmartWindowItem>());
                    }
                }
                catch
                {
                    return new List<SmartWindowItem>();
                }
            }

            public void Save(List<SmartWindowItem> items)
            {
                var path = Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    Directory.CreateDirectory(path);
                }

                using (var stream = File.Create(_path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<SmartWindowItem>));
                    // Normalizing on save means records with blank numbers and negative or
                    // non-finite sizes never reach the file.
                    serializer.WriteObject(stream, Normalize(items ?? new List<SmartWindowItem>()));
                }
            }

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
            /// Null is written as a false flag with zero coordinates, which LoadNextInsertPoint
            /// turns back into null.
            /// </summary>
            public void SaveNextInsertPoint(CadPoint point)
            {
                var path = Path.GetDirectoryName(_layoutPath);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    Directory.CreateDirectory(path);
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
            /// Builds a case-insensitive map of stored records by number, where duplicates keep the
            /// last one. Each extracted row with a stored match becomes a new record: sizes, style
            /// and leaf widths come from extraction, and checked state, lock, material, remark,
            /// paths and template fields come from storage. Extracted rows without a match pass
            /// through unchanged. The result is deduplicated, keeping the last, and sorted by
            /// number.
            /// </summary>
            public static List<SmartWindowItem> MergeByWinNo(List<SmartWindowItem> current, List<SmartWindowItem> extracted)
            {
                var currentMap = Normalize(current ?? new List<SmartWindowItem>())
                    .Where(item => !string.IsNullOrWhiteSpace(item.WinNo))
                    .GroupBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

                var merged = new List<SmartWindowItem>();
                foreach (var item in Normalize(extracted ?? new List<SmartWindowItem>()))
                {
                    if (string.IsNullOrWhiteSpace(item.WinNo))
                    {
                        continue;
                    }

                    if (currentMap.TryGetValue(item.WinNo, out var existing))
                    {
                        // Matched records get the current time as UpdatedTime, while unmatched
                        // extracted rows keep the time stamped during extraction.
                        var mergedItem = new SmartWindowItem
                        {
                            WinNo = item.WinNo,
                            HoleW = item.HoleW,
                            HoleH = item.HoleH,
                            WindowStyle = item.WindowStyle,
                            OpenMode = item.OpenMode,
                            HasTransom = item.HasTransom,
                            TransH = item.TransH,
                            Leaf1W = item.Leaf1W,
                            Leaf2W = item.Leaf2W,
                            Leaf3W = item.Leaf3W,
                            Leaf4W = item.Leaf4W,
                            IsChecked = existing.IsChecked,
                            UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            ParametersLocked = existing.ParametersLocked,
                            Material = existing.Material,
                            Remark = existing.Remark,
                            DetailDwgPath = existing.DetailDwgPath,
                            SourceBlockHandles = existing.SourceBlockHandles,
                            SourceBlockName = existing.SourceBlockName,
                            TemplateId = existing.TemplateId,
                            TemplateBindID = existing.TemplateBindID
                        };

                        // Example: stored "c1521" locked with Leaf1W 700 and extracted "C1521" at
                        // 1500x2100 with Leaf1W 0 give "C1521" at 1500x2100 with Leaf1W 700.
                        if (existing.ParametersLocked)
                        {
                            mergedItem.WindowStyle = existing.WindowStyle;
                            mergedItem.OpenMode = existing.OpenMode;
                            mergedItem.HasTransom = existing.HasTransom;
                            mergedItem.TransH = existing.TransH;
                            mergedItem.Leaf1W = existing.Leaf1W;
                            mergedItem.Leaf2W = existing.Leaf2W;
                            mergedItem.Leaf3W = existing.Leaf3W;
                            mergedItem.Leaf4W = existing.Leaf4W;
                        }

                        merged.Add(mergedItem);
                    }
                    else
                    {
                        merged.Add(item);
                    }
                }

                // Extraction can repeat a number, and grouping keeps the last record for each
                // number.
                return merged
                    .GroupBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.Last())
                    .OrderBy(item => item.WinNo, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            /// <summary>
            /// Returns new objects and never the inputs. Null records and blank numbers are
            /// dropped, text fields are trimmed, and numeric fields are clamped by Sanitize. Style,
            /// mode and transom are mapped to their canonical values, and a blank UpdatedTime gets
            /// the current time.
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
            /// NaN, infinities and negatives become 0, so -5 gives 0 while 1200 stays 1200.
            /// </summary>
            private static double Sanitize(double value)
            {
                return double.IsNaN(value) || double.IsInfinity(value) || value < 0d ? 0d : value;
            }
        }

        /// <summary>
        /// Explicit member names fix the JSON keys of the layout file regardless of the property
        /// names.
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
        /// Turns drawing content into records in three tiers. Every tier ends in MergeSameWinNo, so
        /// numbers come out unique and sorted. The text tiers collect fragments with positions in
        /// the space that holds them, and they recurse into block references up to a fixed nesting
        /// depth.
        /// </summary>
        private static class SmartWindowExtractor
        {
            /// <summary>
            /// Accepts an FM, M or C prefix, an optional hyphen with spaces around it, 2 to 6
            /// digits, then any letters, digits or hyphens. Examples are "C1521", "FM-0921A" and "m
            /// 1020". .NET counts CJK characters as word characters, so a number written directly
            /// after Chinese text, such as 编号C1521, has no word boundary and does not match.
            /// </summary>
            private static readonly Regex WindowNumberRegex = new Regex(
                @"\b(FM|M|C)\s*[-]?\s*\d{2,6}[A-Z0-9\-]*\b",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// Two decimal numbers separated by x, X, ×, * or the one further listed character,
            /// with optional spaces; "1500 * 2100.5" gives 1500 and 2100.5.
            /// </summary>
            private static readonly Regex WindowSizeRegex = new Regex(
                @"(\d+(?:\.\d+)?)\s*[xX×*脳]\s*(\d+(?:\.\d+)?)",
                RegexOptions.IgnoreCase);

            /// <summary>
            /// Only the first tier that yields records is used, and the selection prompt appears
            /// only when native tables yield nothing. An empty result from the last tier is
            /// returned as an empty list.
            /// </summary>
            public static List<SmartWindowItem> ExtractAll(Document document)
            {
                var extractedFromTables = TryExtractFromNativeTables(document);
                if (extractedFromTables.Count > 0)
                {
                    document.Editor.WriteMessage("\n智慧门窗已按原生表格提取 " + extractedFromTables.Count + " 条。");
                    return extractedFromTables;
                }

                var extractedFromSelection = ExtractFromSelectedTextRegion(document);
                if (extractedFromSelection.Count > 0)
                {
                    document.Editor.WriteMessage("\n智慧门窗已按框选门窗表提取 " + extractedFromSelection.Count + " 条。");
                    return extractedFromSelection;
                }

                var extractedFromTexts = ExtractFromDrawingTexts(document);
                if (extractedFromTexts.Count > 0)
                {
                    document.Editor.WriteMessage("\n智慧门窗已按图中文字提取 " + extractedFromTexts.Count + " 条。");
                }
                return extractedFromTexts;
            }

            /// <summary>
            /// Scans only model space, and only table objects with at least two rows and two
            /// columns; row 0 is taken as the header. Rows from all qualifying tables are pooled
            /// and then merged by number.
            /// </summary>
            private static List<SmartWindowItem> TryExtractFromNativeTables(Document document)
            {
                var result = new List<SmartWindowItem>();
                if (document == null)
                {
                    return result;
                }

                // The document is locked because the panel is modeless, so this can run outside a
                // command.
                using (document.LockDocument())
                {
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        var modelSpace = GetModelSpace(transaction, document.Database);
                        if (modelSpace == null)
                        {
                            return result;
                        }

                        foreach (ObjectId id in modelSpace)
                        {
                            var table = transaction.GetObject(id, OpenMode.ForRead) as Table;
                            if (table == null || table.Rows.Count < 2 || table.Columns.Count < 2)
                            {
                                continue;
                            }

                            result.AddRange(ParseTable(table));
                        }

                        transaction.Commit();
                    }
                }

                return MergeSameWinNo(result);
            }

            /// <summary>
            /// Columns are found by substring search in the header text, and a number column is
            /// required. Width and height come from their own columns, and a combined size cell
            /// such as "1500x2100" fills in whichever one is not positive. Style comes from a style
            /// column, or is inferred from the digits of the number when that cell is blank. Rows
            /// are dropped only when both sizes are zero.
            /// </summary>
            private static List<SmartWindowItem> ParseTable(Table table)
            {
                var result = new List<SmartWindowItem>();
                var headers = ReadHeaders(table);
                if (headers.Count == 0)
                {
                    return result;
                }

                var winNoIndex = FindHeaderIndex(headers, "编号", "窗号", "门窗编号");
                if (winNoIndex < 0)
                {
                    return result;
                }

                for (var row = 1; row < table.Rows.Count; row++)
                {
                    var winNo = NormalizeWinNo(GetCell(table, row, winNoIndex));
                    if (string.IsNullOrWhiteSpace(winNo))
                    {
                        continue;
                    }

                    // Name order sets the priority. Without a 洞口宽 header, the plain 宽 key can land
                    // on any header containing that character, such as a leaf width column.
                    var width = GetCellNumber(table, row, headers, "洞口宽", "宽");
                    var height = GetCellNumber(table, row, headers, "洞口高", "高");
                    if (width <= 0d || height <= 0d)
                    {
                        var sizeText = GetCell(table, row, FindHeaderIndex(headers, "洞口尺寸", "尺寸", "规格"));
                        if (TryParseSize(sizeText, out var parsedWidth, out var parsedHeight))
                        {
                            width = width <= 0d ? parsedWidth : width;
                            height = height <= 0d ? parsedHeight : height;
                        }
                    }

                    // A missing column gives index -1, which GetCell turns into empty text, and
                    // the Normalize helpers then supply their defaults.
                    string styleText = GetCell(table, row, FindHeaderIndex(headers, "窗型", "扇数", "形式"));
                    string openText = GetCell(table, row, FindHeaderIndex(headers, "开启", "开启方式"));
                    string transomText = GetCell(table, row, FindHeaderIndex(headers, "亮子", "带亮"));

                    var item = new SmartWindowItem
                    {
                        WinNo = winNo,
                        HoleW = width,
                        HoleH = height,
                        WindowStyle = string.IsNullOrWhiteSpace(styleText) ? InferWindowStyleByNo(winNo) : NormalizeWindowStyle(styleText),
                        OpenMode = NormalizeOpenMode(openText),
                        HasTransom = NormalizeHasTransom(transomText),
                        TransH = GetCellNumber(table, row, headers, "亮子高"),
                        Leaf1W = GetCellNumber(table, row, headers, "1扇宽", "左扇宽"),
                        Leaf2W = GetCellNumber(table, row, headers, "2扇宽", "右扇宽"),
                        Leaf3W = GetCellNumber(table, row, headers, "3扇宽"),
                        Leaf4W = GetCellNumber(table, row, headers, "4扇宽"),
                        IsChecked = true,
                        UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };

                    if (item.HoleW > 0d || item.HoleH > 0d)
                    {
                        result.Add(item);
                    }
                }

                return result;
            }

            /// <summary>
            /// Maps header text, trimmed and with line breaks removed, to its column. Blank headers
            /// are skipped, and repeated header text keeps its first column.
            /// </summary>
            private static Dictionary<string, int> ReadHeaders(Table table)
            {
                var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var col = 0; col < table.Columns.Count; col++)
                {
                    var text = NormalizeCellText(GetCell(table, 0, col));
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        continue;
                    }

                    if (!headers.ContainsKey(text))
                    {
                        headers[text] = col;
                    }
                }

                return headers;
            }

            /// <summary>
            /// For each name in order, the first header in enumeration order that contains it wins;
            /// -1 when no name matches.
            /// </summary>
            private static int FindHeaderIndex(Dictionary<string, int> headers, params string[] names)
            {
                foreach (var name in names ?? Array.Empty<string>())
                {
                    foreach (var kvp in headers)
                    {
                        if (kvp.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return kvp.Value;
                        }
                    }
                }

                return -1;
            }

            private static double GetCellNumber(Table table, int row, Dictionary<string, int> headers, params string[] names)
            {
                var col = FindHeaderIndex(headers, names);
                return col < 0 ? 0d : ParseNumber(GetCell(table, row, col));
            }

            /// <summary>
            /// Negative or out-of-range indices give empty text, and so does any exception while
            /// reading a cell.
            /// </summary>
            private static string GetCell(Table table, int row, int col)
            {
                if (table == null || row < 0 || col < 0 || row >= table.Rows.Count || col >= table.Columns.Count)
                {
                    return string.Empty;
                }

                try
                {
                    return table.Cells[row, col].TextString ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// The filter admits both text and line work, so one selection feeds both the grid
            /// parser and the row parser. The grid parse runs first, and only when it yields
            /// nothing are the same fragments grouped into rows by height.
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

                // Cancelling or selecting nothing returns an empty list, which makes ExtractAll
                // fall through to scanning all model space text.
                var promptResult = editor.GetSelection(options, filter);
                if (promptResult.Status != PromptStatus.OK || promptResult.Value == null || promptResult.Value.Count == 0)
                {
                    return result;
                }

                var cells = new List<TableTextCell>();
                var segments = new List<GridSegment>();
                using (document.LockDocument())
                {
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject selected in promptResult.Value)
                        {
                            if (selected == null) continue;
                            // Each selected entity starts from the identity transform, so nested
                            // positions end up in the coordinates of the space that holds the
                            // selection.
                            var entity = transaction.GetObject(selected.ObjectId, OpenMode.ForRead, false) as Entity;
                            CollectCells(entity, transaction, cells, Matrix3d.Identity, 0);
                            CollectGridSegments(entity, transaction, segments, Matrix3d.Identity, 0);
                        }

                        transaction.Commit();
                    }
                }

                var gridResult = ParseGridTextCells(cells, segments);
                if (gridResult.Count > 0)
                {
                    return gridResult;
                }

                return ParseTextCells(cells);
            }

            /// <summary>
            /// Reads every model space entity for text only and collects no lines, so only the
            /// row-based parser applies.
            /// </summary>
            private static List<SmartWindowItem> ExtractFromDrawingTexts(Document document)
            {
                var cells = new List<TableTextCell>();
                if (document == null)
                {
                    return new List<SmartWindowItem>();
                }

                using (document.LockDocument())
                {
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        var blockTableRecord = GetModelSpace(transaction, document.Database);
                        if (blockTableRecord == null)
                        {
                            return new List<SmartWindowItem>();
                        }

                        foreach (ObjectId id in blockTableRecord)
                        {
                            var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                            CollectCells(entity, transaction, cells, Matrix3d.Identity, 0);
                        }

                        transaction.Commit();
                    }
                }

                return ParseTextCells(cells);
            }

            /// <summary>
            /// Text, multiline text and attribute references each add one fragment at their
            /// insertion point. A block reference adds its attributes at their own positions, which
            /// already sit in the parent space. It then recurses into the definition with the
            /// combined transform. Recursion stops past depth 4.
            /// </summary>
            private static void CollectCells(Entity entity, Transaction transaction, List<TableTextCell> cells, Matrix3d transform, int depth)
            {
                if (entity == null || depth > 4)
                {
                    return;
                }

                if (entity is DBText text)
                {
                    cells.Add(new TableTextCell(text.TextString, text.Position.TransformBy(transform), text.Height));
                    return;
                }

                if (entity is MText mText)
                {
                    cells.Add(new TableTextCell(mText.Text, mText.Location.TransformBy(transform), mText.TextHeight));
                    return;
                }

                if (entity is AttributeReference attribute)
                {
                    cells.Add(new TableTextCell(attribute.TextString, attribute.Position.TransformBy(transform), attribute.Height));
                    return;
                }

                if (!(entity is BlockReference block))
                {
                    return;
                }

                foreach (ObjectId attributeId in block.AttributeCollection)
                {
                    var rawAttribute = transaction.GetObject(attributeId, OpenMode.ForRead, false) as AttributeReference;
                    if (rawAttribute != null)
                    {
                        cells.Add(new TableTextCell(rawAttribute.TextString, rawAttribute.Position.TransformBy(transform), rawAttribute.Height));
                    }
                }

                var blockDefinition = transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                if (blockDefinition == null)
                {
                    return;
                }

                // The parent transform is applied after the block's own transform, so nested
                // points go from definition space to block space and then to the outer space.
                var childTransform = transform * block.BlockTransform;
                foreach (ObjectId childId in blockDefinition)
                {
                    var child = transaction.GetObject(childId, OpenMode.ForRead, false) as Entity;
                    CollectCells(child, transaction, cells, childTransform, depth + 1);
                }
            }

            /// <summary>
            /// Lines and the straight spans of lightweight polylines become axis-aligned segments,
            /// and arc spans are skipped. Closed polylines also add their closing edge. Block
            /// references are expanded the same way as in CollectCells.
            /// </summary>
            private static void CollectGridSegments(Entity entity, Transaction transaction, List<GridSegment> segments, Matrix3d transform, int depth)
            {
                if (entity == null || depth > 4)
                {
                    return;
                }

                if (entity is Line line)
                {
                    AddGridSegment(segments, line.StartPoint.TransformBy(transform), line.EndPoint.TransformBy(transform));
                    return;
                }

                if (entity is Polyline polyline)
                {
                    var vertexCount = polyline.NumberOfVertices;
                    for (var index = 0; index < vertexCount - 1; index++)
                    {
                        if (Math.Abs(polyline.GetBulgeAt(index)) > 0.0001d)
                        {
                            continue;
                        }

                        var start = new Point3d(polyline.GetPoint2dAt(index).X, polyline.GetPoint2dAt(index).Y, 0d);
                        var end = new Point3d(polyline.GetPoint2dAt(index + 1).X, polyline.GetPoint2dAt(index + 1).Y, 0d);
                        AddGridSegment(segments, start.TransformBy(transform), end.TransformBy(transform));
                    }

                    // The bulge stored at the last vertex describes the closing edge back to
                    // vertex 0.
                    if (polyline.Closed && vertexCount > 2 && Math.Abs(polyline.GetBulgeAt(vertexCount - 1)) <= 0.0001d)
                    {
                        var start = new Point3d(polyline.GetPoint2dAt(vertexCount - 1).X, polyline.GetPoint2dAt(vertexCount - 1).Y, 0d);
                        var end = new Point3d(polyline.GetPoint2dAt(0).X, polyline.GetPoint2dAt(0).Y, 0d);
                        AddGridSegment(segments, start.TransformBy(transform), end.TransformBy(transform));
                    }

                    return;
                }

                if (!(entity is BlockReference block))
                {
                    return;
                }

                var blockDefinition = transaction.GetObject(block.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                if (blockDefinition == null)
                {
                    return;
                }

                var childTransform = transform * block.BlockTransform;
                foreach (ObjectId childId in blockDefinition)
                {
                    var child = transaction.GetObject(childId, OpenMode.ForRead, false) as Entity;
                    CollectGridSegments(child, transaction, segments, childTransform, depth + 1);
                }
            }

            /// <summary>
            /// Segments shorter than 50 on both axes are ignored. The axis tolerance is 0.2% of the
            /// longer span but at least 5. A line from (0,0) to (3000,4) gets tolerance 6, so it
            /// counts as horizontal at y 2. A diagonal from (0,0) to (100,100) fits neither axis
            /// and is dropped.
            /// </summary>
            private static void AddGridSegment(List<GridSegment> segments, Point3d start, Point3d end)
            {
                if (segments == null)
                {
                    return;
                }

                var deltaX = end.X - start.X;
                var deltaY = end.Y - start.Y;
                var absDx = Math.Abs(deltaX);
                var absDy = Math.Abs(deltaY);
                var maxSpan = Math.Max(absDx, absDy);
                if (maxSpan < 50d)
                {
                    return;
                }

                var axisTolerance = Math.Max(maxSpan * 0.002d, 5d);
                if (absDy <= axisTolerance && absDx > axisTolerance)
                {
                    segments.Add(GridSegment.CreateHorizontal(start, end));
                    return;
                }

                if (absDx <= axisTolerance && absDy > axisTolerance)
                {
                    segments.Add(GridSegment.CreateVertical(start, end));
                }
            }

            /// <summary>
            /// Needs at least two text fragments and four segments of length 50 or more. Grid lines
            /// are found by clustering segment end coordinates, cells are built where all four
            /// borders exist, and the header row is picked by keyword score. Each row below the
            /// header becomes a record when its number parses and both sizes are between 300 and
            /// 10000.
            /// </summary>
            private static List<SmartWindowItem> ParseGridTextCells(List<TableTextCell> cells, List<GridSegment> segments)
            {
                var textCells = (cells ?? new List<TableTextCell>())
                    .Where(cell => !string.IsNullOrWhiteSpace(cell.Text))
                    .OrderByDescending(cell => cell.Position.Y)
                    .ThenBy(cell => cell.Position.X)
                    .ToList();
                var candidateSegments = (segments ?? new List<GridSegment>())
                    .Where(item => item != null && item.Length >= 50d)
                    .ToList();
                if (textCells.Count < 2 || candidateSegments.Count < 4)
                {
                    return new List<SmartWindowItem>();
                }

                // Heights below 120 count as 120, and with no positive heights the average is 120,
                // so the tolerance below is never under 42. Heights of 250 and 350 give an average
                // of 300 and a tolerance of 105.
                var avgHeight = textCells
                    .Where(cell => cell.TextHeight > 0d)
                    .Select(cell => Math.Max(cell.TextHeight, 120d))
                    .DefaultIfEmpty(120d)
                    .Average();
                var tolerance = Math.Max(Math.Max(avgHeight, 120d) * 0.35d, 20d);

                // Horizontal segments contribute their left and right ends as x values and
                // vertical ones their fixed x, so both kinds of line shape the column edges.
                var xValues = ClusterCoordinates(candidateSegments.SelectMany(item => new[] { item.StartX, item.EndX }), tolerance)
                    .OrderBy(value => value)
                    .ToList();
                var yValues = ClusterCoordinates(candidateSegments.SelectMany(item => new[] { item.StartY, item.EndY }), tolerance)
                    .OrderByDescending(value => value)
                    .ToList();
                if (xValues.Count < 2 || yValues.Count < 2)
                {
                    return new List<SmartWindowItem>();
                }

                var gridCells = BuildGridCells(xValues, yValues, candidateSegments, textCells, tolerance);
                if (gridCells.Count == 0)
                {
                    return new List<SmartWindowItem>();
                }

                var headerRowIndex = FindHeaderRowIndex(gridCells);
                if (headerRowIndex < 0)
                {
                    return new List<SmartWindowItem>();
                }

                var headerRow = gridCells
                    .Where(cell => cell.RowIndex == headerRowIndex)
                    .OrderBy(cell => cell.ColumnIndex)
                    .ToList();
                // When a combined size column exists, the separate width and height columns are
                // not looked up at all.
                var winNoColumn = FindHeaderColumnIndex(headerRow, "设计编号", "门窗编号", "窗编号", "编号", "图号");
                var sizeColumn = FindHeaderColumnIndex(headerRow, "洞口尺寸", "尺寸", "规格");
                var widthColumn = sizeColumn >= 0 ? -1 : FindHeaderColumnIndex(headerRow, "洞口宽", "宽度", "宽(mm)", "宽");
                var heightColumn = sizeColumn >= 0 ? -1 : FindHeaderColumnIndex(headerRow, "洞口高", "高度", "高(mm)", "高");
                if (winNoColumn < 0 || (sizeColumn < 0 && (widthColumn < 0 || heightColumn < 0)))
                {
                    return new List<SmartWindowItem>();
                }

                var result = new List<SmartWindowItem>();
                var lastRowIndex = gridCells.Max(cell => cell.RowIndex);
                // Rows above the header are ignored. Row indices can skip values where no slot had
                // full borders, and those gaps are passed over.
                for (var rowIndex = headerRowIndex + 1; rowIndex <= lastRowIndex; rowIndex++)
                {
                    var rowCells = gridCells
                        .Where(cell => cell.RowIndex == rowIndex)
                        .OrderBy(cell => cell.ColumnIndex)
                        .ToList();
                    if (rowCells.Count == 0)
                    {
                        continue;
                    }

                    var winNo = NormalizeWinNo(GetGridCellText(rowCells, winNoColumn));
                    if (string.IsNullOrWhiteSpace(winNo))
                    {
                        continue;
                    }

                    var width = 0d;
                    var height = 0d;
                    if (sizeColumn >= 0)
                    {
                        TryParseSize(GetGridCellText(rowCells, sizeColumn), out width, out height);
                    }

                    if (width <= 0d && widthColumn >= 0)
                    {
                        width = ParseNumber(GetGridCellText(rowCells, widthColumn));
                    }

                    if (height <= 0d && heightColumn >= 0)
                    {
                        height = ParseNumber(GetGridCellText(rowCells, heightColumn));
                    }

                    // Both sizes must lie in the range 300 to 10000, so a 150x2100 row is skipped.
                    if (!IsReasonableDimension(width) || !IsReasonableDimension(height))
                    {
                        continue;
                    }

                    // The grid layout carries only number and size, so style is inferred from the
                    // number, mode and transom take their defaults, and no leaf widths are set.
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

                return MergeSameWinNo(result);
            }

            /// <summary>
            /// Every pair of neighbouring grid lines defines a candidate slot, and pairs closer
            /// than the tolerance are skipped. A slot is kept only when one segment spans its full
            /// top, one its full bottom, and one each its full left and right sides. A cell merged
            /// across two columns has no line between them, so neither slot passes and its text is
            /// not captured.
            /// </summary>
            private static List<GridTableCell> BuildGridCells(
                List<double> xValues,
                List<double> yValues,
                List<GridSegment> segments,
                List<TableTextCell> texts,
                double tolerance)
            {
                var gridCells = new List<GridTableCell>();
                for (var rowIndex = 0; rowIndex < yValues.Count - 1; rowIndex++)
                {
                    var top = yValues[rowIndex];
                    var bottom = yValues[rowIndex + 1];
                    if (top - bottom <= tolerance)
                    {
                        continue;
                    }

                    for (var colIndex = 0; colIndex < xValues.Count - 1; colIndex++)
                    {
                        var left = xValues[colIndex];
                        var right = xValues[colIndex + 1];
                        if (right - left <= tolerance)
                        {
                            continue;
                        }

                        if (!HasHorizontalBoundary(segments, top, left, right, tolerance) ||
                            !HasHorizontalBoundary(segments, bottom, left, right, tolerance) ||
                            !HasVerticalBoundary(segments, left, bottom, top, tolerance) ||
                            !HasVerticalBoundary(segments, right, bottom, top, tolerance))
                        {
                            continue;
                        }

                        // Text is matched with the tolerance on every side, so a fragment near a
                        // border can fall into both neighbouring cells. Fragments are joined with
                        // spaces, top to bottom and then left to right.
                        var cellTexts = texts
                            .Where(text =>
                                text.Position.X >= left - tolerance &&
                                text.Position.X <= right + tolerance &&
                                text.Position.Y <= top + tolerance &&
                                text.Position.Y >= bottom - tolerance)
                            .OrderByDescending(text => text.Position.Y)
                            .ThenBy(text => text.Position.X)
                            .ToList();

                        gridCells.Add(new GridTableCell
                        {
                            RowIndex = rowIndex,
                            ColumnIndex = colIndex,
                            Left = left,
                            Right = right,
                            Top = top,
                            Bottom = bottom,
                            Text = string.Join(" ", cellTexts.Select(item => NormalizeCellText(item.Text))
                                .Where(item => !string.IsNullOrWhiteSpace(item)))
                                .Trim()
                        });
                    }
                }

                return gridCells;
            }

            /// <summary>
            /// A single segment has to cover the whole span, so a border drawn as two pieces that
            /// meet in the middle does not count.
            /// </summary>
            private static bool HasHorizontalBoundary(List<GridSegment> segments, double y, double left, double right, double tolerance)
            {
                return segments.Any(item => item.IsHorizontal &&
                                            Math.Abs(item.FixedCoordinate - y) <= tolerance &&
                                            item.StartCoordinate <= left + tolerance &&
                                            item.EndCoordinate >= right - tolerance);
            }

            private static bool HasVerticalBoundary(List<GridSegment> segments, double x, double bottom, double top, double tolerance)
            {
                return segments.Any(item => item.IsVertical &&
                                            Math.Abs(item.FixedCoordinate - x) <= tolerance &&
                                            item.StartCoordinate <= bottom + tolerance &&
                                            item.EndCoordinate >= top - tolerance);
            }

            /// <summary>
            /// Makes one pass over the sorted values. A value joins the current cluster when it is
            /// within the tolerance of the cluster's running mean, and the output is the cluster
            /// means in ascending order. With tolerance 42, the values 0, 10, 40 and 100 give 16.67
            /// and 100.
            /// </summary>
            private static List<double> ClusterCoordinates(IEnumerable<double> values, double tolerance)
            {
                var ordered = (values ?? Enumerable.Empty<double>()).OrderBy(value => value).ToList();
                var clusters = new List<double>();
                if (ordered.Count == 0)
                {
                    return clusters;
                }

                var currentSum = ordered[0];
                var currentCount = 1;
                var currentCenter = ordered[0];
                for (var index = 1; index < ordered.Count; index++)
                {
                    var value = ordered[index];
                    if (Math.Abs(value - currentCenter) <= tolerance)
                    {
                        currentSum += value;
                        currentCount++;
                        currentCenter = currentSum / currentCount;
                        continue;
                    }

                    clusters.Add(currentSum / currentCount);
                    currentSum = value;
                    currentCount = 1;
                    currentCenter = value;
                }

                clusters.Add(currentSum / currentCount);
                return clusters;
            }

            /// <summary>
            /// Sums the header scores of each row's cells. The highest total wins, ties go to the
            /// lower index, which is higher on the page, and -1 means no cell scored.
            /// </summary>
            private static int FindHeaderRowIndex(List<GridTableCell> gridCells)
            {
                return gridCells
                    .GroupBy(cell => cell.RowIndex)
                    .Select(group => new { RowIndex = group.Key, Score = group.Sum(cell => ComputeHeaderScore(cell.Text)) })
                    .Where(item => item.Score > 0)
                    .OrderByDescending(item => item.Score)
                    .ThenBy(item => item.RowIndex)
                    .Select(item => item.RowIndex)
                    .DefaultIfEmpty(-1)
                    .First();
            }

            /// <summary>
            /// Makes an exact-match pass over all keywords before a substring pass, and keyword
            /// order sets the priority within each pass. With cells "宽度" and "洞口宽度", the keyword
            /// 洞口宽 finds no exact match, so the exact 宽度 cell wins in the first pass.
            /// </summary>
            private static int FindHeaderColumnIndex(List<GridTableCell> headerRow, params string[] keywords)
            {
                if (headerRow == null)
                {
                    return -1;
                }

                foreach (var keyword in keywords ?? Array.Empty<string>())
                {
                    var exact = headerRow.FirstOrDefault(cell => string.Equals(NormalizeCellText(cell.Text), keyword, StringComparison.OrdinalIgnoreCase));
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
            /// One cell can score in several groups, so a combined header such as "洞口尺寸(宽x高)"
            /// scores 4 + 2 + 2 = 8.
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

            private static string GetGridCellText(List<GridTableCell> rowCells, int columnIndex)
            {
                return rowCells?.FirstOrDefault(item => item.ColumnIndex == columnIndex)?.Text ?? string.Empty;
            }

            /// <summary>
            /// Groups fragments into rows by height and first tries a fixed column layout anchored
            /// on header labels. When that yields nothing, each row's joined text is scanned freely
            /// for a number and a size pattern.
            /// </summary>
            private static List<SmartWindowItem> ParseTextCells(List<TableTextCell> cells)
            {
                var textCells = (cells ?? new List<TableTextCell>())
                    .Where(cell => !string.IsNullOrWhiteSpace(cell.Text))
                    .OrderByDescending(cell => cell.Position.Y)
                    .ThenBy(cell => cell.Position.X)
                    .ToList();

                if (textCells.Count < 2)
                {
                    return new List<SmartWindowItem>();
                }

                var avgHeight = textCells
                    .Where(cell => cell.TextHeight > 0d)
                    .Select(cell => Math.Max(cell.TextHeight, 120d))
                    .DefaultIfEmpty(120d)
                    .Average();

                // The row tolerance is 0.8 of the average height but at least 120, so an average
                // of 300 gives 240.
                var rows = GroupRows(textCells, Math.Max(avgHeight * 0.8d, 120d));
                var anchors = DetectAnchors(rows);
                var fixedFormatResult = new List<SmartWindowItem>();
                if (anchors != null)
                {
                    foreach (var row in rows)
                    {
                        // Rows whose highest fragment sits at or above DataStartY belong to the
                        // header or to content above it, and they are skipped.
                        if (row.Max(cell => cell.Position.Y) >= anchors.DataStartY)
                        {
                            continue;
                        }

                        if (TryParseFixedFormatRow(row, anchors, out var fixedFormatItem))
                        {
                            fixedFormatResult.Add(fixedFormatItem);
                        }
                    }
                }

                if (fixedFormatResult.Count > 0)
                {
                    return MergeSameWinNo(fixedFormatResult);
                }

                var result = new List<SmartWindowItem>();

                foreach (var row in rows)
                {
                    var joined = string.Join(" ", row.Select(item => item.Text));
                    var winNo = FindWinNo(joined);
                    if (string.IsNullOrWhiteSpace(winNo))
                    {
                        continue;
                    }

                    if (!TryParseSize(joined, out var width, out var height))
                    {
                        continue;
                    }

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

                return MergeSameWinNo(result);
            }

            /// <summary>
            /// Fragments arrive top to bottom, and each one joins the first row whose first
            /// fragment is within the tolerance in Y. Rows are never compared by mean, so a row
            /// cannot drift downward. Rows come out top to bottom, and each row is sorted left to
            /// right afterwards.
            /// </summary>
            private static List<List<TableTextCell>> GroupRows(List<TableTextCell> cells, double tolerance)
            {
                var rows = new List<List<TableTextCell>>();
                foreach (var cell in cells)
                {
                    var row = rows.FirstOrDefault(item => Math.Abs(item[0].Position.Y - cell.Position.Y) <= tolerance);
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
            /// The first fragment containing each label group sets that column's X. A number column
            /// is required, plus either a size column or both width and height columns. Absent
            /// columns get X -1.
            /// </summary>
            private static TableColumnAnchors DetectAnchors(List<List<TableTextCell>> rows)
            {
                var numberCell = rows.SelectMany(row => row)
                    .FirstOrDefault(cell => ContainsAny(cell.Text, "设计编号", "门窗编号", "窗编号", "编号", "图号"));
                var widthCell = rows.SelectMany(row => row)
                    .FirstOrDefault(cell => ContainsAny(cell.Text, "宽度", "洞口宽", "宽(mm)", "宽"));
                var heightCell = rows.SelectMany(row => row)
                    .FirstOrDefault(cell => ContainsAny(cell.Text, "高度", "洞口高", "高(mm)", "高"));
                var sizeCell = rows.SelectMany(row => row)
                    .FirstOrDefault(cell => ContainsAny(cell.Text, "洞口尺寸", "尺寸", "规格"));
                if (numberCell == null || (widthCell == null || heightCell == null) && sizeCell == null)
                {
                    return null;
                }

                var headerYs = new List<double> { numberCell.Position.Y };
                if (widthCell != null)
                {
                    headerYs.Add(widthCell.Position.Y);
                }

                if (heightCell != null)
                {
                    headerYs.Add(heightCell.Position.Y);
                }

                if (sizeCell != null)
                {
                    headerYs.Add(sizeCell.Position.Y);
                }

                var rowStep = EstimateRowStep(rows);
                // With a row step of 400, the column tolerance is 640 and data starts 140 below
                // the lowest header label; the tolerance is never below 220.
                return new TableColumnAnchors
                {
                    NumberX = numberCell.Position.X,
                    WidthX = widthCell?.Position.X ?? -1d,
                    HeightX = heightCell?.Position.X ?? -1d,
                    SizeX = sizeCell?.Position.X ?? -1d,
                    ColumnTolerance = Math.Max(Math.Max(rowStep * 1.6d, 220d), 120d),
                    DataStartY = headerYs.Min() - Math.Max(rowStep * 0.35d, 40d)
                };
            }

            /// <summary>
            /// Takes the median gap between row tops, ignoring gaps of 1 or less, and uses the
            /// upper middle value for an even count. Tops at 1000, 600 and 150 give gaps of 400 and
            /// 450, so the result is 450. It falls back to 120 with fewer than two rows.
            /// </summary>
            private static double EstimateRowStep(List<List<TableTextCell>> rows)
            {
                var ordered = rows.Select(row => row.Max(cell => cell.Position.Y)).OrderByDescending(y => y).ToList();
                var diffs = new List<double>();
                for (var index = 1; index < ordered.Count; index++)
                {
                    var diff = ordered[index - 1] - ordered[index];
                    if (diff > 1d)
                    {
                        diffs.Add(diff);
                    }
                }

                if (diffs.Count == 0)
                {
                    return 120d;
                }

                diffs.Sort();
                return diffs[diffs.Count / 2];
            }

            /// <summary>
            /// Picks the fragment nearest each anchor column that passes that column's test. The
            /// size column is read first, and width and height columns are consulted only for
            /// values it left at zero. Both sizes must be between 300 and 10000.
            /// </summary>
            private static bool TryParseFixedFormatRow(List<TableTextCell> row, TableColumnAnchors anchors, out SmartWindowItem item)
            {
                item = null;
                if (row == null || row.Count == 0 || anchors == null)
                {
                    return false;
                }

                var ordered = row.OrderBy(cell => cell.Position.X).ToList();
                var numberCell = FindNearestColumnCell(ordered, anchors.NumberX, anchors.ColumnTolerance, cell => IsWindowNoText(cell.Text));
                if (numberCell == null)
                {
                    return false;
                }

                double width = 0d;
                double height = 0d;
                var sizeCell = FindNearestColumnCell(ordered, anchors.SizeX, anchors.ColumnTolerance, cell => TryParseSize(cell.Text, out _, out _));
                if (sizeCell != null)
                {
                    TryParseSize(sizeCell.Text, out width, out height);
                }

                if (width <= 0d && anchors.WidthX >= 0d)
                {
                    var widthCell = FindNearestColumnCell(ordered, anchors.WidthX, anchors.ColumnTolerance, cell => IsReasonableDimension(ParseNumber(cell.Text)));
                    width = widthCell == null ? 0d : ParseNumber(widthCell.Text);
                }

                if (height <= 0d && anchors.HeightX >= 0d)
                {
                    var heightCell = FindNearestColumnCell(ordered, anchors.HeightX, anchors.ColumnTolerance, cell => IsReasonableDimension(ParseNumber(cell.Text)));
                    height = heightCell == null ? 0d : ParseNumber(heightCell.Text);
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
                    IsChecked = true,
                    UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                return true;
            }

            /// <summary>
            /// A negative anchor marks a missing column and gives null. Equal distances keep the
            /// leftmost fragment because the input is ordered by X and OrderBy is stable.
            /// </summary>
            private static TableTextCell FindNearestColumnCell(List<TableTextCell> cells, double targetX, double tolerance, Func<TableTextCell, bool> predicate)
            {
                if (targetX < 0d)
                {
                    return null;
                }

                return cells
                    .Where(cell => predicate(cell) && Math.Abs(cell.Position.X - targetX) <= tolerance)
                    .OrderBy(cell => Math.Abs(cell.Position.X - targetX))
                    .FirstOrDefault();
            }

            /// <summary>
            /// Header labels and size text are rejected before the number pattern runs, so
            /// "C1500x2100" does not count as a number cell.
            /// </summary>
            private static bool IsWindowNoText(string text)
            {
                var normalized = NormalizeWinNo(text);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    return false;
                }

                if (ContainsAny(normalized, "设计编号", "门窗编号", "窗编号", "编号", "图号"))
                {
                    return false;
                }

                if (TryParseSize(normalized, out _, out _))
                {
                    return false;
                }

                return WindowNumberRegex.IsMatch(normalized);
            }

            /// <summary>
            /// A case-insensitive substring test on text with line breaks removed; blank keywords
            /// are ignored and null text never matches.
            /// </summary>
            private static bool ContainsAny(string text, params string[] keywords)
            {
                var normalized = NormalizeCellText(text);
                foreach (var keyword in keywords ?? Array.Empty<string>())
                {
                    if (!string.IsNullOrWhiteSpace(keyword) && normalized.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                return false;
            }

            private static bool IsReasonableDimension(double value)
            {
                return value >= 300d && value <= 10000d;
            }

            /// <summary>
            /// Returns the first number in the text, normalized, or empty when there is none.
            /// </summary>
            private static string FindWinNo(string text)
            {
                var normalized = NormalizeCellText(text);
                var match = WindowNumberRegex.Match(normalized);
                return match.Success ? NormalizeWinNo(match.Value) : string.Empty;
            }

            /// <summary>
            /// The last record for each number wins without regard to case; "C1521" at 1500x2100
            /// followed by "c1521" at 1500x2400 leaves one record at 1500x2400.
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
            /// Uses the first size match only, and both numbers must be positive, so "0x2100"
            /// fails.
            /// </summary>
            private static bool TryParseSize(string text, out double width, out double height)
            {
                width = 0d;
                height = 0d;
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
                return width > 0d && height > 0d;
            }

            /// <summary>
            /// Keeps only digits and dots before parsing with the invariant culture. "1,500" gives
            /// 1500 and "宽1200mm" gives 1200, while "1.2.3" fails and gives 0. A minus sign is
            /// dropped, so "-300" gives 300.
            /// </summary>
            private static double ParseNumber(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return 0d;
                }

                var digits = new string(text.Where(ch => char.IsDigit(ch) || ch == '.').ToArray());
                return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0d;
            }

            /// <summary>
            /// Uppercases the text, takes the first number match and removes its whitespace, so "c
            /// - 1521" becomes "C-1521". Text with no match gives empty, which every caller treats
            /// as a row without a number.
            /// </summary>
            private static string NormalizeWinNo(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return string.Empty;
                }

                var cleaned = NormalizeCellText(text).ToUpperInvariant();
                var match = WindowNumberRegex.Match(cleaned);
                if (!match.Success)
                {
                    return string.Empty;
                }

                return Regex.Replace(match.Value.ToUpperInvariant(), @"\s+", string.Empty);
            }

            /// <summary>
            /// Line breaks are removed rather than replaced with spaces, so a number wrapped as
            /// "C15" and "21" joins back into "C1521".
            /// </summary>
            private static string NormalizeCellText(string text)
            {
                return string.IsNullOrWhiteSpace(text)
                    ? string.Empty
                    : text.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
            }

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
            /// Horizontal segments store Y as the fixed coordinate and the X range as start and
            /// end, and vertical ones do the reverse. Start never exceeds end, and the fixed
            /// coordinate is the mean of the two endpoints.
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

                public double Length
                {
                    get
                    {
                        return IsHorizontal
                            ? Math.Abs(EndX - StartX)
                            : Math.Abs(EndY - StartY);
                    }
                }

                public static GridSegment CreateHorizontal(Point3d start, Point3d end)
                {
                    var startX = Math.Min(start.X, end.X);
                    var endX = Math.Max(start.X, end.X);
                    var y = (start.Y + end.Y) * 0.5d;
                    return new GridSegment
                    {
                        IsHorizontal = true,
                        FixedCoordinate = y,
                        StartCoordinate = startX,
                        EndCoordinate = endX,
                        StartX = startX,
                        EndX = endX,
                        StartY = y,
                        EndY = y
                    };
                }

                public static GridSegment CreateVertical(Point3d start, Point3d end)
                {
                    var startY = Math.Min(start.Y, end.Y);
                    var endY = Math.Max(start.Y, end.Y);
                    var x = (start.X + end.X) * 0.5d;
                    return new GridSegment
                    {
                        IsVertical = true,
                        FixedCoordinate = x,
                        StartCoordinate = startY,
                        EndCoordinate = endY,
                        StartX = x,
                        EndX = x,
                        StartY = startY,
                        EndY = endY
                    };
                }
            }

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
            /// An X of -1 marks a column with no header label.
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
            /// Looks for the digits 4, 3 and 2 in that order anywhere in the number. "M1024" gives
            /// four leaves, "C1521" gives two and "C0915" gives one.
            /// </summary>
            private static string InferWindowStyleByNo(string winNo)
            {
                var upper = (winNo ?? string.Empty).ToUpperInvariant();
                if (upper.Contains("4")) return "四开";
                if (upper.Contains("3")) return "三开";
                if (upper.Contains("2")) return "双开";
                return "单开";
            }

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
        /// Draws pages of cards into the current space. Every card shares the largest size any item
        /// needs, so the grid stays regular. A page is a title band over four rows of three cards,
        /// and pages stack downward with a fixed gap. CalculateLayoutResult repeats the same
        /// arithmetic without drawing.
        /// </summary>
        private static class SmartWindowRenderer
        {
            private const string OutlineLayerName = "jz-绔嬮潰";
            private const string TableLayerName = "jz-详图表格";
            private const string DimLayerName = "jz-门窗标注";
            /// <summary>
            /// EnsureDimensionStyle creates this style, or rewrites its settings, on every call.
            /// </summary>
            private const string DimStyleName = "BRIBEVO_WINDOW_DIM_1_50";
            private const string PreferredDimTextStyleName = "A-DIM_T3";
            private const string PreferredDimArrowName = "ArchTick";
            /// <summary>
            /// Colours are AutoCAD Color Index values applied through ByAci.
            /// </summary>
            private const short OutlineColor = 142;
            private const short TableColor = 2;
            private const short TableTextColor = 7;
            private const short DimLayerColor = 3;
            private const double ProfileThickness = 50d;
            /// <summary>
            /// The card's bottom strip holds two rows of this height, 840 in all, which matches the
            /// 840 used by DrawCardFormal and GetRequiredCardHeight.
            /// </summary>
            private const double InfoRowHeight = 420d;
            private const double CardMinWidth = 4200d;
            private const double CardMinHeight = 6040d;
            private const double Padding = 500d;
            private const double DetailGap = 800d;
            /// <summary>
            /// Padding around the elevation is 8% of the card's smaller side, clamped between the
            /// two limits below.
            /// </summary>
            private const double FormalDetailPaddingRatio = 0.08d;
            private const double FormalDetailMinPadding = 650d;
            private const double FormalDetailMaxPadding = 1100d;
            private const double DetailFitRatio = 0.88d;
            private const double MaxRowWidth = 32000d;
            private const double TextHeight = 180d;
            /// <summary>
            /// Three columns by four rows gives 12 cards per page.
            /// </summary>
            private const int CardsPerRow = 3;
            /// <summary>
            /// The title band is split 560 below its top, with the title above the split and four
            /// info boxes below.
            /// </summary>
            private const double PageTitleHeight = 1120d;
            private const double PageTitleGap = 180d;
            private const double PageCellGap = 0d;
            private const int RowsPerPage = 4;
            private const double PageSectionGap = 1600d;
            /// <summary>
            /// Gap left below the lowest card before the suggested next base point.
            /// </summary>
            private const double NextInsertGap = 1800d;
            private const double HorizontalInnerDimOffset = 240d;
            private const double HorizontalOuterDimOffset = 560d;
            private const double VerticalInnerDimOffset = 240d;
            private const double VerticalOuterDimOffset = 560d;

            /// <summary>
            /// Returns the number of cards drawn. It returns 0 when there is no active document or
            /// the current space cannot be opened. Layers and the dimension style are ensured
            /// first. Cards fill each page left to right and top to bottom. Everything is in one
            /// transaction, so an exception discards the whole insertion.
            /// </summary>
            public static int InsertDetails(List<SmartWindowItem> items, Point3d basePoint)
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                {
                    return 0;
                }

                var inserted = 0;
                using (document.LockDocument())
                {
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                        if (space == null)
                        {
                            return 0;
                        }

                        EnsureLayer(document.Database, transaction, OutlineLayerName, OutlineColor);
                        EnsureLayer(document.Database, transaction, TableLayerName, TableColor);
                        EnsureLayer(document.Database, transaction, DimLayerName, DimLayerColor);
                        EnsureDimensionStyle(document.Database, transaction);

                        // With items at 1500x2100 and 3000x1800, every card is 5200 wide and 6040
                        // tall.
                        var cardWidth = items.Count == 0 ? CardMinWidth : items.Max(GetRequiredCardWidth);
                        var cardHeight = items.Count == 0 ? CardMinHeight : items.Max(GetRequiredCardHeight);
                        var pageSize = CardsPerRow * RowsPerPage;
                        // Thirteen items give 2 pages; zero items still give 1 page with a header
                        // and no cards.
                        var totalPages = Math.Max(1, (int)Math.Ceiling(items.Count / (double)pageSize));
                        var pageBlockHeight = GetPageBlockHeight(cardHeight);
                        var generatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        for (var pageIndex = 0; pageIndex < totalPages; pageIndex++)
                        {
                            var pageItems = items.Skip(pageIndex * pageSize).Take(pageSize).ToList();
                            var pageRowCount = Math.Max(1, (int)Math.Ceiling(pageItems.Count / (double)CardsPerRow));
                            // Pages are spaced by the full four-row block height even when a page
                            // has fewer rows, so page tops stay evenly spaced.
                            var pageTop = basePoint.Y - pageIndex * (pageBlockHeight + PageSectionGap);
                            var pageCardsTop = pageTop - PageTitleHeight - PageTitleGap;
                            DrawPageHeader(space, transaction, basePoint.X, pageTop, cardWidth, "门窗立面详图");
                            DrawPageHeaderInfo(space, transaction, basePoint.X, pageTop, cardWidth, items.Count, pageRowCount, pageIndex + 1, totalPages, generatedAt);
                            DrawPageGrid(space, transaction, basePoint.X, pageCardsTop, cardWidth, cardHeight, pageRowCount);

                            for (var index = 0; index < pageItems.Count; index++)
                            {
                                var item = pageItems[index];
                                var rowIndex = index / CardsPerRow;
                                var columnIndex = index % CardsPerRow;
                                // Integer division centers a short last row: a single card starts
                                // in column 1, while two cards start in column 0.
                                var startColumn = GetRowStartColumn(Math.Min(CardsPerRow, pageItems.Count - rowIndex * CardsPerRow));
                                var left = basePoint.X + (startColumn + columnIndex) * (cardWidth + PageCellGap);
                                var top = pageCardsTop - rowIndex * (cardHeight + PageCellGap);
                                DrawCardFormal(space, transaction, item, left, top, cardWidth, cardHeight);
                                inserted++;
                            }
                        }

                        transaction.Commit();
                    }
                }

                return inserted;
            }

            /// <summary>
            /// Mirrors the page arithmetic of InsertDetails but uses each page's actual row count
            /// to find the lowest card bottom. For one item with card height 6040 at base Y 0, the
            /// cards span -1300 to -7340, so the total height is 7340 and the next point is at Y
            /// -9140. A negative countOverride reports the item count instead.
            /// </summary>
            public static InsertLayoutResult CalculateLayoutResult(List<SmartWindowItem> items, Point3d basePoint, int countOverride)
            {
                var source = items ?? new List<SmartWindowItem>();
                var cardWidth = source.Count == 0 ? CardMinWidth : source.Max(GetRequiredCardWidth);
                var cardHeight = source.Count == 0 ? CardMinHeight : source.Max(GetRequiredCardHeight);
                var totalPages = Math.Max(1, (int)Math.Ceiling(source.Count / (double)(CardsPerRow * RowsPerPage)));
                var pageBlockHeight = GetPageBlockHeight(cardHeight);
                var totalHeight = basePoint.Y;
                for (var pageIndex = 0; pageIndex < totalPages; pageIndex++)
                {
                    var pageItemCount = Math.Min(CardsPerRow * RowsPerPage, Math.Max(0, source.Count - pageIndex * CardsPerRow * RowsPerPage));
                    var pageRowCount = Math.Max(1, (int)Math.Ceiling(pageItemCount / (double)CardsPerRow));
                    var pageCardsTop = basePoint.Y - pageIndex * (pageBlockHeight + PageSectionGap) - PageTitleHeight - PageTitleGap;
                    var pageCardsHeight = cardHeight * pageRowCount + PageCellGap * Math.Max(0, pageRowCount - 1);
                    var pageBottom = pageCardsTop - pageCardsHeight;
                    totalHeight = Math.Min(totalHeight, pageBottom);
                }

                return new InsertLayoutResult(
                    countOverride >= 0 ? countOverride : source.Count,
                    totalPages,
                    GetPageTotalWidth(cardWidth),
                    basePoint.Y - totalHeight,
                    new Point3d(basePoint.X, totalHeight - NextInsertGap, 0d));
            }

            /// <summary>
            /// Frames the full title band across all three columns and draws the split line; the
            /// title is centered in the upper part at height 270.
            /// </summary>
            private static void DrawPageHeader(BlockTableRecord space, Transaction transaction, double left, double top, double cardWidth, string title)
            {
                var headerWidth = cardWidth * CardsPerRow + PageCellGap * (CardsPerRow - 1);
                var headerBottom = top - PageTitleHeight;
                DrawRectangle(space, transaction, left, headerBottom, left + headerWidth, top, TableLayerName, TableColor);

                var splitY = top - 560d;
                DrawLine(space, transaction, new Point3d(left, splitY, 0d), new Point3d(left + headerWidth, splitY, 0d), TableLayerName, TableColor);
                AddCenteredText(space, transaction, title, left + headerWidth * 0.5d, splitY + (top - splitY) * 0.5d, 270d, TableLayerName, TableTextColor);
            }

            /// <summary>
            /// Divides the lower title band into four equal boxes with three vertical lines and
            /// centers one label and value in each. The first value is the item count for the whole
            /// insertion, the third is this page's row count, and the fourth is the string passed
            /// in.
            /// </summary>
            private static void DrawPageHeaderInfo(BlockTableRecord space, Transaction transaction, double left, double top, double cardWidth, int itemCount, int rowCount, string generatedAt)
            {
                var headerWidth = cardWidth * CardsPerRow + PageCellGap * (CardsPerRow - 1);
                var headerBottom = top - PageTitleHeight;
                var infoTop = top - 560d;
                var infoHeight = infoTop - headerBottom;

                for (var i = 1; i < 4; i++)
                {
                    var x = left + headerWidth * i / 4d;
                    DrawLine(space, transaction, new Point3d(x, headerBottom, 0d), new Point3d(x, infoTop, 0d), TableLayerName, TableColor);
                }

                AddCenteredText(space, transaction, "鎬绘暟 " + itemCount.ToString(CultureInfo.InvariantCulture), left + headerWidth * 0.125d, headerBottom + infoHeight * 0.5d, 180d, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "鍒楁暟 " + CardsPerRow.ToString(CultureInfo.InvariantCulture), left + headerWidth * 0.375d, headerBottom + infoHeight * 0.5d, 180d, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "琛屾暟 " + rowCount.ToString(CultureInfo.InvariantCulture), left + headerWidth * 0.625d, headerBottom + infoHeight * 0.5d, 180d, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "鐢熸垚 " + (generatedAt ?? string.Empty), left + headerWidth * 0.875d, headerBottom + infoHeight * 0.5d, 180d, TableLayerName, TableTextColor);
            }

            /// <summary>
            /// Page 2 of 3 gives "2/3" followed by two spaces and the timestamp, which fills the
            /// fourth box.
            /// </summary>
            private static void DrawPageHeaderInfo(BlockTableRecord space, Transaction transaction, double left, double top, double cardWidth, int itemCount, int rowCount, int pageNumber, int totalPages, string generatedAt)
            {
                var pageInfo = pageNumber.ToString(CultureInfo.InvariantCulture) + "/" + totalPages.ToString(CultureInfo.InvariantCulture) + "  " + (generatedAt ?? string.Empty);
                DrawPageHeaderInfo(space, transaction, left, top, cardWidth, itemCount, rowCount, pageInfo);
            }

            /// <summary>
            /// Frames all three columns for every row on the page, even when the last row has fewer
            /// cards. With a zero cell gap the card rectangles share these lines.
            /// </summary>
            private static void DrawPageGrid(BlockTableRecord space, Transaction transaction, double left, double top, double cardWidth, double cardHeight, int rowCount)
            {
                var pageWidth = cardWidth * CardsPerRow + PageCellGap * (CardsPerRow - 1);
                var pageBlockHeight = cardHeight * rowCount + PageCellGap * Math.Max(0, rowCount - 1);
                var right = left + pageWidth;
                var bottom = top - pageBlockHeight;

                DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);

                for (var colIndex = 1; colIndex < CardsPerRow; colIndex++)
                {
                    var x = left + cardWidth * colIndex + PageCellGap * colIndex;
                    DrawLine(space, transaction, new Point3d(x, bottom, 0d), new Point3d(x, top, 0d), TableLayerName, TableColor);
                }

                for (var rowIndex = 1; rowIndex < rowCount; rowIndex++)
                {
                    var y = top - cardHeight * rowIndex - PageCellGap * rowIndex;
                    DrawLine(space, transaction, new Point3d(left, y, 0d), new Point3d(right, y, 0d), TableLayerName, TableColor);
                }
            }
            /// <summary>
            /// Draws the card frame and a two-row strip at the bottom, number above and size below,
            /// with labels left of a divider 920 from the left edge. The elevation is drawn in the
            /// padded area above the strip, and its dimensions follow.
            /// </summary>
            private static void DrawCardFormal(BlockTableRecord space, Transaction transaction, SmartWindowItem item, double left, double top, double cardWidth, double cardHeight)
            {
                var right = left + cardWidth;
                var bottom = top - cardHeight;
                DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);

                // The text rows are centered at 630 and 210 above the card bottom, the middles of
                // the 420 to 840 and 0 to 420 bands.
                var headerBottom = bottom + 840d;
                DrawLine(space, transaction, new Point3d(left, headerBottom, 0d), new Point3d(right, headerBottom, 0d), TableLayerName, TableColor);
                DrawLine(space, transaction, new Point3d(left, bottom + InfoRowHeight, 0d), new Point3d(right, bottom + InfoRowHeight, 0d), TableLayerName, TableColor);
                var splitX = left + 920d;
                DrawLine(space, transaction, new Point3d(splitX, bottom, 0d), new Point3d(splitX, headerBottom, 0d), TableLayerName, TableColor);
                AddCenteredText(space, transaction, "门窗编号", Mid(left, splitX), bottom + 630d, TextHeight, TableLayerName, TableTextColor);
                AddCenteredCellText(space, transaction, item.WinNo, splitX, right, bottom + 630d, TextHeight, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "洞口尺寸", Mid(left, splitX), bottom + 210d, TextHeight, TableLayerName, TableTextColor);
                AddCenteredCellText(space, transaction, FormatSize(item), splitX, right, bottom + 210d, TextHeight, TableLayerName, TableTextColor);

                var padding = GetFormalDetailPadding(cardWidth, cardHeight);
                var innerLeft = left + padding;
                var innerRight = right - padding;
                var innerBottom = headerBottom + padding;
                var innerTop = top - padding;
                // The elevation is drawn at true hole size and not scaled. GetRequiredCardWidth
                // and GetRequiredCardHeight make the padded area at least as large as the hole,
                // because padding never exceeds 1100 per side.
                var geometry = DrawWindowElevation(space, transaction, item, innerLeft, innerBottom, innerRight, innerTop);
                DrawWindowDimensions(space, transaction, item, geometry);
                return;
            }

            private static void DrawCard(BlockTableRecord space, Transaction transaction, SmartWindowItem item, double left, double top, double cardWidth, double cardHeight)
            {
                var right = left + cardWidth;
                var bottom = top - cardHeight;
                DrawRectangle(space, transaction, left, bottom, right, top, TableLayerName, TableColor);

                var headerBottom = bottom + 840d;
                DrawLine(space, transaction, new Point3d(left, headerBottom, 0d), new Point3d(right, headerBottom, 0d), TableLayerName, TableColor);
                DrawLine(space, transaction, new Point3d(left, bottom + InfoRowHeight, 0d), new Point3d(right, bottom + InfoRowHeight, 0d), TableLayerName, TableColor);
                var splitX = left + 920d;
                DrawLine(space, transaction, new Point3d(splitX, bottom, 0d), new Point3d(splitX, headerBottom, 0d), TableLayerName, TableColor);
                AddCenteredText(space, transaction, "门窗编号", Mid(left, splitX), bottom + 630d, TextHeight, TableLayerName, TableTextColor);
                AddCenteredCellText(space, transaction, item.WinNo, splitX, right, bottom + 630d, TextHeight, TableLayerName, TableTextColor);
                AddCenteredText(space, transaction, "洞口尺寸", Mid(left, splitX), bottom + 210d, TextHeight, TableLayerName, TableTextColor);
                AddCenteredCellText(space, transaction, FormatSize(item), splitX, right, bottom + 210d, TextHeight, TableLayerName, TableTextColor);

                var padding = GetFormalDetailPadding(cardWidth, cardHeight);
                var innerLeft = left + padding;
                var innerRight = right - padding;
                var innerBottom = headerBottom + padding;
                var innerTop = top - padding;
                var geometry = DrawWindowElevation(space, transaction, item, innerLeft, innerBottom, innerRight, innerTop);
                DrawWindowDimensions(space, transaction, item, geometry);
                return;
            }

            /// <summary>
            /// Draws the hole outline, the inner frame, a transom bar when the record has one, and
            /// then the leaves from left to right with mullions of frame thickness between them,
            /// each holding a sash with opening marks. Leaf widths are resolved over the inner
            /// width minus the mullions.
            /// </summary>
            private static WindowElevationGeometry DrawWindowElevation(BlockTableRecord space, Transaction transaction, SmartWindowItem item, double left, double bottom, double right, double top)
            {
                var geometry = CreateWindowElevationGeometry(item, left, bottom, right, top);
                DrawRectangle(space, transaction, geometry.DrawLeft, geometry.DrawBottom, geometry.DrawRight, geometry.DrawTop, OutlineLayerName, OutlineColor);
                DrawRectangle(space, transaction, geometry.InnerLeft, geometry.InnerBottom, geometry.InnerRight, geometry.InnerTop, OutlineLayerName, OutlineColor);

                if (geometry.HasTransom)
                {
                    DrawRectangle(space, transaction, geometry.InnerLeft, geometry.SashTop, geometry.InnerRight, geometry.SashTop + geometry.FrameThickness, OutlineLayerName, OutlineColor);
                }

                var leafCount = GetLeafCount(item.WindowStyle);
                var leafWidths = ResolveLeafWidths(item, leafCount, Math.Max((geometry.InnerRight - geometry.InnerLeft) - (leafCount - 1) * geometry.FrameThickness, 0d));
                var currentLeft = geometry.InnerLeft;

                for (var index = 0; index < leafCount; index++)
                {
                    var leftX = currentLeft;
                    // The last leaf always ends at the inner right edge, so rounding in the leaf
                    // widths leaves no gap.
                    var rightX = index == leafCount - 1 ? geometry.InnerRight : leftX + leafWidths[index];

                    if (index < leafCount - 1)
                    {
                        var mullionLeft = rightX;
                        var mullionRight = mullionLeft + geometry.FrameThickness;
                        DrawRectangle(space, transaction, mullionLeft, geometry.InnerBottom, mullionRight, geometry.SashTop, OutlineLayerName, OutlineColor);
                    }

                    DrawSash(space, transaction, item.OpenMode, leftX, geometry.InnerBottom, rightX, geometry.SashTop, index, geometry.FrameThickness);
                    currentLeft = rightX + geometry.FrameThickness;
                }

                return geometry;
            }

            /// <summary>
            /// Centers the true-size hole in the given area. The hole-width chain resolves leaf
            /// widths over the full hole width and forces the last mark to the right edge. The
            /// height chain holds the bottom, the sash top when a transom splits the hole, and the
            /// top.
            /// </summary>
            private static WindowElevationGeometry CreateWindowElevationGeometry(SmartWindowItem item, double left, double bottom, double right, double top)
            {
                var availableWidth = Math.Max(right - left, 1d);
                var availableHeight = Math.Max(top - bottom, 1d);
                var holeW = Math.Max(item.HoleW, 1d);
                var holeH = Math.Max(item.HoleH, 1d);
                var drawWidth = holeW;
                var drawHeight = holeH;
                var drawLeft = left + (availableWidth - drawWidth) * 0.5d;
                var drawBottom = bottom + (availableHeight - drawHeight) * 0.5d;
                var drawRight = drawLeft + drawWidth;
                var drawTop = drawBottom + drawHeight;
                // Frame thickness is one eighth of the smaller hole side, clamped between 18 and
                // 50: a 1500x2100 hole gets 50, and a hole 100 wide gets 18.
                var frameThickness = Math.Max(18d, Math.Min(ProfileThickness, Math.Min(drawWidth, drawHeight) / 8d));
                var innerLeft = drawLeft + frameThickness;
                var innerBottom = drawBottom + frameThickness;
                var innerRight = drawRight - frameThickness;
                var innerTop = drawTop - frameThickness;

                // Only the exact canonical value counts, and Normalize produces it for stored
                // records.
                var hasTransom = item.HasTransom == "是";
                var transomSplitY = 0d;
                var sashTop = drawTop;
                if (hasTransom)
                {
                    var innerHeight = Math.Max(holeH - frameThickness * 2d, 1d);
                    // A positive TransH is capped at the inner height. Otherwise the transom is a
                    // quarter of the inner height, but at most 600: a 2100 hole with frame 50
                    // gives 2000 inside and a transom of 500.
                    transomSplitY = item.TransH > 0d
                        ? Math.Min(item.TransH, innerHeight)
                        : Math.Min(600d, Math.Max((innerTop - innerBottom) * 0.25d, 1d));
                    sashTop = drawTop - transomSplitY;
                }

                var innerMeasureTop = hasTransom ? sashTop - frameThickness : innerTop;
                var leafCount = GetLeafCount(item.WindowStyle);
                var leafWidths = ResolveLeafWidths(item, leafCount, holeW);
                var holeSegmentXs = new List<double> { drawLeft };
                var holeSegmentRunning = drawLeft;
                for (var index = 0; index < leafWidths.Count; index++)
                {
                    holeSegmentRunning += leafWidths[index];
                    holeSegmentXs.Add(index == leafWidths.Count - 1 ? drawRight : holeSegmentRunning);
                }

                var verticalSegmentYs = new List<double> { drawBottom };
                if (hasTransom && transomSplitY > 0d && transomSplitY < holeH)
                {
                    verticalSegmentYs.Add(sashTop);
                }

                verticalSegmentYs.Add(drawTop);

                return new WindowElevationGeometry(
                    drawLeft, drawBottom, drawRight, drawTop,
                    innerLeft, innerBottom, innerRight, innerTop,
                    innerMeasureTop, frameThickness, hasTransom, sashTop,
                    holeSegmentXs, verticalSegmentYs);
            }

            /// <summary>
            /// The sash is inset by frame thickness and skipped when nothing is left. Sliding draws
            /// lines from bottom center to top right and from top center to bottom left. Top-hung
            /// draws a V from the top corners to the bottom middle. Casement draws a chevron whose
            /// point is on the left for even leaves and on the right for odd ones, so a double leaf
            /// gets mirrored marks.
            /// </summary>
            private static void DrawSash(BlockTableRecord space, Transaction transaction, string openMode, double left, double bottom, double right, double top, int index, double frameThickness)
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

                // The mode is normalized again here, so unnormalized text still selects a mark
                // style.
                var mode = AutoCadSmartWindowService.NormalizeOpenMode(openMode);
                if (mode == "推拉")
                {
                    var centerX = (sashLeft + sashRight) * 0.5d;
                    DrawLine(space, transaction, new Point3d(centerX, sashBottom, 0d), new Point3d(sashRight, sashTop, 0d), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new Point3d(centerX, sashTop, 0d), new Point3d(sashLeft, sashBottom, 0d), OutlineLayerName, OutlineColor);
                    return;
                }

                if (mode == "上悬")
                {
                    var peakX = (sashLeft + sashRight) * 0.5d;
                    DrawLine(space, transaction, new Point3d(sashLeft, sashTop, 0d), new Point3d(peakX, sashBottom, 0d), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new Point3d(sashRight, sashTop, 0d), new Point3d(peakX, sashBottom, 0d), OutlineLayerName, OutlineColor);
                    return;
                }

                var middleY = (sashBottom + sashTop) * 0.5d;
                if (index % 2 == 0)
                {
                    DrawLine(space, transaction, new Point3d(sashLeft, middleY, 0d), new Point3d(sashRight, sashTop, 0d), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new Point3d(sashLeft, middleY, 0d), new Point3d(sashRight, sashBottom, 0d), OutlineLayerName, OutlineColor);
                }
                else
                {
                    DrawLine(space, transaction, new Point3d(sashRight, middleY, 0d), new Point3d(sashLeft, sashTop, 0d), OutlineLayerName, OutlineColor);
                    DrawLine(space, transaction, new Point3d(sashRight, middleY, 0d), new Point3d(sashLeft, sashBottom, 0d), OutlineLayerName, OutlineColor);
                }
            }

            /// <summary>
            /// With no positive leaf widths, the usable width is split equally. Otherwise a leaf
            /// without a width gets an equal share and the positive widths share the rest in
            /// proportion: 600 and 900 over 1400 give 560 and 840.
            /// </summary>
            private static List<double> ResolveLeafWidths(SmartWindowItem item, int leafCount, double usableWidth)
            {
                var widths = new[] { item.Leaf1W, item.Leaf2W, item.Leaf3W, item.Leaf4W };
                var sum = widths.Take(leafCount).Where(value => value > 0d).Sum();
                if (sum > 0d)
                {
                    var missing = widths.Take(leafCount).Count(value => value <= 0d);
                    // Three leaves set to 0, 800 and 400 over 1500 give 500 for the unset leaf,
                    // then 666.67 and 333.33 sharing the remaining 1000.
                    var filledWidth = usableWidth * (leafCount - missing) / leafCount;
                    return widths
                        .Take(leafCount)
                        .Select(value => value > 0d ? filledWidth * (value / sum) : usableWidth / leafCount)
                        .ToList();
                }

                var each = leafCount <= 0 ? usableWidth : usableWidth / leafCount;
                return Enumerable.Range(0, leafCount).Select(_ => each).ToList();
            }

            /// <summary>
            /// Draws four chains: the overall height 560 left of the hole and the overall width 560
            /// below it, both labelled from the record. Segment heights are drawn 240 to the left
            /// only when a transom splits the hole, and leaf widths 240 below only when there is
            /// more than one leaf. Segment labels come from drawn coordinates, which are true size.
            /// </summary>
            private static void DrawWindowDimensions(BlockTableRecord space, Transaction transaction, SmartWindowItem item, WindowElevationGeometry geometry)
            {
                if (space == null || transaction == null || item == null || geometry == null)
                {
                    return;
                }

                var verticalOuterX = geometry.DrawLeft - 560;
                var verticalInnerX = geometry.DrawLeft - 240;
                var horizontalInnerDimY = geometry.DrawBottom - 240;
                var horizontalOuterDimY = geometry.DrawBottom - 560;

                // 1. 左侧总高线
                DrawVerticalDimension(space, transaction, geometry.DrawLeft, verticalOuterX, geometry.DrawBottom, geometry.DrawTop, FormatDimensionValue(item.HoleH));

                // 2. 左侧分段高线
                if (geometry.VerticalSegmentYs.Count > 2)
                {
                    // A 2100 hole with a 500 transom gives segments of 1600 and 500.
                    for (var i = 0; i < geometry.VerticalSegmentYs.Count - 1; i++)
                    {
                        var startY = geometry.VerticalSegmentYs[i];
                        var endY = geometry.VerticalSegmentYs[i + 1];
                        DrawVerticalDimension(space, transaction, geometry.DrawLeft, verticalInnerX, startY, endY, FormatDimensionValue(endY - startY));
                    }
                }

                // 3. 下侧分段宽线
                if (geometry.HoleSegmentXs.Count > 2)
                {
                    // A 1500 double leaf with no leaf widths gives 750 and 750.
                    for (var i = 0; i < geometry.HoleSegmentXs.Count - 1; i++)
                    {
                        var startX = geometry.HoleSegmentXs[i];
                        var endX = geometry.HoleSegmentXs[i + 1];
                        DrawHorizontalDimension(space, transaction, startX, endX, geometry.DrawBottom, horizontalInnerDimY, FormatDimensionValue(endX - startX));
                    }
                }

                // 4. 下侧总宽线
                DrawHorizontalDimension(space, transaction, geometry.DrawLeft, geometry.DrawRight, geometry.DrawBottom, horizontalOuterDimY, FormatDimensionValue(item.HoleW));
            }

            private static string BuildTypeText(SmartWindowItem item)
            {
                return item.OpenMode + item.WindowStyle + (item.HasTransom == "是" ? "有亮子" : "无亮子");
            }

            private static string BuildLeafSummary(SmartWindowItem item)
            {
                var leaves = new List<string>();
                if (item.HasTransom == "是" && item.TransH > 0d)
                {
                    leaves.Add("亮子" + Math.Round(item.TransH).ToString("0", CultureInfo.InvariantCulture));
                }

                var leafWidths = new[] { item.Leaf1W, item.Leaf2W, item.Leaf3W, item.Leaf4W };
                for (var index = 0; index < leafWidths.Length; index++)
                {
                    if (leafWidths[index] > 0d)
                    {
                        leaves.Add((index + 1).ToString(CultureInfo.InvariantCulture) + "#" + Math.Round(leafWidths[index]).ToString("0", CultureInfo.InvariantCulture));
                    }
                }

                return leaves.Count == 0 ? "按洞口均分" : string.Join(" / ", leaves);
            }

            /// <summary>
            /// Rounds both sizes and joins them with "x", giving "1500x2100".
            /// </summary>
            private static string FormatSize(SmartWindowItem item)
            {
                return Math.Round(item.HoleW).ToString("0", CultureInfo.InvariantCulture) + "x" + Math.Round(item.HoleH).ToString("0", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Math.Round rounds halves to even by default, so 750.5 gives 750 and 751.5 gives 752.
            /// </summary>
            private static string FormatDimensionValue(double value)
            {
                return Math.Round(value, 0).ToString("0", CultureInfo.InvariantCulture);
            }

            private static double Mid(double left, double right)
            {
                return (left + right) * 0.5d;
            }

            /// <summary>
            /// Returns (3 - n) / 2 with integer division, so a row of one card starts at column 1
            /// and rows of two or three start at column 0.
            /// </summary>
            private static int GetRowStartColumn(int rowItemCount)
            {
                return Math.Max(0, (CardsPerRow - Math.Max(1, rowItemCount)) / 2);
            }

            /// <summary>
            /// Always counts four rows, whatever the page actually holds: card height 6040 gives
            /// 1120 + 180 + 24160 = 25460.
            /// </summary>
            private static double GetPageBlockHeight(double cardHeight)
            {
                return PageTitleHeight + PageTitleGap + cardHeight * RowsPerPage + PageCellGap * Math.Max(0, RowsPerPage - 1);
            }

            private static double GetPageTotalWidth(double cardWidth)
            {
                return cardWidth * CardsPerRow + PageCellGap * (CardsPerRow - 1);
            }

            /// <summary>
            /// Hole width plus 2200, but at least 4200: 1500 gives 4200 and 3000 gives 5200.
            /// </summary>
            private static double GetRequiredCardWidth(SmartWindowItem item)
            {
                var holeW = Math.Max(item?.HoleW ?? 0d, 1d);
                return Math.Max(CardMinWidth, holeW + 2200d);
            }

            /// <summary>
            /// Hole height plus 2200 plus the 840 info strip, but at least 6040: 2100 gives 6040
            /// and 3500 gives 6540.
            /// </summary>
            private static double GetRequiredCardHeight(SmartWindowItem item)
            {
                var holeH = Math.Max(item?.HoleH ?? 0d, 1d);
                return Math.Max(CardMinHeight, holeH + 2200d + 840d);
            }

            /// <summary>
            /// A 4200x6040 card gives 336, raised to 650; a smaller side of 14000 gives 1120,
            /// capped at 1100.
            /// </summary>
            private static double GetFormalDetailPadding(double cardWidth, double cardHeight)
            {
                var basePadding = Math.Min(cardWidth, cardHeight) * FormalDetailPaddingRatio;
                return Math.Max(FormalDetailMinPadding, Math.Min(FormalDetailMaxPadding, basePadding));
            }

            /// <summary>
            /// Rectangles and lines are lightweight polylines appended to the space and registered
            /// with the transaction, so they are saved on commit and dropped on abort.
            /// </summary>
            private static void DrawRectangle(BlockTableRecord space, Transaction transaction, double left, double bottom, double right, double top, string layerName, short colorIndex)
            {
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new Point2d(left, bottom), 0d, 0d, 0d);
                polyline.AddVertexAt(1, new Point2d(right, bottom), 0d, 0d, 0d);
                polyline.AddVertexAt(2, new Point2d(right, top), 0d, 0d, 0d);
                polyline.AddVertexAt(3, new Point2d(left, top), 0d, 0d, 0d);
                polyline.Closed = true;
                polyline.Layer = layerName;
                polyline.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            private static void DrawLine(BlockTableRecord space, Transaction transaction, Point3d start, Point3d end, string layerName, short colorIndex)
            {
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new Point2d(start.X, start.Y), 0d, 0d, 0d);
                polyline.AddVertexAt(1, new Point2d(end.X, end.Y), 0d, 0d, 0d);
                polyline.Layer = layerName;
                polyline.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
            }

            private static void AddCenteredText(BlockTableRecord space, Transaction transaction, string text, double centerX, double centerY, double height, string layerName, short colorIndex)
            {
                var dbText = new DBText
                {
                    TextString = text ?? string.Empty,
                    Height = height,
                    Layer = layerName,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex),
                    HorizontalMode = TextHorizontalMode.TextCenter,
                    VerticalMode = TextVerticalMode.TextVerticalMid,
                    AlignmentPoint = new Point3d(centerX, centerY, 0d)
                };

                space.AppendEntity(dbText);
                transaction.AddNewlyCreatedDBObject(dbText, true);
                // Recomputes the text position from the alignment point so the middle-center
                // alignment takes effect.
                dbText.AdjustAlignment(space.Database);
            }

            private static void AddCenteredCellText(BlockTableRecord space, Transaction transaction, string text, double left, double right, double centerY, double height, string layerName, short colorIndex)
            {
                var fittedHeight = GetFittedTextHeight(text, right - left, height);
                AddCenteredText(space, transaction, text, Mid(left, right), centerY, fittedHeight, layerName, colorIndex);
            }

            /// <summary>
            /// The usable width is the cell width minus 160, but at least 120. Text that does not
            /// fit is shrunk in proportion, but never below 62% of the base height. A 1000-wide
            /// cell leaves 840, so "FM-0921A", estimated at 892.8, drops from height 180 to about
            /// 169.4.
            /// </summary>
            private static double GetFittedTextHeight(string text, double cellWidth, double baseHeight)
            {
                var sourceText = text ?? string.Empty;
                if (string.IsNullOrWhiteSpace(sourceText))
                {
                    return baseHeight;
                }

                var availableWidth = Math.Max(cellWidth - 160d, 120d);
                var estimatedWidth = EstimateTextWidth(sourceText, baseHeight);
                if (estimatedWidth <= availableWidth)
                {
                    return baseHeight;
                }

                var scaledHeight = baseHeight * (availableWidth / estimatedWidth);
                return Math.Max(baseHeight * 0.62d, scaledHeight);
            }

            /// <summary>
            /// Counts 0.35 of the height for whitespace, 0.62 for ASCII characters and 1.0 for
            /// anything else; "1500x2100" at height 180 is 9 × 0.62 × 180 = 1004.4.
            /// </summary>
            private static double EstimateTextWidth(string text, double height)
            {
                double units = 0d;
                var sourceText = text ?? string.Empty;
                for (var i = 0; i < sourceText.Length; i++)
                {
                    var ch = sourceText[i];
                    if (char.IsWhiteSpace(ch))
                    {
                        units += 0.35d;
                    }
                    else if (ch <= 127)
                    {
                        units += 0.62d;
                    }
                    else
                    {
                        units += 1.0d;
                    }
                }

                return units * height;
            }

            /// <summary>
            /// Creates the named style when missing, or opens the existing one for write, and
            /// resets every listed setting either way, so manual edits to this style are
            /// overwritten on each run. It is called once per insertion and again for each
            /// dimension. When the table or record cannot be opened, the database's current style
            /// is used.
            /// </summary>
            private static ObjectId EnsureDimensionStyle(Database database, Transaction transaction)
            {
                if (database == null || transaction == null)
                {
                    return ObjectId.Null;
                }

                var dimStyleTable = transaction.GetObject(database.DimStyleTableId, OpenMode.ForRead, false) as DimStyleTable;
                if (dimStyleTable == null)
                {
                    return database.Dimstyle;
                }

                DimStyleTableRecord style;
                ObjectId styleId;
                if (dimStyleTable.Has(DimStyleName))
                {
                    styleId = dimStyleTable[DimStyleName];
                    style = transaction.GetObject(styleId, OpenMode.ForWrite, false) as DimStyleTableRecord;
                    if (style == null)
                    {
                        return database.Dimstyle;
                    }
                }
                else
                {
                    dimStyleTable.UpgradeOpen();
                    style = new DimStyleTableRecord
                    {
                        Name = DimStyleName
                    };
                    styleId = dimStyleTable.Add(style);
                    transaction.AddNewlyCreatedDBObject(style, true);
                }

                // Dimscale 50 multiplies the other sizes, giving text 150 high, arrows 50,
                // extension overshoot 150 and gaps 50; Dimtad 1 places the text above the
                // dimension line.
                style.Dimscale = 50d;
                style.Dimtxt = 3d;
                style.Dimasz = 1d;
                style.Dimexo = 1d;
                style.Dimexe = 3d;
                style.Dimdle = 0d;
                style.Dimgap = 1d;
                style.Dimtad = 1;
                style.Dimjust = 0;
                style.Dimdec = 0;
                style.Dimtmove = 0;
                style.Dimtih = false;
                style.Dimtoh = false;
                style.Dimse1 = false;
                style.Dimse2 = false;

                // Arrow and text style are changed only when a matching entry exists; otherwise
                // the style keeps its current ones.
                var arrowId = ResolveDimArrowBlockId(database, transaction, PreferredDimArrowName);
                if (!arrowId.IsNull)
                {
                    style.Dimblk = arrowId;
                    style.Dimblk1 = arrowId;
                    style.Dimblk2 = arrowId;
                }

                var textStyleId = ResolveTextStyleId(database, transaction, PreferredDimTextStyleName);
                if (!textStyleId.IsNull)
                {
                    style.Dimtxsty = textStyleId;
                }

                return styleId;
            }

            private static ObjectId ResolveTextStyleId(Database database, Transaction transaction, string styleName)
            {
                if (database == null || transaction == null || string.IsNullOrWhiteSpace(styleName))
                {
                    return ObjectId.Null;
                }

                var textStyleTable = transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead, false) as TextStyleTable;
                if (textStyleTable == null || !textStyleTable.Has(styleName))
                {
                    return ObjectId.Null;
                }

                return textStyleTable[styleName];
            }

            /// <summary>
            /// Tries the candidate names in order after dropping blanks and case-insensitive
            /// duplicates, so "ArchTick" is tried as "ArchTick" and then "_ARCHTICK". Returns null
            /// when none is a block in this drawing.
            /// </summary>
            private static ObjectId ResolveDimArrowBlockId(Database database, Transaction transaction, string preferredArrowName)
            {
                if (database == null || transaction == null)
                {
                    return ObjectId.Null;
                }

                var blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                if (blockTable == null)
                {
                    return ObjectId.Null;
                }

                var candidates = new[]
                {
                    preferredArrowName ?? string.Empty,
                    "_" + (preferredArrowName ?? string.Empty).ToUpperInvariant(),
                    "_ARCHTICK",
                    PreferredDimArrowName
                };
                foreach (var candidate in candidates.Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (blockTable.Has(candidate))
                    {
                        return blockTable[candidate];
                    }
                }

                return ObjectId.Null;
            }

            /// <summary>
            /// Measures along a horizontal line at sourceY and places the dimension line at dimY,
            /// at the middle of the span.
            /// </summary>
            private static void DrawHorizontalDimension(BlockTableRecord space, Transaction transaction, double x1, double x2, double sourceY, double dimY, string text)
            {
                AppendAlignedDimension(space, transaction, new Point2d(x1, sourceY), new Point2d(x2, sourceY), new Point2d((x1 + x2) * 0.5, dimY), text);
            }

            /// <summary>
            /// Measures along a vertical line at sourceX and places the dimension line at dimX, at
            /// the middle of the span.
            /// </summary>
            private static void DrawVerticalDimension(BlockTableRecord space, Transaction transaction, double sourceX, double dimX, double y1, double y2, string text)
            {
                AppendAlignedDimension(space, transaction, new Point2d(sourceX, y1), new Point2d(sourceX, y2), new Point2d(dimX, (y1 + y2) * 0.5), text);
            }

            /// <summary>
            /// A non-blank override replaces the measured text. Dimension and extension lines take
            /// the dimension layer colour, and the text takes the table text colour.
            /// </summary>
            private static void AppendAlignedDimension(BlockTableRecord space, Transaction transaction, Point2d start, Point2d end, Point2d dimLinePoint, string textOverride)
            {
                var styleId = EnsureDimensionStyle(space.Database, transaction);

                var dimension = new AlignedDimension(
                    new Point3d(start.X, start.Y, 0d),
                    new Point3d(end.X, end.Y, 0d),
                    new Point3d(dimLinePoint.X, dimLinePoint.Y, 0d),
                    string.Empty,
                    styleId);

                if (!string.IsNullOrWhiteSpace(textOverride))
                {
                    dimension.DimensionText = textOverride;
                }

                dimension.Dimtfill = 0;
                dimension.Dimclrd = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, DimLayerColor);
                dimension.Dimclre = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, DimLayerColor);
                dimension.Dimclrt = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, TableTextColor);
                // SetDatabaseDefaults sets the entity's layer and colour to the current defaults,
                // so both are assigned again after it.
                dimension.SetDatabaseDefaults();
                dimension.Layer = DimLayerName;
                dimension.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, DimLayerColor);
                space.AppendEntity(dimension);
                transaction.AddNewlyCreatedDBObject(dimension, true);
            }

            /// <summary>
            /// Adds the layer only when it is absent, and an existing layer keeps its colour. The
            /// table is opened for read and upgraded only when a layer is added.
            /// </summary>
            private static void EnsureLayer(Database database, Transaction transaction, string layerName, short colorIndex)
            {
                var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (layerTable == null || layerTable.Has(layerName))
                {
                    return;
                }

                layerTable.UpgradeOpen();
                var layer = new LayerTableRecord
                {
                    Name = layerName,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
                };
                layerTable.Add(layer);
                transaction.AddNewlyCreatedDBObject(layer, true);
            }

            /// <summary>
            /// Immutable summary returned by CalculateLayoutResult; TotalHeight runs from the base
            /// point down to the lowest card bottom.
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
            /// Immutable set of coordinates built by CreateWindowElevationGeometry and read by
            /// DrawWindowElevation and DrawWindowDimensions; null segment lists become empty lists.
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
        }
    }
}
