/*
 * Keeps a legend catalog and a dialog state as JSON files in the runtime data directory, and draws
 * legend symbols into the active GstarCAD drawing. Every read goes through LoadItems, which writes
 * six built-in items to the catalog file when storage returns no items. ToggleFavorite,
 * AddCustomLegend and ImportLegendFromDrawing each clone the loaded list, change the copies, save
 * the whole list and return it, so the dialog receives the list as it was just written.
 * InsertLegend asks for a point, then adds a shape chosen by primary category and a tag text on
 * one layer inside a single locked transaction. ShowPanel reuses one dialog that is shared across
 * all service instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Industry.Legend;
using Bribevo.Core.Printing;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadSmartLegendService
    {
        private readonly GcadCadHostEnvironment _environment;
        private readonly IndustrialLegendCatalogService _catalogService;
        private readonly IndustrialLegendStorageService _storageService;
        private readonly IndustrialLegendQueryService _queryService;
        private readonly string _catalogPath;
        private readonly string _statePath;
        /// <summary>
        /// Static, so it is shared by every service instance. A dialog built by an earlier instance
        /// keeps that instance's adapter until the dialog is disposed, even when ShowPanel runs on
        /// a newer instance.
        /// </summary>
        private static GcadCadSmartLegendDialog _dialog;

        /// <summary>
        /// A null environment is replaced with a default one, so _environment is never null
        /// afterwards.
        /// </summary>
        public GcadCadSmartLegendService(GcadCadHostEnvironment environment)
        {
            _environment = environment ?? new GcadCadHostEnvironment();
            _catalogService = new IndustrialLegendCatalogService();
            _storageService = new IndustrialLegendStorageService(_catalogService);
            _queryService = new IndustrialLegendQueryService();

            // The catalog file and the state file share the runtime data directory and are kept
            // under fixed file names.
            string runtimeDir = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            _catalogPath = Path.Combine(runtimeDir, "industrial-legend-catalog.json");
            _statePath = Path.Combine(runtimeDir, "industrial-legend-state.json");
        }

        /// <summary>
        /// A disposed or missing dialog is rebuilt. The dialog is reloaded with fresh items, state
        /// and categories on every call, even when it is already open.
        /// </summary>
        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new GcadCadSmartLegendDialog(this);
            }

            // The stored state is normalized on load here, and also before saving in SaveState, so
            // the dialog only receives normalized state.
            IndustrialLegendDialogState state = _catalogService.NormalizeState(_storageService.LoadState(_statePath));
            _dialog.LoadData(LoadItems(), state, _catalogService.GetFixedCategories());
            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            // Show leaves a minimized window minimized, so it is restored here before the dialog
            // is brought to the front.
            if (_dialog.WindowState == FormWindowState.Minimized)
            {
                _dialog.WindowState = FormWindowState.Normal;
            }

            _dialog.BringToFront();
            _dialog.Focus();
        }

        /// <summary>
        /// Nothing is cached: each call reads the catalog file again and seeds it if the result is
        /// empty.
        /// </summary>
        public IReadOnlyList<IndustrialLegendItem> LoadItems()
        {
            return EnsureSeedItems(_storageService.LoadItems(_catalogPath));
        }

        public IReadOnlyList<IndustrialLegendItem> FilterItems(string primaryKey, string secondaryKey, string keyword, bool favoriteOnly)
        {
            // Null filter arguments become empty strings, so the query service never gets nulls.
            // Filtering runs on a fresh load, not on the list the dialog shows.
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
            // The state is normalized before it is written, matching the normalization ShowPanel
            // applies when reading.
            _storageService.SaveState(_statePath, _catalogService.NormalizeState(state));
        }

        public IReadOnlyList<LegendPrimaryCategory> GetCategories()
        {
            return _catalogService.GetFixedCategories();
        }

        public IReadOnlyList<IndustrialLegendItem> ToggleFavorite(string id)
        {
            // The change is made on clones of the loaded items. Ids are compared
            // case-insensitively, and only the first match is toggled.
            List<IndustrialLegendItem> items = LoadItems().Select(Clone).ToList();
            IndustrialLegendItem item = items.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                item.IsFavorite = !item.IsFavorite;
            }

            // An unknown id still rewrites the catalog, unchanged, and returns it.
            _storageService.SaveItems(_catalogPath, items);
            return items;
        }

        public IReadOnlyList<IndustrialLegendItem> AddCustomLegend(string name, string standardCode, string preferredPrimaryKey)
        {
            List<IndustrialLegendItem> items = LoadItems().Select(Clone).ToList();
            // The category, layer and tag prefix all come from the suggestion for the name and the
            // preferred primary key.
            LegendCategorySuggestion suggestion = _catalogService.SuggestCategory(name, preferredPrimaryKey);
            // The Id is a new GUID in "N" format, which is 32 hex digits with no hyphens. Name and
            // code are trimmed, with null read as empty. The name also serves as the only keyword.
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
            // The user picks an entity. A null result means nothing was picked, and then no draft
            // is built.
            CadSelectedEntityInfo info = _environment.SelectionService.PromptForEntityInfo("请选择要入库的图例图元:");
            if (info == null)
            {
                return null;
            }

            string suggestedName = BuildSuggestedLegendName(info);
            // The draft is not saved. It only carries what ImportLegendFromDrawing needs later,
            // and it defaults the standard code.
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

        public IReadOnlyList<IndustrialLegendItem> ImportLegendFromDrawing(LegendImportDraft draft, string name, string standardCode, string preferredPrimaryKey)
        {
            // A missing draft or a blank name adds nothing, does not write the catalog, and
            // returns the current list.
            if (draft == null || string.IsNullOrWhiteSpace(name))
            {
                return LoadItems();
            }

            List<IndustrialLegendItem> items = LoadItems().Select(Clone).ToList();
            LegendCategorySuggestion suggestion = _catalogService.SuggestCategory(name, preferredPrimaryKey);
            // A blank standard code falls back to the default code. The draft's source layer takes
            // priority over the suggested layer. Keywords join the non-blank values of name,
            // source layer and entity type: for example "Pump", "EQ", "" gives "Pump,EQ".
            // BlockName stores the source handle.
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
            // The id is matched case-insensitively. An unknown id writes a message and returns
            // false.
            IndustrialLegendItem item = LoadItems().FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                _environment.MessageService.WriteMessage("未找到图例项目。");
                return false;
            }

            // A null point is treated as a cancelled prompt: the method returns false and writes
            // no message.
            CadPoint point = _environment.DraftingService.PromptForPoint("请选择图例插入点");
            if (point == null)
            {
                return false;
            }

            // Z is forced to 0, so the legend is always placed in the XY plane of the current
            // space.
            bool inserted = InsertLegendGeometry(item, new Point3d(point.X, point.Y, 0));
            if (inserted)
            {
                _environment.MessageService.WriteMessage("智慧图例已插入: " + item.Name);
            }

            return inserted;
        }

        /// <summary>
        /// Returns false when there is no active document, or when the current space does not open
        /// as a block table record. In that second case the transaction is disposed without Commit,
        /// so nothing is written.
        /// </summary>
        private bool InsertLegendGeometry(IndustrialLegendItem item, Point3d basePoint)
        {
            Document document = GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return false;
            }

            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (space == null)
                    {
                        return false;
                    }

                    // The layer is created before any entity is assigned to it. Layer color index
                    // 2 matches the color set on each entity.
                    EnsureLayer(document.Database, transaction, item.LayerName, 2);
                    DrawLegendSymbol(space, transaction, item, basePoint);
                    DrawTagText(space, transaction, item, basePoint);
                    transaction.Commit();
                }
            }

            return true;
        }

        /// <summary>
        /// Chooses the shape by an exact, case-sensitive match on the primary key. Sizes are in
        /// drawing units around basePoint: a circle of radius 180; a diamond 360 wide and 280 tall;
        /// a 440-long line with a branch from the base to (+180,+160); a 440-long line with two
        /// strokes meeting its right end as an arrowhead. Any other key gets a 360×240 rectangle.
        /// Everything uses ACI color 2.
        /// </summary>
        private static void DrawLegendSymbol(BlockTableRecord space, Transaction transaction, IndustrialLegendItem item, Point3d basePoint)
        {
            string primaryKey = item.PrimaryCategoryKey ?? string.Empty;
            if (primaryKey == "instrument_control")
            {
                Circle circle = new Circle(basePoint, Vector3d.ZAxis, 180);
                circle.Layer = item.LayerName;
                circle.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
                space.AppendEntity(circle);
                transaction.AddNewlyCreatedDBObject(circle, true);
                return;
            }

            if (primaryKey == "valve_safety")
            {
                Polyline polyline = new Polyline();
                polyline.AddVertexAt(0, new Point2d(basePoint.X - 180, basePoint.Y), 0, 0, 0);
                polyline.AddVertexAt(1, new Point2d(basePoint.X, basePoint.Y + 140), 0, 0, 0);
                polyline.AddVertexAt(2, new Point2d(basePoint.X + 180, basePoint.Y), 0, 0, 0);
                polyline.AddVertexAt(3, new Point2d(basePoint.X, basePoint.Y - 140), 0, 0, 0);
                polyline.Closed = true;
                polyline.Layer = item.LayerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
                space.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
                return;
            }

            if (primaryKey == "pipe_fitting")
            {
                AppendLine(space, transaction, new Point3d(basePoint.X - 220, basePoint.Y, 0), new Point3d(basePoint.X + 220, basePoint.Y, 0), item.LayerName, 2);
                AppendLine(space, transaction, new Point3d(basePoint.X, basePoint.Y, 0), new Point3d(basePoint.X + 180, basePoint.Y + 160, 0), item.LayerName, 2);
                return;
            }

            if (primaryKey == "utility_auxiliary")
            {
                AppendLine(space, transaction, new Point3d(basePoint.X - 220, basePoint.Y, 0), new Point3d(basePoint.X + 220, basePoint.Y, 0), item.LayerName, 2);
                AppendLine(space, transaction, new Point3d(basePoint.X + 100, basePoint.Y + 80, 0), new Point3d(basePoint.X + 220, basePoint.Y, 0), item.LayerName, 2);
                AppendLine(space, transaction, new Point3d(basePoint.X + 100, basePoint.Y - 80, 0), new Point3d(basePoint.X + 220, basePoint.Y, 0), item.LayerName, 2);
                return;
            }

            Polyline rectangle = new Polyline();
            rectangle.AddVertexAt(0, new Point2d(basePoint.X - 180, basePoint.Y - 120), 0, 0, 0);
            rectangle.AddVertexAt(1, new Point2d(basePoint.X + 180, basePoint.Y - 120), 0, 0, 0);
            rectangle.AddVertexAt(2, new Point2d(basePoint.X + 180, basePoint.Y + 120), 0, 0, 0);
            rectangle.AddVertexAt(3, new Point2d(basePoint.X - 180, basePoint.Y + 120), 0, 0, 0);
            rectangle.Closed = true;
            rectangle.Layer = item.LayerName;
            rectangle.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
            space.AppendEntity(rectangle);
            transaction.AddNewlyCreatedDBObject(rectangle, true);
        }

        private static void DrawTagText(BlockTableRecord space, Transaction transaction, IndustrialLegendItem item, Point3d basePoint)
        {
            // With a blank prefix the tag is just the name. Otherwise the prefix and name are
            // joined with a hyphen, so "P" and "Pump" give "P-Pump".
            string tag = string.IsNullOrWhiteSpace(item.TagPrefix) ? item.Name : item.TagPrefix + "-" + item.Name;
            DBText text = new DBText
            {
                TextString = tag,
                Height = 120
            };
            text.Layer = item.LayerName;
            text.Color = Color.FromColorIndex(ColorMethod.ByAci, 2);
            text.HorizontalMode = TextHorizontalMode.TextCenter;
            text.VerticalMode = TextVerticalMode.TextVerticalMid;
            // The text is centered 320 units below the base point. With height 120 its top sits
            // near -260, which is below every shape, since the lowest reaches -180.
            text.AlignmentPoint = new Point3d(basePoint.X, basePoint.Y - 320, 0);
            space.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
            // Called after the text is appended to the database, so the text position is
            // recomputed from AlignmentPoint for the center/middle alignment set above.
            text.AdjustAlignment(space.Database);
        }

        /// <summary>
        /// Draws each segment as an open two-vertex polyline, not a Line entity.
        /// </summary>
        private static void AppendLine(BlockTableRecord space, Transaction transaction, Point3d start, Point3d end, string layerName, short colorIndex)
        {
            Polyline polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(start.X, start.Y), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(end.X, end.Y), 0, 0, 0);
            polyline.Layer = layerName;
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            space.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// A blank layer name or a missing layer table creates nothing. The table is opened for
        /// read and upgraded to write only when the layer is missing. An existing layer keeps its
        /// own color, because colorIndex is only used for a new layer.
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
            LayerTableRecord layer = new LayerTableRecord();
            layer.Name = layerName;
            layer.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            layerTable.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
        }

        private IReadOnlyList<IndustrialLegendItem> EnsureSeedItems(IReadOnlyList<IndustrialLegendItem> current)
        {
            // A null or empty catalog is what triggers seeding. Any non-empty catalog is returned
            // unchanged.
            if (current != null && current.Count > 0)
            {
                return current;
            }

            List<IndustrialLegendItem> items = BuildSeedItems();
            // After saving, the catalog is read back, so the caller gets the list in the form
            // storage produces, not the in-memory seed objects.
            _storageService.SaveItems(_catalogPath, items);
            return _storageService.LoadItems(_catalogPath);
        }

        private List<IndustrialLegendItem> BuildSeedItems()
        {
            // Six seeds. Two of them share the process_equipment preferred key, and each of the
            // other four preferred keys has its own branch in DrawLegendSymbol.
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
        /// A new GUID is made on every seeding, so re-seeded items get different ids. IsCustom and
        /// IsFavorite keep their defaults.
        /// </summary>
        private IndustrialLegendItem CreateSeed(string name, string standardCode, string preferredPrimaryKey)
        {
            LegendCategorySuggestion suggestion = _catalogService.SuggestCategory(name, preferredPrimaryKey);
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
        /// Copies each listed property one by one. A property of the item that is not listed here
        /// is not carried into lists that the mutating methods save.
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
            // The extent is shown only when both corner points are present, with each coordinate
            // printed to at most two decimals: 12.345 prints as 12.35 and 6 prints as 6. Otherwise
            // a fixed fallback line is used.
            string extent = info?.MinPoint != null && info.MaxPoint != null
                ? string.Format("范围: ({0:0.##},{1:0.##}) - ({2:0.##},{3:0.##})",
                    info.MinPoint.X,
                    info.MinPoint.Y,
                    info.MaxPoint.X,
                    info.MaxPoint.Y)
                : "范围: 未获取";

            // The summary has six lines: drawing name, suggested name, layer, type, handle and
            // extent. It is stored as the new item's Description.
            return "拾取来源: " + _environment.CurrentDrawingName + Environment.NewLine +
                   "建议名称: " + suggestedName + Environment.NewLine +
                   "图层: " + (info?.LayerName ?? string.Empty) + Environment.NewLine +
                   "类型: " + (info?.EntityType ?? string.Empty) + Environment.NewLine +
                   "句柄: " + (info?.Handle ?? string.Empty) + Environment.NewLine +
                   extent;
        }

        /// <summary>
        /// The layer name is used first, and the entity type if the layer name is blank. Replace
        /// removes every occurrence of each listed prefix, not only a leading one, and turns
        /// underscores and hyphens into spaces: "BRIBEVO-PUMP_A" gives "PUMP A". An empty result
        /// falls back to the fixed custom-legend name.
        /// </summary>
        private static string BuildSuggestedLegendName(CadSelectedEntityInfo info)
        {
            string candidate = info?.LayerName;
            if (string.IsNullOrWhiteSpace(candidate))
            {
                candidate = info?.EntityType;
            }

            candidate = (candidate ?? string.Empty)
                .Replace("BRIBEVO-", string.Empty)
                .Replace("ZT-", string.Empty)
                .Replace("JZ-", string.Empty)
                .Replace("_", " ")
                .Replace("-", " ")
                .Trim();

            return string.IsNullOrWhiteSpace(candidate) ? "自定义图例" : candidate;
        }
    }
}
