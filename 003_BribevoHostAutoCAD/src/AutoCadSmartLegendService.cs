/*
 * Manages a catalog of industrial legend items kept in a JSON file and the dialog state kept in a
 * second JSON file, both in the runtime data directory, and places chosen legends into the active
 * AutoCAD drawing. Every read goes back to the file. If the stored catalog is empty, six seed
 * items are written first. Each change loads the whole list, clones it, edits the copy and writes
 * the full list back. Insertion looks up the item, asks for a point, then locks the document and,
 * in one transaction, makes sure the layer exists, draws the symbol and the tag text, and commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using autoApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using dbObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using dbObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using cadDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using colorMethod = Autodesk.AutoCAD.Colors.ColorMethod;
using cadColor = Autodesk.AutoCAD.Colors.Color;
using cadCircle = Autodesk.AutoCAD.DatabaseServices.Circle;
using cadDBText = Autodesk.AutoCAD.DatabaseServices.DBText;
using cadEntityHost = Autodesk.AutoCAD.DatabaseServices.Entity;
using cadLayerTable = Autodesk.AutoCAD.DatabaseServices.LayerTable;
using cadLayerTableRecord = Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
using cadPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using cadSymbolTable = Autodesk.AutoCAD.DatabaseServices.SymbolTable;
using cadBlockTableRecord = Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
using cadOpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using cadTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using cadRegAppTable = Autodesk.AutoCAD.DatabaseServices.RegAppTable;
using cadTextHorizontalMode = Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode;
using cadTextVerticalMode = Autodesk.AutoCAD.DatabaseServices.TextVerticalMode;
using cadPoint2d = Autodesk.AutoCAD.Geometry.Point2d;
using cadPoint3d = Autodesk.AutoCAD.Geometry.Point3d;
using cadVector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using Bribevo.Core.Ui;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Industry.Legend;
using Bribevo.Core.Printing;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadSmartLegendService
    {
        /// <summary>
        /// Static, so every service instance shares one dialog window. A new dialog is built only
        /// when none exists or the old one was disposed, and it keeps the service instance that
        /// created it.
        /// </summary>
        private static AutoCadSmartLegendDialog _dialog;
        private readonly AutoCadHostEnvironment _environment;
        private readonly IndustrialLegendCatalogService _catalogService;
        private readonly IndustrialLegendStorageService _storageService;
        private readonly IndustrialLegendQueryService _queryService;
        /// <summary>
        /// Full path of the catalog JSON that LoadItems reads and that ToggleFavorite,
        /// AddCustomLegend, ImportLegendFromDrawing and EnsureSeedItems rewrite in full.
        /// </summary>
        private readonly string _catalogPath;
        private readonly string _statePath;

        /// <summary>
        /// A null environment is replaced by a fresh AutoCadHostEnvironment, so _environment is
        /// never null. The storage service is given the same catalog service that later normalizes
        /// state and suggests categories.
        /// </summary>
        public AutoCadSmartLegendService(AutoCadHostEnvironment environment)
        {
            _environment = environment ?? new AutoCadHostEnvironment();
            _catalogService = new IndustrialLegendCatalogService();
            _storageService = new IndustrialLegendStorageService(_catalogService);
            _queryService = new IndustrialLegendQueryService();
            var runtimeRoot = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            _catalogPath = System.IO.Path.Combine(runtimeRoot, "industrial-legend-catalog.json");
            _statePath = System.IO.Path.Combine(runtimeRoot, "industrial-legend-state.json");
        }

        /// <summary>
        /// Reloads items, state and categories on every call, even when the dialog is already open,
        /// so the panel shows the current file contents. It then shows, un-minimizes and focuses
        /// the window.
        /// </summary>
        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new AutoCadSmartLegendDialog(this);
            }

            // State is normalized on the way in here and on the way out in SaveState, so the
            // dialog only ever sees normalized state.
            var state = _catalogService.NormalizeState(_storageService.LoadState(_statePath));
            _dialog.LoadData(
                LoadItems(),
                state,
                _catalogService.GetFixedCategories());

            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            if (_dialog.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                _dialog.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }

            _dialog.BringToFront();
            _dialog.Focus();
        }

        /// <summary>
        /// There is no cache, so each call reads the catalog file. An empty or null result triggers
        /// seeding in EnsureSeedItems.
        /// </summary>
        public IReadOnlyList<IndustrialLegendItem> LoadItems()
        {
            return EnsureSeedItems(_storageService.LoadItems(_catalogPath));
        }

        public IReadOnlyList<IndustrialLegendItem> FilterItems(
            string primaryKey,
            string secondaryKey,
            string keyword,
            bool favoriteOnly)
        {
            // Null filter arguments become empty strings before reaching the query service. The
            // filter runs over a freshly loaded list, not over what the dialog last showed.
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
            _storageService.SaveState(_statePath, _catalogService.NormalizeState(state));
        }

        public IReadOnlyList<LegendPrimaryCategory> GetCategories()
        {
            return _catalogService.GetFixedCategories();
        }

        /// <summary>
        /// Works on clones of the loaded items and writes the whole list back. The id is matched
        /// ignoring case. If no item matches, the list is still saved and returned with no item
        /// changed. The return value is the full catalog, not only the toggled item.
        /// </summary>
        public IReadOnlyList<IndustrialLegendItem> ToggleFavorite(string id)
        {
            var items = LoadItems().Select(Clone).ToList();
            var target = items.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                target.IsFavorite = !target.IsFavorite;
            }

            _storageService.SaveItems(_catalogPath, items);
            return items;
        }

        /// <summary>
        /// Category keys and names, layer and tag prefix all come from SuggestCategory, using the
        /// name and the preferred primary key. A null name or code becomes an empty string. The
        /// trimmed name also serves as the only keyword. The id is a GUID in "N" form, 32 hex
        /// digits with no hyphens.
        /// </summary>
        public IReadOnlyList<IndustrialLegendItem> AddCustomLegend(string name, string standardCode, string preferredPrimaryKey)
        {
            var items = LoadItems().Select(Clone).ToList();
            var suggestion = _catalogService.SuggestCategory(name, preferredPrimaryKey);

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
            // A null result means the pick produced no entity, and the method then returns null
            // rather than a draft.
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
        /// If the draft is null or the name is blank, returns the current catalog without saving
        /// anything. Otherwise a new custom item is appended and the whole list is saved.
        /// </summary>
        public IReadOnlyList<IndustrialLegendItem> ImportLegendFromDrawing(
            LegendImportDraft draft,
            string name,
            string standardCode,
            string preferredPrimaryKey)
        {
            if (draft == null || string.IsNullOrWhiteSpace(name))
            {
                return LoadItems();
            }

            var items = LoadItems().Select(Clone).ToList();
            var suggestion = _catalogService.SuggestCategory(name, preferredPrimaryKey);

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

        /// <summary>
        /// Returns false in three cases: the id is unknown (a message is written), no point is
        /// picked, or InsertLegendGeometry fails. The success message is written only after
        /// geometry was committed.
        /// </summary>
        public bool InsertLegend(string id)
        {
            var item = LoadItems().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                _environment.MessageService.WriteMessage("未找到图例项目。");
                return false;
            }

            var point = _environment.DraftingService.PromptForPoint("请选择图例插入点");
            if (point == null)
            {
                return false;
            }

            // The picked point's X and Y are kept and Z is set to 0, so the legend always sits at
            // elevation zero.
            var inserted = InsertLegendGeometry(item, new cadPoint3d(point.X, point.Y, 0));
            if (inserted)
            {
                _environment.MessageService.WriteMessage("智慧图例已插入: " + item.Name);
            }

            return inserted;
        }

        /// <summary>
        /// Uses the application's active document, not the environment. The document lock lets the
        /// database be written from outside a command context. The transaction commits only after
        /// the layer, symbol and text have all been added.
        /// </summary>
        private bool InsertLegendGeometry(IndustrialLegendItem item, cadPoint3d basePoint)
        {
            var doc = autoApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return false;
            }

            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // If the current space cannot be opened as a block table record, the method
                // returns before Commit. Disposing the transaction then discards it and nothing is
                // drawn.
                if (!(tr.GetObject(doc.Database.CurrentSpaceId, cadOpenMode.ForWrite) is cadBlockTableRecord space))
                {
                    return false;
                }

                // The layer is created before any entity is assigned to it, with ACI colour 2 as
                // the layer colour.
                EnsureLayer(doc.Database, tr, item.LayerName, 2);
                DrawLegendSymbol(space, tr, item, basePoint);
                DrawTagText(space, tr, item, basePoint);
                tr.Commit();
            }

            return true;
        }

        /// <summary>
        /// Chooses the shape by an exact, case-sensitive match on the primary category key, and
        /// every shape is centred on basePoint. Instrument items get a circle of radius 180. Valve
        /// items get a diamond 360 wide and 280 tall. Pipe fittings get a 440-long horizontal
        /// stroke plus a diagonal to (+180, +160). Utility items get a horizontal stroke with a
        /// two-stroke arrowhead at the right end. Any other or null key falls through to a 360 by
        /// 240 rectangle.
        /// </summary>
        private static void DrawLegendSymbol(cadBlockTableRecord space, cadTransaction transaction, IndustrialLegendItem item, cadPoint3d basePoint)
        {
            var category = item.PrimaryCategoryKey ?? string.Empty;
            if (category == "instrument_control")
            {
                var circle = new cadCircle(basePoint, cadVector3d.ZAxis, 180d);
                circle.Layer = item.LayerName;
                circle.Color = cadColor.FromColorIndex(colorMethod.ByAci, 2);
                space.AppendEntity(circle);
                transaction.AddNewlyCreatedDBObject(circle, true);
                return;
            }

            if (category == "valve_safety")
            {
                var diamond = new cadPolyline();
                diamond.AddVertexAt(0, new cadPoint2d(basePoint.X - 180d, basePoint.Y), 0d, 0d, 0d);
                diamond.AddVertexAt(1, new cadPoint2d(basePoint.X, basePoint.Y + 140d), 0d, 0d, 0d);
                diamond.AddVertexAt(2, new cadPoint2d(basePoint.X + 180d, basePoint.Y), 0d, 0d, 0d);
                diamond.AddVertexAt(3, new cadPoint2d(basePoint.X, basePoint.Y - 140d), 0d, 0d, 0d);
                diamond.Closed = true;
                diamond.Layer = item.LayerName;
                diamond.Color = cadColor.FromColorIndex(colorMethod.ByAci, 2);
                space.AppendEntity(diamond);
                transaction.AddNewlyCreatedDBObject(diamond, true);
                return;
            }

            if (category == "pipe_fitting")
            {
                AppendLine(space, transaction, new cadPoint3d(basePoint.X - 220d, basePoint.Y, 0d), new cadPoint3d(basePoint.X + 220d, basePoint.Y, 0d), item.LayerName, 2);
                AppendLine(space, transaction, new cadPoint3d(basePoint.X, basePoint.Y, 0d), new cadPoint3d(basePoint.X + 180d, basePoint.Y + 160d, 0d), item.LayerName, 2);
                return;
            }

            if (category == "utility_auxiliary")
            {
                AppendLine(space, transaction, new cadPoint3d(basePoint.X - 220d, basePoint.Y, 0d), new cadPoint3d(basePoint.X + 220d, basePoint.Y, 0d), item.LayerName, 2);
                // The two strokes run from (+100, ±80) to the right end of the line at (+220, 0),
                // forming an arrowhead that points to the right.
                AppendLine(space, transaction, new cadPoint3d(basePoint.X + 100d, basePoint.Y + 80d, 0d), new cadPoint3d(basePoint.X + 220d, basePoint.Y, 0d), item.LayerName, 2);
                AppendLine(space, transaction, new cadPoint3d(basePoint.X + 100d, basePoint.Y - 80d, 0d), new cadPoint3d(basePoint.X + 220d, basePoint.Y, 0d), item.LayerName, 2);
                return;
            }

            var box = new cadPolyline();
            box.AddVertexAt(0, new cadPoint2d(basePoint.X - 180d, basePoint.Y - 120d), 0d, 0d, 0d);
            box.AddVertexAt(1, new cadPoint2d(basePoint.X + 180d, basePoint.Y - 120d), 0d, 0d, 0d);
            box.AddVertexAt(2, new cadPoint2d(basePoint.X + 180d, basePoint.Y + 120d), 0d, 0d, 0d);
            box.AddVertexAt(3, new cadPoint2d(basePoint.X - 180d, basePoint.Y + 120d), 0d, 0d, 0d);
            box.Closed = true;
            box.Layer = item.LayerName;
            box.Color = cadColor.FromColorIndex(colorMethod.ByAci, 2);
            space.AppendEntity(box);
            transaction.AddNewlyCreatedDBObject(box, true);
        }

        /// <summary>
        /// The label is placed centred 320 units below the base point, under every shape. The
        /// tallest shape reaches only 140 below the point, and the text is 120 high.
        /// </summary>
        private static void DrawTagText(cadBlockTableRecord space, cadTransaction transaction, IndustrialLegendItem item, cadPoint3d basePoint)
        {
            // A non-blank prefix is joined to the name with a hyphen. For example, prefix "P" and
            // name "Pump" give "P-Pump". A blank prefix leaves just the name.
            var tag = string.IsNullOrWhiteSpace(item.TagPrefix) ? item.Name : item.TagPrefix + "-" + item.Name;
            var text = new cadDBText
            {
                TextString = tag,
                Height = 120d,
                Layer = item.LayerName,
                Color = cadColor.FromColorIndex(colorMethod.ByAci, 2),
                HorizontalMode = cadTextHorizontalMode.TextCenter,
                VerticalMode = cadTextVerticalMode.TextVerticalMid,
                AlignmentPoint = new cadPoint3d(basePoint.X, basePoint.Y - 320d, 0d)
            };

            space.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
            // With centre and middle justification, DBText places itself by AlignmentPoint.
            // AdjustAlignment recomputes its position against the database once the text has been
            // appended.
            text.AdjustAlignment(space.Database);
        }

        /// <summary>
        /// Draws a segment as an open two-vertex lightweight polyline, not a Line entity, with the
        /// given layer and ACI colour. Only X and Y of the points are used.
        /// </summary>
        private static void AppendLine(cadBlockTableRecord space, cadTransaction transaction, cadPoint3d start, cadPoint3d end, string layerName, short colorIndex)
        {
            var line = new cadPolyline();
            line.AddVertexAt(0, new cadPoint2d(start.X, start.Y), 0d, 0d, 0d);
            line.AddVertexAt(1, new cadPoint2d(end.X, end.Y), 0d, 0d, 0d);
            line.Layer = layerName;
            line.Color = cadColor.FromColorIndex(colorMethod.ByAci, colorIndex);
            space.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
        }

        /// <summary>
        /// Does nothing when the layer table cannot be read, the name is blank, or the layer
        /// already exists. An existing layer keeps its colour. The table is upgraded to write mode
        /// only when a layer has to be added.
        /// </summary>
        private static void EnsureLayer(Autodesk.AutoCAD.DatabaseServices.Database database, cadTransaction transaction, string layerName, short colorIndex)
        {
            var table = transaction.GetObject(database.LayerTableId, cadOpenMode.ForRead) as cadLayerTable;
            if (table == null || string.IsNullOrWhiteSpace(layerName))
            {
                return;
            }

            if (table.Has(layerName))
            {
                return;
            }

            table.UpgradeOpen();
            var layer = new cadLayerTableRecord
            {
                Name = layerName,
                Color = cadColor.FromColorIndex(colorMethod.ByAci, colorIndex)
            };
            table.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
        }

        /// <summary>
        /// A non-empty list is passed through untouched. Otherwise the seeds are saved and then
        /// read back, so the caller gets the items exactly as storage persisted them.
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
        /// One seed for each category key that DrawLegendSymbol tests, plus two process_equipment
        /// seeds that fall through to the rectangle.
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
        /// Seeds take their category data from SuggestCategory like user items, but IsCustom and
        /// IsFavorite keep their default values. Each seeding run creates new ids.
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
        /// Copies the item property by property. Every mutating method saves these copies, so a
        /// property added to IndustrialLegendItem but not copied here is dropped from the file on
        /// the next toggle, add or import.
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

        /// <summary>
        /// Builds six lines joined by Environment.NewLine: drawing name, suggested name, layer,
        /// type, handle and extents. The extents use at most two decimals, so a min of (12.5, 0)
        /// and a max of (100.254, 40) read "(12.5,0) - (100.25,40)". If either point is missing,
        /// the extents line uses a fallback text instead.
        /// </summary>
        private string BuildImportSummary(CadSelectedEntityInfo info, string suggestedName)
        {
            var minText = info?.MinPoint == null || info.MaxPoint == null
                ? "范围: 未获取"
                : string.Format(
                    "范围: ({0:0.##},{1:0.##}) - ({2:0.##},{3:0.##})",
                    info.MinPoint.X,
                    info.MinPoint.Y,
                    info.MaxPoint.X,
                    info.MaxPoint.Y);

            return string.Join(
                Environment.NewLine,
                new[]
                {
                    "拾取来源: " + _environment.CurrentDrawingName,
                    "建议名称: " + suggestedName,
                    "图层: " + (info?.LayerName ?? string.Empty),
                    "类型: " + (info?.EntityType ?? string.Empty),
                    "句柄: " + (info?.Handle ?? string.Empty),
                    minText
                });
        }

        /// <summary>
        /// Starts from the layer name, or from the entity type when the layer is blank. The three
        /// markers are removed wherever they occur in the text, not only at the start. Underscores
        /// and hyphens become spaces. For example, "BRIBEVO-PUMP_A" becomes "PUMP A". An empty
        /// result falls back to the default custom-legend label.
        /// </summary>
        private static string BuildSuggestedLegendName(CadSelectedEntityInfo info)
        {
            var baseText = info?.LayerName;
            if (string.IsNullOrWhiteSpace(baseText))
            {
                baseText = info?.EntityType;
            }

            baseText = (baseText ?? string.Empty)
                .Replace("BRIBEVO-", string.Empty)
                .Replace("ZT-", string.Empty)
                .Replace("JZ-", string.Empty)
                .Replace("_", " ")
                .Replace("-", " ")
                .Trim();

            return string.IsNullOrWhiteSpace(baseText) ? "自定义图例" : baseText;
        }
    }
}
