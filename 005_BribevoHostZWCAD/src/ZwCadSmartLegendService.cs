/*
 * Runs a legend library for the ZWCAD host. Legend items live in a JSON catalog file and dialog
 * state in a JSON state file, both under the runtime data directory. Each catalog change reloads
 * the list from disk, edits cloned copies, and saves the whole list back. An empty catalog is
 * replaced by seed items before anything else uses it. Inserting a legend asks for a point, then,
 * inside one locked document transaction, makes sure the item's layer exists, draws a shape chosen
 * by category and places a centered tag beneath it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using HostColor = ZwSoft.ZwCAD.Colors.Color;
using ColorMethod = ZwSoft.ZwCAD.Colors.ColorMethod;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;
using HostApp = ZwSoft.ZwCAD.ApplicationServices.Application;

using Bribevo.Cad.Abstractions;
using Bribevo.Core.Industry.Legend;
using Bribevo.Core.Printing;

namespace Bribevo.Host.ZWCAD
{
    internal sealed class ZwCadSmartLegendService
    {
        /// <summary>
        /// Static, so every service instance shares one dialog; it is only recreated once disposed,
        /// and a recreated dialog is bound to whichever service called ShowPanel at that moment.
        /// </summary>
        private static ZwCadSmartLegendDialog _dialog;

        private readonly ZwCadHostEnvironment _environment;
        private readonly IndustrialLegendCatalogService _catalogService;
        private readonly IndustrialLegendStorageService _storageService;
        private readonly IndustrialLegendQueryService _queryService;
        private readonly string _catalogPath;
        /// <summary>
        /// Both paths are fixed at construction, so a later change to the runtime directory is not
        /// picked up by an existing instance.
        /// </summary>
        private readonly string _statePath;

        public ZwCadSmartLegendService(ZwCadHostEnvironment environment)
        {
            // A null environment is replaced with a default one, so the selection, drafting and
            // message services are always reached through a non-null object.
            _environment = environment ?? new ZwCadHostEnvironment();
            _catalogService = new IndustrialLegendCatalogService();
            _storageService = new IndustrialLegendStorageService(_catalogService);
            _queryService = new IndustrialLegendQueryService();
            string runtimeDir = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            _catalogPath = Path.Combine(runtimeDir, "industrial-legend-catalog.json");
            _statePath = Path.Combine(runtimeDir, "industrial-legend-state.json");
        }

        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new ZwCadSmartLegendDialog(this);
            }

            // State is normalized on load as well as on save, and items, state and categories are
            // pushed to the dialog on every call, even when it is already open.
            var state = _catalogService.NormalizeState(_storageService.LoadState(_statePath));
            _dialog.LoadData(LoadItems(), state, _catalogService.GetFixedCategories());
            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            // Showing a minimized form does not restore it, so the window state is reset before
            // the form is brought to the front.
            if (_dialog.WindowState == FormWindowState.Minimized)
            {
                _dialog.WindowState = FormWindowState.Normal;
            }

            _dialog.BringToFront();
            _dialog.Focus();
        }

        public IReadOnlyList<IndustrialLegendItem> LoadItems()
        {
            // Reads the catalog from disk on every call; when that load is null or empty, the
            // seeds are written first and the reloaded seeds are returned.
            return EnsureSeedItems(_storageService.LoadItems(_catalogPath));
        }

        public IReadOnlyList<IndustrialLegendItem> FilterItems(string primaryKey, string secondaryKey, string keyword, bool favoriteOnly)
        {
            // Null filter arguments become empty strings before they reach the query service; the
            // list is reloaded from disk before filtering.
            return _queryService.Filter(LoadItems(), new IndustrialLegendQueryOptions
            {
                PrimaryCategoryKey = primaryKey ?? string.Empty,
                SecondaryCategoryKey = secondaryKey ?? string.Empty,
                Keyword = keyword ?? string.Empty,
                FavoriteOnly = favoriteOnly
            });
        }

        public void SaveState(IndustrialLegendDialogState state)
        {
            // Normalization is applied before writing, so the file holds the same shape of state
            // that ShowPanel hands to the dialog.
            _storageService.SaveState(_statePath, _catalogService.NormalizeState(state));
        }

        public IReadOnlyList<LegendPrimaryCategory> GetCategories()
        {
            return _catalogService.GetFixedCategories();
        }

        public IReadOnlyList<IndustrialLegendItem> ToggleFavorite(string id)
        {
            // Edits clones of the loaded items. The id match ignores case and takes only the first
            // match. An unknown id still saves and returns the unchanged list.
            var items = LoadItems().Select(Clone).ToList();
            var target = items.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                target.IsFavorite = !target.IsFavorite;
            }

            _storageService.SaveItems(_catalogPath, items);
            return items;
        }

        public IReadOnlyList<IndustrialLegendItem> AddCustomLegend(string name, string standardCode, string preferredPrimaryKey)
        {
            var items = LoadItems().Select(Clone).ToList();
            // The category comes from the name plus the preferred key. A null or blank name is not
            // rejected, so an item with an empty name can be stored.
            var suggestion = _catalogService.SuggestCategory(name, preferredPrimaryKey);
            // The "N" format gives a 32-digit hex id with no hyphens; the only keyword is the
            // trimmed name.
            items.Add(new IndustrialLegendItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = (name ?? string.Empty).Trim(),
                StandardCode = (standardCode ?? string.Empty).Trim(),
                PrimaryCategoryKey = suggestion.PrimaryKey,
                PrimaryCategoryName = suggestion.PrimaryName,
                SecondaryCategoryKey = suggestion.SecondaryKey,
                SecondaryCategoryName = suggestion.SecondaryName,
                LayerName = suggestion.LayerName,
                TagPrefix = suggestion.TagPrefix,
                Keywords = (name ?? string.Empty).Trim(),
                UsageNote = "自定义图例",
                StandardBasis = "HG20519",
                PreviewScalePercent = 100,
                IsCustom = true
            });
            _storageService.SaveItems(_catalogPath, items);
            return items;
        }

        public LegendImportDraft CaptureLegendFromDrawing()
        {
            // A null result means nothing was picked, and the caller receives null instead of a
            // draft.
            var info = _environment.SelectionService.PromptForEntityInfo("请选择要入库的图例图元:");
            if (info == null)
            {
                return null;
            }

            var suggestedName = BuildSuggestedLegendName(info);
            return new LegendImportDraft
            {
                SuggestedName = suggestedName,
                StandardCode = "HG20519",
                SourceLayerName = info.LayerName ?? string.Empty,
                SourceEntityType = info.EntityType ?? string.Empty,
                SourceHandle = info.Handle ?? string.Empty,
                SourceDrawingPath = _environment.CurrentDrawingPath ?? string.Empty,
                SourceSummary = BuildImportSummary(info, suggestedName)
            };
        }

        /// <summary>
        /// A null draft or a blank name returns the current list without saving anything. Otherwise
        /// the picked entity's metadata is copied into a new custom item and the full list is
        /// saved.
        /// </summary>
        public IReadOnlyList<IndustrialLegendItem> ImportLegendFromDrawing(LegendImportDraft draft, string name, string standardCode, string preferredPrimaryKey)
        {
            if (draft == null || string.IsNullOrWhiteSpace(name))
            {
                return LoadItems();
            }

            var items = LoadItems().Select(Clone).ToList();
            var suggestion = _catalogService.SuggestCategory(name, preferredPrimaryKey);
            // The layer falls back to the suggested layer only when the source layer is blank.
            // Keywords join the non-blank values of name, source layer and entity type; for
            // example "Pump", "EQUIP" and "Circle" give "Pump,EQUIP,Circle". BlockName holds the
            // source entity handle, not a block name.
            items.Add(new IndustrialLegendItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = (name ?? string.Empty).Trim(),
                StandardCode = string.IsNullOrWhiteSpace(standardCode) ? "HG20519" : standardCode.Trim(),
                PrimaryCategoryKey = suggestion.PrimaryKey,
                PrimaryCategoryName = suggestion.PrimaryName,
                SecondaryCategoryKey = suggestion.SecondaryKey,
                SecondaryCategoryName = suggestion.SecondaryName,
                LayerName = string.IsNullOrWhiteSpace(draft.SourceLayerName) ? suggestion.LayerName : draft.SourceLayerName.Trim(),
                TagPrefix = suggestion.TagPrefix,
                Keywords = string.Join(",", new[] { name, draft.SourceLayerName, draft.SourceEntityType }.Where(value => !string.IsNullOrWhiteSpace(value))),
                UsageNote = "图中拾取入库",
                StandardBasis = "HG20519",
                PreviewScalePercent = 100,
                IsCustom = true,
                DwgPath = draft.SourceDrawingPath ?? string.Empty,
                BlockName = draft.SourceHandle ?? string.Empty,
                Description = draft.SourceSummary ?? string.Empty
            });
            _storageService.SaveItems(_catalogPath, items);
            return items;
        }

        public bool InsertLegend(string id)
        {
            // The lookup runs against a fresh load and ignores case; a missing id reports a
            // message and returns false before any point prompt.
            var item = LoadItems().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                _environment.MessageService.WriteMessage("未找到图例项目。");
                return false;
            }

            // A null point means the prompt was cancelled. The point's Z is dropped, so the legend
            // is drawn at elevation 0.
            var point = _environment.DraftingService.PromptForPoint("请选择图例插入点");
            if (point == null)
            {
                return false;
            }

            var inserted = InsertLegendGeometry(item, new Point3d(point.X, point.Y, 0.0));
            if (inserted)
            {
                _environment.MessageService.WriteMessage("智慧图例已插入: " + item.Name);
            }

            return inserted;
        }

        /// <summary>
        /// Returns false when there is no active document or the current space cannot be opened as
        /// a block table record; leaving the using block without Commit discards the transaction.
        /// True is returned only after commit.
        /// </summary>
        private bool InsertLegendGeometry(IndustrialLegendItem item, Point3d basePoint)
        {
            var document = HostApp.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return false;
            }

            // The document is locked because the call comes from a modeless dialog, outside a
            // command, where the database cannot be written without a lock.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                if (space == null)
                {
                    return false;
                }

                // The layer is created with ACI color 2 before any entity is assigned to it; the
                // symbol and text also get color 2 directly rather than ByLayer.
                EnsureLayer(document.Database, transaction, item.LayerName, 2);
                DrawLegendSymbol(space, transaction, item, basePoint);
                DrawTagText(space, transaction, item, basePoint);

                transaction.Commit();
            }

            return true;
        }

        /// <summary>
        /// Chooses the shape by an exact, case-sensitive match on the primary category key.
        /// instrument_control draws a circle of radius 180. valve_safety draws a 360 by 280
        /// diamond. pipe_fitting draws a 440-long horizontal line with a diagonal branch.
        /// utility_auxiliary draws an arrow pointing along +X. Any other key gets a 360 by 240
        /// rectangle.
        /// </summary>
        private static void DrawLegendSymbol(BlockTableRecord space, Transaction transaction, IndustrialLegendItem item, Point3d basePoint)
        {
            // A null key becomes empty, which matches no branch and falls through to the
            // rectangle.
            var leftKey = item.PrimaryCategoryKey ?? string.Empty;
            if (leftKey == "instrument_control")
            {
                var circle = new Circle(basePoint, Vector3d.ZAxis, 180.0);
                circle.Layer = item.LayerName;
                circle.Color = HostColor.FromColorIndex(ColorMethod.ByAci, 2);
                space.AppendEntity(circle);
                transaction.AddNewlyCreatedDBObject(circle, true);
                return;
            }

            if (leftKey == "valve_safety")
            {
                var polygon = new Polyline();
                // For a base point of (1000,500), the vertices are (820,500), (1000,640),
                // (1180,500) and (1000,360).
                polygon.AddVertexAt(0, new Point2d(basePoint.X - 180.0, basePoint.Y), 0.0, 0.0, 0.0);
                polygon.AddVertexAt(1, new Point2d(basePoint.X, basePoint.Y + 140.0), 0.0, 0.0, 0.0);
                polygon.AddVertexAt(2, new Point2d(basePoint.X + 180.0, basePoint.Y), 0.0, 0.0, 0.0);
                polygon.AddVertexAt(3, new Point2d(basePoint.X, basePoint.Y - 140.0), 0.0, 0.0, 0.0);
                polygon.Closed = true;
                polygon.Layer = item.LayerName;
                polygon.Color = HostColor.FromColorIndex(ColorMethod.ByAci, 2);
                space.AppendEntity(polygon);
                transaction.AddNewlyCreatedDBObject(polygon, true);
                return;
            }

            if (leftKey == "pipe_fitting")
            {
                AppendLine(space, transaction, new Point3d(basePoint.X - 220.0, basePoint.Y, 0.0), new Point3d(basePoint.X + 220.0, basePoint.Y, 0.0), item.LayerName, 2);
                // The branch starts at the base point and rises to (+180,+160), giving a
                // fitting-like bend off the main run.
                AppendLine(space, transaction, new Point3d(basePoint.X, basePoint.Y, 0.0), new Point3d(basePoint.X + 180.0, basePoint.Y + 160.0, 0.0), item.LayerName, 2);
                return;
            }

            if (leftKey == "utility_auxiliary")
            {
                AppendLine(space, transaction, new Point3d(basePoint.X - 220.0, basePoint.Y, 0.0), new Point3d(basePoint.X + 220.0, basePoint.Y, 0.0), item.LayerName, 2);
                // Both head strokes end at the tip (+220,0), 120 back and 80 to either side,
                // forming an arrowhead on the end of the shaft.
                AppendLine(space, transaction, new Point3d(basePoint.X + 100.0, basePoint.Y + 80.0, 0.0), new Point3d(basePoint.X + 220.0, basePoint.Y, 0.0), item.LayerName, 2);
                AppendLine(space, transaction, new Point3d(basePoint.X + 100.0, basePoint.Y - 80.0, 0.0), new Point3d(basePoint.X + 220.0, basePoint.Y, 0.0), item.LayerName, 2);
                return;
            }

            // Default for process_equipment and any unmatched key: a closed rectangle from
            // (-180,-120) to (+180,+120) around the base point.
            var square = new Polyline();
            square.AddVertexAt(0, new Point2d(basePoint.X - 180.0, basePoint.Y - 120.0), 0.0, 0.0, 0.0);
            square.AddVertexAt(1, new Point2d(basePoint.X + 180.0, basePoint.Y - 120.0), 0.0, 0.0, 0.0);
            square.AddVertexAt(2, new Point2d(basePoint.X + 180.0, basePoint.Y + 120.0), 0.0, 0.0, 0.0);
            square.AddVertexAt(3, new Point2d(basePoint.X - 180.0, basePoint.Y + 120.0), 0.0, 0.0, 0.0);
            square.Closed = true;
            square.Layer = item.LayerName;
            square.Color = HostColor.FromColorIndex(ColorMethod.ByAci, 2);
            space.AppendEntity(square);
            transaction.AddNewlyCreatedDBObject(square, true);
        }

        private static void DrawTagText(BlockTableRecord space, Transaction transaction, IndustrialLegendItem item, Point3d basePoint)
        {
            // A blank prefix leaves the bare name; otherwise, for example, prefix "PI" and name
            // "Pump" give "PI-Pump".
            var text = string.IsNullOrWhiteSpace(item.TagPrefix) ? item.Name : item.TagPrefix + "-" + item.Name;
            var dbText = new DBText
            {
                TextString = text,
                Height = 120.0
            };
            dbText.Layer = item.LayerName;
            dbText.Color = ZwSoft.ZwCAD.Colors.Color.FromColorIndex(ZwSoft.ZwCAD.Colors.ColorMethod.ByAci, 2);
            dbText.HorizontalMode = TextHorizontalMode.TextCenter;
            dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
            // The text is centered 320 below the base point, and with a height of 120 its top sits
            // near 260 below. That clears every shape, the lowest of which reaches 180 below (the
            // circle).
            dbText.AlignmentPoint = new Point3d(basePoint.X, basePoint.Y - 320.0, 0.0);
            space.AppendEntity(dbText);
            transaction.AddNewlyCreatedDBObject(dbText, true);
            // With center/middle alignment, the position is computed from AlignmentPoint only by
            // AdjustAlignment, which needs the entity's database; so it runs after the text is
            // appended.
            dbText.AdjustAlignment(space.Database);
        }

        /// <summary>
        /// Each segment is a two-vertex open polyline rather than a Line entity, on the given layer
        /// with an explicit ACI color.
        /// </summary>
        private static void AppendLine(BlockTableRecord space, Transaction transaction, Point3d start, Point3d end, string layerName, short colorIndex)
        {
            var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(start.X, start.Y), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(1, new Point2d(end.X, end.Y), 0.0, 0.0, 0.0);
            polyline.Layer = layerName;
            polyline.Color = HostColor.FromColorIndex(ColorMethod.ByAci, colorIndex);
            space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// Does nothing when the name is blank or the layer already exists; the table is upgraded
        /// to write only when a new layer has to be added.
        /// </summary>
        private static void EnsureLayer(Database database, Transaction transaction, string layerName, short colorIndex)
        {
            var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (layerTable == null || string.IsNullOrWhiteSpace(layerName))
            {
                return;
            }

            if (layerTable.Has(layerName))
            {
                return;
            }

            layerTable.UpgradeOpen();
            var record = new LayerTableRecord
            {
                Name = layerName,
                Color = HostColor.FromColorIndex(ColorMethod.ByAci, colorIndex)
            };
            layerTable.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// A non-empty list is returned as is. Otherwise the seeds are saved and read back, so
        /// callers get the stored form of the seeds instead of the in-memory objects.
        /// </summary>
        private IReadOnlyList<IndustrialLegendItem> EnsureSeedItems(IReadOnlyList<IndustrialLegendItem> current)
        {
            if (current != null && current.Count > 0)
            {
                return current;
            }

            var seeds = BuildSeedItems();
            _storageService.SaveItems(_catalogPath, seeds);
            return _storageService.LoadItems(_catalogPath);
        }

        /// <summary>
        /// Six seeds. The preferred keys cover each drawing branch once, and process_equipment
        /// twice; the actual key of each seed is whatever SuggestCategory returns.
        /// </summary>
        private List<IndustrialLegendItem> BuildSeedItems()
        {
            return new List<IndustrialLegendItem>
            {
                CreateSeed("离心泵", "P-101", "process_equipment"),
                CreateSeed("塔器", "T-101", "process_equipment"),
                CreateSeed("弯头", "EL-90", "pipe_fitting"),
                CreateSeed("截止阀", "V-101", "valve_safety"),
                CreateSeed("温度变送器", "TT-101", "instrument_control"),
                CreateSeed("流向箭头", "AR-01", "utility_auxiliary")
            };
        }

        /// <summary>
        /// Seeds leave IsCustom and IsFavorite at their defaults, which separates them from items
        /// added by the user or picked from the drawing.
        /// </summary>
        private IndustrialLegendItem CreateSeed(string name, string standardCode, string preferredPrimaryKey)
        {
            var suggestion = _catalogService.SuggestCategory(name, preferredPrimaryKey);
            return new IndustrialLegendItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                StandardCode = standardCode,
                PrimaryCategoryKey = suggestion.PrimaryKey,
                PrimaryCategoryName = suggestion.PrimaryName,
                SecondaryCategoryKey = suggestion.SecondaryKey,
                SecondaryCategoryName = suggestion.SecondaryName,
                LayerName = suggestion.LayerName,
                TagPrefix = suggestion.TagPrefix,
                Keywords = name,
                UsageNote = "兼容宿主内置图例",
                StandardBasis = "HG20519",
                PreviewScalePercent = 100
            };
        }

        /// <summary>
        /// Copies each listed property into a new object, so flag and field edits do not touch the
        /// objects returned by the load.
        /// </summary>
        private static IndustrialLegendItem Clone(IndustrialLegendItem item)
        {
            return new IndustrialLegendItem
            {
                Id = item.Id,
                Name = item.Name,
                PrimaryCategoryKey = item.PrimaryCategoryKey,
                PrimaryCategoryName = item.PrimaryCategoryName,
                SecondaryCategoryKey = item.SecondaryCategoryKey,
                SecondaryCategoryName = item.SecondaryCategoryName,
                StandardCode = item.StandardCode,
                LayerName = item.LayerName,
                TagPrefix = item.TagPrefix,
                UsageNote = item.UsageNote,
                Keywords = item.Keywords,
                DwgPath = item.DwgPath,
                BlockName = item.BlockName,
                EquipmentTag = item.EquipmentTag,
                Medium = item.Medium,
                InstrumentCode = item.InstrumentCode,
                StandardBasis = item.StandardBasis,
                PreviewScalePercent = item.PreviewScalePercent,
                IsFavorite = item.IsFavorite,
                IsCustom = item.IsCustom,
                Category = item.Category,
                Description = item.Description
            };
        }

        private string BuildImportSummary(CadSelectedEntityInfo info, string suggestedName)
        {
            // Bounds are printed with at most two decimals, for example (12.5,3) - (40.25,10); if
            // either corner is missing, a fixed "not obtained" text is used instead.
            var range = info?.MinPoint != null && info.MaxPoint != null
                ? string.Format("范围: ({0:0.##},{1:0.##}) - ({2:0.##},{3:0.##})",
                    info.MinPoint.X, info.MinPoint.Y, info.MaxPoint.X, info.MaxPoint.Y)
                : "范围: 未获取";
            // The summary is a multi-line text: source drawing name, suggested name, layer, type,
            // handle and range, one per line.
            return "拾取来源: " + _environment.CurrentDrawingName + Environment.NewLine
                + "建议名称: " + suggestedName + Environment.NewLine
                + "图层: " + (info?.LayerName ?? string.Empty) + Environment.NewLine
                + "类型: " + (info?.EntityType ?? string.Empty) + Environment.NewLine
                + "句柄: " + (info?.Handle ?? string.Empty) + Environment.NewLine
                + range;
        }

        /// <summary>
        /// Uses the layer name, or the entity type when the layer is blank. Then it strips known
        /// prefixes and turns separators into spaces; for example "BRIBEVO-PUMP_A" becomes "PUMP
        /// A". An empty result falls back to the default custom-legend name.
        /// </summary>
        private static string BuildSuggestedLegendName(CadSelectedEntityInfo info)
        {
            var raw = info?.LayerName;
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = info?.EntityType;
            }

            // Replace removes every occurrence, not only a leading one. The prefixes must be
            // removed before hyphens become spaces, or "ZT-" and the others would no longer match.
            raw = (raw ?? string.Empty)
                .Replace("BRIBEVO-", string.Empty)
                .Replace("ZT-", string.Empty)
                .Replace("JZ-", string.Empty)
                .Replace("_", " ")
                .Replace("-", " ")
                .Trim();
            return string.IsNullOrWhiteSpace(raw) ? "自定义图例" : raw;
        }
    }
}
