/*
 * Holds the settings and results behind a set of WinForms dialogs that turn the active AutoCAD
 * drawing into a coloured site-plan PSD, and keeps them in step with an XML settings file. The
 * constructor loads a SmartColorPlanConfig and maps it into two view states: _state for layers,
 * parcels and render options, and _materialResourceState for the material library. Most actions
 * normalize the state a dialog hands in, store it, and call PersistConfiguration, which folds both
 * states back into _config and saves it. Generation runs EnsureBoundaryPreview, then recognition,
 * ApplyRecognitionResult, ApplyManualParcelEdits and BuildRenderRequest (with title-frame
 * detection), then the PSD render service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.Layers;
using Bribevo.Core.Printing;
using Bribevo.Core.SmartRender;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// Entry point the dialogs call back into. One instance owns the config and both view states;
    /// the dialog fields are static, so they outlive any single instance.
    /// </summary>
    internal sealed class AutoCadSmartColorPlanModelService
    {
        /// <summary>
        /// Static, so a dialog built by one service instance is reused by later instances until it
        /// is disposed; the dialog keeps the instance passed to its constructor.
        /// </summary>
        private static AutoCadSmartColorPlanModelDialog _dialog;
        private static AutoCadSmartColorPlanModelMaterialManagerDialog _materialManagerDialog;
        private static AutoCadSmartColorPlanModelTextureSettingsDialog _textureSettingsDialog;
        private static AutoCadSmartColorPlanModelVegetationSettingsDialog _vegetationSettingsDialog;
        private static AutoCadSmartColorPlanModelShadowSettingsDialog _shadowSettingsDialog;
        /// <summary>
        /// Never null after construction; supplies the message service and the current drawing
        /// path.
        /// </summary>
        private readonly AutoCadHostEnvironment _environment;
        private readonly SmartLayerCatalogService _layerCatalogService;
        private readonly SmartColorPlanXmlConfigService _configService;
        /// <summary>
        /// Reads and edits the drawing for precheck, flattening and picking the export range.
        /// </summary>
        private readonly AutoCadSmartColorPlanModelCadInteractionService _cadInteractionService;
        /// <summary>
        /// Builds parcel polygons, parcel rows, layer geometry and text labels from the drawing
        /// inside a boundary.
        /// </summary>
        private readonly AutoCadSmartColorPlanModelRecognitionService _recognitionService;
        private readonly SmartColorPlanPsdRenderService _psdRenderService;
        /// <summary>
        /// Persisted form of all settings. PersistConfiguration rebuilds it from _state and
        /// _materialResourceState before each save, so edits to the two states reach disk only
        /// through that method.
        /// </summary>
        private SmartColorPlanConfig _config;
        /// <summary>
        /// Dialog-facing state. ColorPlanModelState.Normalize fills gaps in place, so GetState
        /// hands out this same object rather than a copy.
        /// </summary>
        private ColorPlanModelState _state;
        /// <summary>
        /// Material library shown in the material manager; mapped into MaterialConfig entries when
        /// a render request is built.
        /// </summary>
        private MaterialResourceManagerState _materialResourceState;
        /// <summary>
        /// Set for the duration of ExecuteGeneration so a second trigger during a run is skipped.
        /// </summary>
        private bool _generationInProgress;
        /// <summary>
        /// Layer geometry from the most recent recognition, replaced by each ApplyRecognitionResult
        /// and copied into the next render request.
        /// </summary>
        private List<SmartColorPlanCadLayerGeometry> _lastLayerGeometries = new List<SmartColorPlanCadLayerGeometry>();
        /// <summary>
        /// Starts at DateTime.MinValue so the three-second cooldown in ExecuteGeneration cannot
        /// block the first run.
        /// </summary>
        private DateTime _lastGenerationCompletedUtc = DateTime.MinValue;

        /// <summary>
        /// Order matters: the config must be loaded before the two view states can be derived from
        /// it, and both states must exist before PersistConfiguration maps them back.
        /// </summary>
        public AutoCadSmartColorPlanModelService(AutoCadHostEnvironment environment)
        {
            // A null environment falls back to a freshly built default one.
            _environment = environment ?? new AutoCadHostEnvironment();
            _layerCatalogService = new SmartLayerCatalogService();
            _configService = new SmartColorPlanXmlConfigService(
                SmartColorPlanConfigurationCatalog.GetDefaultSettingsPath());
            _cadInteractionService = new AutoCadSmartColorPlanModelCadInteractionService();
            _recognitionService = new AutoCadSmartColorPlanModelRecognitionService();
            _psdRenderService = new SmartColorPlanPsdRenderService();
            // Runs before the config is loaded; ShowMaterialResourceManager calls it again before
            // reopening the material dialog.
            SmartColorPlanBuiltinAssetCatalog.EnsureMaterialAssets();
            _config = _configService.LoadOrCreateDefault();
            _state = AutoCadSmartColorPlanModelStateMapper.ToLegacyState(_config);
            _materialResourceState = AutoCadSmartColorPlanModelStateMapper.ToLegacyMaterialState(_config);
            // Writes the mapped config straight back, so constructing the service rewrites the
            // settings file in the mapper's form even when nothing was edited.
            PersistConfiguration();
        }

        /// <summary>
        /// Reuses the one static panel, rebuilding it only when it has never been made or has been
        /// disposed by closing.
        /// </summary>
        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new AutoCadSmartColorPlanModelDialog(this);
            }

            // Loads the service's current state into the panel on every call, not only when the
            // panel is first created.
            _dialog.LoadState(GetState());
            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            // A minimized form stays minimized after Show, so it is restored before being raised.
            if (_dialog.WindowState == FormWindowState.Minimized)
            {
                _dialog.WindowState = FormWindowState.Normal;
            }

            _dialog.BringToFront();
        }

        /// <summary>
        /// Normalize returns _state itself when it is non-null, so callers receive the live object
        /// and any missing lists are filled in on _state as a side effect.
        /// </summary>
        public ColorPlanModelState GetState()
        {
            return ColorPlanModelState.Normalize(_state);
        }

        /// <summary>
        /// Common save path for the dialogs: the incoming object becomes _state after
        /// normalization, then the whole config is rebuilt and written.
        /// </summary>
        public void SaveState(ColorPlanModelState state)
        {
            _state = ColorPlanModelState.Normalize(state);
            PersistConfiguration();
        }

        /// <summary>
        /// Saves the dialog's state first, then copies every precheck message into the progress log
        /// and echoes all of them to the host message service as one block.
        /// </summary>
        public void RunDrawingPrecheck(ColorPlanModelState state)
        {
            SaveState(state);
            SmartColorPlanPrecheckResult result = _cadInteractionService.RunDrawingPrecheck();
            foreach (string message in result.Messages)
            {
                AddLog(message);
            }

            _environment.MessageService.WriteMessage("图纸预检完成。" + Environment.NewLine
                + string.Join(Environment.NewLine, result.Messages));
        }

        /// <summary>
        /// SaveState runs first so the AutoCleanZeroLengthSegments flag read below is the value the
        /// dialog just submitted.
        /// </summary>
        public void FlattenAllToZero(ColorPlanModelState state)
        {
            SaveState(state);
            SmartColorPlanFlattenResult result = _cadInteractionService.FlattenAllToZero(_state.AutoCleanZeroLengthSegments);
            foreach (string message in result.Messages)
            {
                AddLog(message);
            }

            _environment.MessageService.WriteMessage("压平完成。" + Environment.NewLine
                + string.Join(Environment.NewLine, result.Messages));
        }

        /// <summary>
        /// UseIntegratedColorPlanEngine returns true, so this delegates to PreviewRecognitionModel;
        /// the range-only preview below runs only when that switch returns false.
        /// </summary>
        public void PreviewRecognition(ColorPlanModelState state)
        {
            if (UseIntegratedColorPlanEngine())
            {
                PreviewRecognitionModel(state);
                return;
            }

            SaveState(state);
            // Reads ExportRangeMode from _state after SaveState, that is, the mode the caller just
            // passed in.
            SmartColorPlanRangePreviewResult result = _cadInteractionService.PreviewExportRange(_state.ExportRangeMode);
            foreach (string message in result.Messages)
            {
                AddLog(message);
            }

            _environment.MessageService.WriteMessage((result.Success ? "范围预览完成。" : "范围预览失败。") + Environment.NewLine
                + string.Join(Environment.NewLine, result.Messages));
        }

        /// <summary>
        /// Overwrites the category of every layer row, including ones set by hand, using the short
        /// keyword list in GuessCategoryFromLayerName rather than the catalog guesser; rows with no
        /// keyword become 忽略.
        /// </summary>
        public ColorPlanModelState RunAutoKeywordMatch(ColorPlanModelState state)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            foreach (LayerMappingRow row in normalized.LayerMappings)
            {
                // First matching keyword wins, for example "ROAD_CL_MAIN" becomes 道路中心线 because
                // the centreline test comes before the plain road test.
                row.ParcelCategory = GuessCategoryFromLayerName(row.LayerName);
            }
            SaveState(normalized);
            AddLog("已执行图层关键字自动匹配。");
            return GetState();
        }

        /// <summary>
        /// Sets one category on the chosen layer rows and returns the state as saved.
        /// </summary>
        public ColorPlanModelState BatchClassifySelectedLayers(ColorPlanModelState state,
            IReadOnlyList<int> selectedIndexes,
            string category)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            if (selectedIndexes != null)
            {
                // Indexes outside the list are dropped and repeated indexes are applied once, so a
                // stale selection cannot throw.
                foreach (int index in selectedIndexes.Where(i => i >= 0 && i < normalized.LayerMappings.Count).Distinct())
                {
                    // A blank category is stored as 忽略, the same value as ParcelCategories.Ignore.
                    normalized.LayerMappings[index].ParcelCategory = string.IsNullOrWhiteSpace(category) ? "忽略" : category;
                }
            }
            SaveState(normalized);
            AddLog("已批量归类选中图层。");
            return GetState();
        }

        /// <summary>
        /// Replaces the layer mappings with the catalog-derived list and the parcel table with the
        /// three sample rows, and switches a fixed set of text, texture and vegetation flags; every
        /// other setting in the incoming state is kept.
        /// </summary>
        public ColorPlanModelState LoadTemplate(ColorPlanModelState state)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            normalized.LayerMappings = BuildCatalogLayerMappings();
            normalized.ParcelResults = CreateDefaultParcelResults();
            normalized.PreferTextInsideParcel = true;
            normalized.TextureFillEnabled = true;
            normalized.SingleParcelTextureRandomStartOffsetEnabled = true;
            normalized.GreenAllowSlightRandomTextureRotation = true;
            normalized.RandomVegetationEnabled = true;
            normalized.VegetationShadowEnabled = false;
            SaveState(normalized);
            AddLog("已加载内置模板。");
            return GetState();
        }

        /// <summary>
        /// Saving a template is the same as saving the current state; only the log line differs.
        /// </summary>
        public void SaveTemplate(ColorPlanModelState state)
        {
            SaveState(state);
            AddLog("模板保存已触发。");
        }

        /// <summary>
        /// Replaces the whole in-memory state with CreateDefault; nothing is written here, so the
        /// settings file takes the defaults on the next call that persists.
        /// </summary>
        public ColorPlanModelState ResetTemplate()
        {
            _state = ColorPlanModelState.CreateDefault();
            AddLog("已恢复出厂默认模板。");
            return GetState();
        }

        /// <summary>
        /// Maps a parcel category to a fixed preview colour and label for the dialog. A blank
        /// category is treated as Ignore, and Ignore or any unrecognised text falls to the default
        /// branch, which returns "无" as colour text.
        /// </summary>
        public MaterialPreviewInfo GetMaterialPreview(string category)
        {
            string normalizedCategory = string.IsNullOrWhiteSpace(category) ? ParcelCategories.Ignore : category;
            switch (normalizedCategory)
            {
                case ParcelCategories.Building:
                    return new MaterialPreviewInfo(normalizedCategory, "#D9B08C", "建筑");
                case ParcelCategories.RoadCenterLine:
                    return new MaterialPreviewInfo(normalizedCategory, "#8A8A8A", "道路中心线");
                case ParcelCategories.Road:
                    return new MaterialPreviewInfo(normalizedCategory, "#666666", "道路");
                case ParcelCategories.Green:
                    return new MaterialPreviewInfo(normalizedCategory, "#67A85B", "绿化");
                case ParcelCategories.Water:
                    return new MaterialPreviewInfo(normalizedCategory, "#4B91D1", "水体");
                case ParcelCategories.Paving:
                    return new MaterialPreviewInfo(normalizedCategory, "#C9B59A", "铺装");
                case ParcelCategories.Square:
                    return new MaterialPreviewInfo(normalizedCategory, "#BFAE9A", "广场");
                case ParcelCategories.Parking:
                    return new MaterialPreviewInfo(normalizedCategory, "#E3D772", "停车位");
                case ParcelCategories.Slope:
                    return new MaterialPreviewInfo(normalizedCategory, "#A47958", "边坡");
                default:
                    return new MaterialPreviewInfo(normalizedCategory, "无", "当前为占位预览");
            }
        }

        /// <summary>
        /// Normalizes first so the summary reflects the same defaults that would be saved; the road
        /// and paving line is fixed text and not driven by a setting.
        /// </summary>
        public string BuildTextureSettingsSummary(ColorPlanModelState state)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            return "单块地块纹理随机起始偏移: " + (normalized.SingleParcelTextureRandomStartOffsetEnabled ? "开启" : "关闭") + Environment.NewLine
                + "绿化允许微量随机旋转纹理: " + (normalized.GreenAllowSlightRandomTextureRotation ? "开启" : "关闭") + Environment.NewLine
                + "道路、铺装纹理程序强制禁止旋转，不受此选项控制。";
        }

        /// <summary>
        /// Percentages print with at most one decimal ("0.#") and metre values with at most two
        /// ("0.##"); the values shown are already clamped by Normalize, so a negative spacing
        /// prints as 0.
        /// </summary>
        public string BuildVegetationSettingsSummary(ColorPlanModelState state)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            return "绿地自动随机布置乔灌木: " + (normalized.RandomVegetationEnabled ? "开启" : "关闭") + Environment.NewLine
                + "大树占比: " + normalized.TreeLargeRatioPercent.ToString("0.#") + "%" + Environment.NewLine
                + "小树占比: " + normalized.TreeSmallRatioPercent.ToString("0.#") + "%" + Environment.NewLine
                + "灌木占比: " + normalized.ShrubRatioPercent.ToString("0.#") + "%" + Environment.NewLine
                + "植株最小间距（米）: " + normalized.MinimumPlantSpacingMeters.ToString("0.##") + Environment.NewLine
                + "绿地边界缓冲距离（米）: " + normalized.GreenBoundaryBufferMeters.ToString("0.##") + Environment.NewLine
                + "树木尺寸浮动区间: " + normalized.TreeSizeMinMeters.ToString("0.##") + " ～ " + normalized.TreeSizeMaxMeters.ToString("0.##") + " 米";
        }

        /// <summary>
        /// ColorTranslator.ToHtml gives hex for an unnamed colour, so the default shadow colour
        /// FromArgb(120, 120, 120) prints as #787878.
        /// </summary>
        public string BuildShadowSettingsSummary(ColorPlanModelState state)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            return "光源方向: " + normalized.ShadowLightDirection + Environment.NewLine
                + "阴影拉伸系数: " + normalized.ShadowStretchFactor.ToString("0.##") + Environment.NewLine
                + "阴影透明度: " + normalized.ShadowOpacity.ToString("0.#") + "%" + Environment.NewLine
                + "阴影颜色: " + System.Drawing.ColorTranslator.ToHtml(normalized.ShadowColor) + Environment.NewLine
                + "阴影柔化强度: " + normalized.ShadowSoftness.ToString("0.##");
        }

        /// <summary>
        /// The three settings dialogs share SaveState; each save differs only in its log line.
        /// </summary>
        public void SaveTextureSettings(ColorPlanModelState state)
        {
            SaveState(state);
            AddLog("纹理渲染设置已保存。");
        }

        public void SaveVegetationSettings(ColorPlanModelState state)
        {
            SaveState(state);
            AddLog("植被详细参数已保存。");
        }

        public void SaveShadowSettings(ColorPlanModelState state)
        {
            SaveState(state);
            AddLog("阴影参数已保存。");
        }

        /// <summary>
        /// Passes straight through to the layer catalog service.
        /// </summary>
        public IReadOnlyList<string> GetGeneralPlanStandardLayerNames()
        {
            return _layerCatalogService.GetGeneralPlanStandardLayerNames();
        }

        /// <summary>
        /// Rebuilds the material state from the normalized config before opening the dialog, so the
        /// manager shows the material list as the mapper produces it rather than any in-memory
        /// variant.
        /// </summary>
        public void ShowMaterialResourceManager()
        {
            SmartColorPlanBuiltinAssetCatalog.EnsureMaterialAssets();
            _config = SmartColorPlanConfig.Normalize(_config);
            _materialResourceState = AutoCadSmartColorPlanModelStateMapper.ToLegacyMaterialState(_config);
            PersistConfiguration();
            if (_materialManagerDialog == null || _materialManagerDialog.IsDisposed)
            {
                _materialManagerDialog = new AutoCadSmartColorPlanModelMaterialManagerDialog(this);
            }

            // Loaded on every call, as with the main panel.
            _materialManagerDialog.LoadState(GetMaterialResourceState());
            if (!_materialManagerDialog.Visible)
            {
                _materialManagerDialog.Show();
            }

            if (_materialManagerDialog.WindowState == FormWindowState.Minimized)
            {
                _materialManagerDialog.WindowState = FormWindowState.Normal;
            }

            _materialManagerDialog.BringToFront();
        }

        /// <summary>
        /// Texture, vegetation and shadow dialogs follow the same reuse-or-create, load-state,
        /// show, restore and raise sequence as ShowPanel.
        /// </summary>
        public void ShowTextureSettingsDialog()
        {
            if (_textureSettingsDialog == null || _textureSettingsDialog.IsDisposed)
            {
                _textureSettingsDialog = new AutoCadSmartColorPlanModelTextureSettingsDialog(this);
            }

            _textureSettingsDialog.LoadState(GetState());
            if (!_textureSettingsDialog.Visible)
            {
                _textureSettingsDialog.Show();
            }

            if (_textureSettingsDialog.WindowState == FormWindowState.Minimized)
            {
                _textureSettingsDialog.WindowState = FormWindowState.Normal;
            }

            _textureSettingsDialog.BringToFront();
        }

        public void ShowVegetationSettingsDialog()
        {
            if (_vegetationSettingsDialog == null || _vegetationSettingsDialog.IsDisposed)
            {
                _vegetationSettingsDialog = new AutoCadSmartColorPlanModelVegetationSettingsDialog(this);
            }

            _vegetationSettingsDialog.LoadState(GetState());
            if (!_vegetationSettingsDialog.Visible)
            {
                _vegetationSettingsDialog.Show();
            }

            if (_vegetationSettingsDialog.WindowState == FormWindowState.Minimized)
            {
                _vegetationSettingsDialog.WindowState = FormWindowState.Normal;
            }

            _vegetationSettingsDialog.BringToFront();
        }

        public void ShowShadowSettingsDialog()
        {
            if (_shadowSettingsDialog == null || _shadowSettingsDialog.IsDisposed)
            {
                _shadowSettingsDialog = new AutoCadSmartColorPlanModelShadowSettingsDialog(this);
            }

            _shadowSettingsDialog.LoadState(GetState());
            if (!_shadowSettingsDialog.Visible)
            {
                _shadowSettingsDialog.Show();
            }

            if (_shadowSettingsDialog.WindowState == FormWindowState.Minimized)
            {
                _shadowSettingsDialog.WindowState = FormWindowState.Normal;
            }

            _shadowSettingsDialog.BringToFront();
        }

        /// <summary>
        /// Normalizes in place and returns the live object, giving null IsEnabled flags the value
        /// true.
        /// </summary>
        public MaterialResourceManagerState GetMaterialResourceState()
        {
            return MaterialResourceManagerState.Normalize(_materialResourceState);
        }

        /// <summary>
        /// The incoming object replaces the stored one; the config is rebuilt and saved.
        /// </summary>
        public void SaveMaterialResourceState(MaterialResourceManagerState state)
        {
            _materialResourceState = MaterialResourceManagerState.Normalize(state);
            PersistConfiguration();
        }

        /// <summary>
        /// Adds a user material entry and saves; the file at sourcePath is only recorded here, and
        /// BuildRenderRequest later turns it into a program-relative path.
        /// </summary>
        public MaterialResourceManagerState ImportCustomMaterial(string category, string displayName, string sourcePath)
        {
            MaterialResourceManagerState normalized = MaterialResourceManagerState.Normalize(_materialResourceState);
            // Guid "N" format gives a 32-character hex id with no dashes; blank category or name
            // fall back to the grass category and a generic display name.
            normalized.Items.Add(new MaterialResourceItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Category = string.IsNullOrWhiteSpace(category) ? MaterialResourceCategories.Grass : category,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? "自定义素材" : displayName,
                IsBuiltin = false,
                IsEnabled = true,
                SourcePath = sourcePath,
                SourceKindText = "自定义"
            });
            // The selected category moves to the imported item's category only when one was given.
            normalized.SelectedCategory = string.IsNullOrWhiteSpace(category) ? normalized.SelectedCategory : category;
            _materialResourceState = normalized;
            PersistConfiguration();
            AddLog("已导入自定义素材。");
            return GetMaterialResourceState();
        }

        /// <summary>
        /// Removes a user material by id, matching ids case-insensitively. Built-in items are kept
        /// and logged as refused; an unknown id changes nothing but the state is still saved.
        /// </summary>
        public MaterialResourceManagerState DeleteCustomMaterial(string resourceId)
        {
            MaterialResourceManagerState normalized = MaterialResourceManagerState.Normalize(_materialResourceState);
            MaterialResourceItem target = normalized.Items.FirstOrDefault(candidate => string.Equals(candidate.Id, resourceId, StringComparison.OrdinalIgnoreCase));
            if (target != null && !target.IsBuiltin)
            {
                normalized.Items.Remove(target);
                // Clears the selection when it pointed at the removed item, so the dialog is not
                // left selecting an id that no longer exists.
                if (normalized.SelectedItemId == resourceId)
                {
                    normalized.SelectedItemId = null;
                }

                AddLog("已删除自定义素材。");
            }
            else if (target != null)
            {
                AddLog("内置素材禁止删除。");
            }

            _materialResourceState = normalized;
            PersistConfiguration();
            return GetMaterialResourceState();
        }

        /// <summary>
        /// Records the id as selected without checking that an item with that id exists.
        /// </summary>
        public MaterialResourceManagerState SelectMaterial(string resourceId)
        {
            MaterialResourceManagerState normalized = MaterialResourceManagerState.Normalize(_materialResourceState);
            normalized.SelectedItemId = resourceId;
            _materialResourceState = normalized;
            PersistConfiguration();
            return GetMaterialResourceState();
        }

        /// <summary>
        /// Toggles one item's enabled flag; the change reaches the render through the IsEnabled
        /// value copied into each MaterialConfig.
        /// </summary>
        public MaterialResourceManagerState SetMaterialEnabled(string resourceId, bool enabled)
        {
            MaterialResourceManagerState normalized = MaterialResourceManagerState.Normalize(_materialResourceState);
            MaterialResourceItem target = normalized.Items.FirstOrDefault(candidate => string.Equals(candidate.Id, resourceId, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                target.IsEnabled = enabled;
                AddLog((enabled ? "已启用素材: " : "已停用素材: ") + target.DisplayName + "。");
            }

            _materialResourceState = normalized;
            PersistConfiguration();
            return GetMaterialResourceState();
        }

        /// <summary>
        /// Records the id as the selection and logs whether a matching item exists; this method
        /// changes nothing else in the state.
        /// </summary>
        public MaterialResourceManagerState ApplyMaterialToSelection(string resourceId)
        {
            MaterialResourceManagerState normalized = MaterialResourceManagerState.Normalize(_materialResourceState);
            normalized.SelectedItemId = resourceId;
            MaterialResourceItem target = normalized.Items.FirstOrDefault(candidate => string.Equals(candidate.Id, resourceId, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                AddLog("已将素材应用至选中材质: " + target.DisplayName + "。");
            }
            else
            {
                AddLog("未找到可应用的素材。");
            }

            _materialResourceState = normalized;
            PersistConfiguration();
            return GetMaterialResourceState();
        }

        /// <summary>
        /// With the integrated engine switch returning true this runs a full generation; the branch
        /// below only flips IsRunning and sets a nominal progress of 8 or 0.
        /// </summary>
        public ColorPlanModelState ToggleGeneration(ColorPlanModelState state)
        {
            if (UseIntegratedColorPlanEngine())
            {
                return ExecuteGeneration(state);
            }

            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            normalized.IsRunning = !normalized.IsRunning;
            if (normalized.IsRunning)
            {
                normalized.ProgressValue = 8;
                AppendProgressLog(normalized, "开始生成：占位运算启动。");
                AppendProgressLog(normalized, "当前阶段仅做页面联动，不执行真实 PSD 输出。");
            }
            else
            {
                normalized.ProgressValue = 0;
                AppendProgressLog(normalized, "中止生成：占位运算已停止。");
            }

            SaveState(normalized);
            return GetState();
        }

        /// <summary>
        /// Delegates to LocateSelectedParcelsInCad while the integrated switch returns true; the
        /// branch below only logs the selected parcel names.
        /// </summary>
        public ColorPlanModelState LocateSelectedParcels(ColorPlanModelState state, IReadOnlyList<int> selectedIndexes)
        {
            if (UseIntegratedColorPlanEngine())
            {
                return LocateSelectedParcelsInCad(state, selectedIndexes);
            }

            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            List<string> names = new List<string>();
            if (selectedIndexes != null)
            {
                foreach (int index in selectedIndexes.Where(i => i >= 0 && i < normalized.ParcelResults.Count).Distinct())
                {
                    names.Add(normalized.ParcelResults[index].ParcelName);
                }
            }

            AppendProgressLog(normalized, "定位选中地块：" + (names.Count == 0 ? "未选择" : string.Join("、", names)) + "。");
            SaveState(normalized);
            return GetState();
        }

        /// <summary>
        /// Assigns one type to the selected parcel rows and to their config polygons. A blank type
        /// becomes Ignore, and any type other than Ignore marks the row recognized.
        /// </summary>
        public ColorPlanModelState BatchSetParcelType(ColorPlanModelState state, IReadOnlyList<int> selectedIndexes, string parcelType)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            string target = string.IsNullOrWhiteSpace(parcelType) ? ParcelCategories.Ignore : parcelType;
            if (selectedIndexes != null)
            {
                foreach (int index in selectedIndexes.Where(i => i >= 0 && i < normalized.ParcelResults.Count).Distinct())
                {
                    normalized.ParcelResults[index].ParcelType = target;
                    // Compared case-insensitively, so "忽略" in any form counts as unrecognized.
                    normalized.ParcelResults[index].IsRecognized = !string.Equals(target, ParcelCategories.Ignore, StringComparison.OrdinalIgnoreCase);
                    normalized.ParcelResults[index].StatusText = BuildParcelStatusText(
                        normalized.ParcelResults[index].IsRecognized);
                    // Pushes the type onto the config polygon at the row's PolygonIndex; rows
                    // whose index is out of range leave the polygons unchanged.
                    UpdateConfigPolygonFromRow(normalized.ParcelResults[index], target);
                    // This assignment is the one that stays, so rows edited here show the same ✅/⚠
                    // prefixed text as rows from the ParcelResultRow constructor, while
                    // ApplyManualParcelEdits writes the plain text.
                    normalized.ParcelResults[index].StatusText = normalized.ParcelResults[index].IsRecognized
                        ? "✅识别成功地块"
                        : "⚠未识别地块";
                }
            }

            AppendProgressLog(normalized, "批量设置地块类型：" + target + "。");
            SaveState(normalized);
            return GetState();
        }

        /// <summary>
        /// Marks rows as excluded by render-state text and sets their config polygons to Ignore;
        /// the row's ParcelType itself is left as it was.
        /// </summary>
        public ColorPlanModelState ExcludeSelectedParcelsFromRender(ColorPlanModelState state, IReadOnlyList<int> selectedIndexes)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            if (selectedIndexes != null)
            {
                foreach (int index in selectedIndexes.Where(i => i >= 0 && i < normalized.ParcelResults.Count).Distinct())
                {
                    // IsRenderExcluded looks for the substring 排除, which this text contains, so
                    // the exclusion survives the next generation's ApplyManualParcelEdits.
                    normalized.ParcelResults[index].RenderState = "已排除渲染";
                    UpdateConfigPolygonFromRow(normalized.ParcelResults[index], ParcelCategories.Ignore);
                }
            }

            AppendProgressLog(normalized, "已将选中地块标记为排除渲染。");
            SaveState(normalized);
            return GetState();
        }

        /// <summary>
        /// Recognizes parcels inside the export boundary without rendering. Unlike
        /// ExecuteGeneration it does not reapply earlier manual edits, so the parcel table is
        /// replaced outright by the recognition rows.
        /// </summary>
        public ColorPlanModelState PreviewRecognitionModel(ColorPlanModelState state)
        {
            SaveState(state);
            // May reuse a boundary stored in the config instead of asking the user again; see
            // EnsureBoundaryPreview.
            SmartColorPlanRangePreviewResult range = EnsureBoundaryPreview(_state.ExportRangeMode);
            foreach (string message in range.Messages)
            {
                AddLog(message);
            }

            // On a failed boundary the messages are logged and shown, and recognition is skipped.
            if (!range.Success)
            {
                _environment.MessageService.WriteMessage("范围预览失败。" + Environment.NewLine
                    + string.Join(Environment.NewLine, range.Messages));
                return GetState();
            }

            AutoCadSmartColorPlanRecognitionResult recognition =
                _recognitionService.Recognize(_state, range.BoundaryPoints);
            ApplyRecognitionResult(recognition);
            _environment.MessageService.WriteMessage("预览识别完成。" + Environment.NewLine
                + string.Join(Environment.NewLine, recognition.Messages));
            return GetState();
        }

        /// <summary>
        /// Runs one full generation and returns the resulting state. Two guards come first: a run
        /// already in progress, and a run started within three seconds of the last completion.
        /// Progress then moves 10, 35, 70 and finally 100 or 0, with the config saved after each
        /// step so the dialog can read it.
        /// </summary>
        public ColorPlanModelState ExecuteGeneration(ColorPlanModelState state)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            // Skipped triggers still save the incoming state so the log line added here is kept.
            if (_generationInProgress)
            {
                AppendProgressLog(normalized, "生成任务正在执行，已忽略重复触发。");
                WriteRunLog("Skip duplicate generation while previous task is running.");
                SaveState(normalized);
                return GetState();
            }

            // Cooldown measured from the last completion, successful or not; for example a run
            // that finished at 10:00:00.0 blocks a trigger at 10:00:02.5 (2.5 s) but not one at
            // 10:00:03.1.
            TimeSpan sinceLastRun = DateTime.UtcNow - _lastGenerationCompletedUtc;
            if (sinceLastRun.TotalSeconds < 3)
            {
                AppendProgressLog(normalized, "刚完成一次生成，已忽略连续重复触发。");
                WriteRunLog("Skip duplicate generation within cooldown.");
                SaveState(normalized);
                return GetState();
            }

            // From here every exit path must reach CompleteGenerationRun, or _generationInProgress
            // stays true and later triggers are skipped; the early return below calls it itself
            // because it skips the call after the catch.
            _generationInProgress = true;
            WriteRunLog("Start generation. RangeMode=" + normalized.ExportRangeMode + ", Engine=" + normalized.RecognitionEngineMode);
            normalized.IsRunning = true;
            normalized.ProgressValue = 10;
            AppendProgressLog(normalized, "开始识别地块并导出 PSD。");
            // Making the incoming object the live state lets messages logged through AddLog during
            // the run land in the same ProgressLogs list.
            _state = normalized;
            PersistConfiguration();

            try
            {
                SmartColorPlanRangePreviewResult range = EnsureBoundaryPreview(normalized.ExportRangeMode);
                foreach (string message in range.Messages)
                {
                    AppendProgressLog(normalized, message);
                }

                WriteRunLog("Boundary success=" + range.Success
                    + ", pointCount=" + (range.BoundaryPoints == null ? 0 : range.BoundaryPoints.Count)
                    + ", messages=" + string.Join(" | ", range.Messages));

                // No usable boundary: progress resets to 0 and the run ends without recognition or
                // export.
                if (!range.Success)
                {
                    normalized.IsRunning = false;
                    normalized.ProgressValue = 0;
                    _state = normalized;
                    PersistConfiguration();
                    CompleteGenerationRun();
                    return GetState();
                }

                normalized.ProgressValue = 35;
                _state = normalized;
                PersistConfiguration();

                // Snapshot taken before recognition because ApplyRecognitionResult replaces
                // _state.ParcelResults, which would otherwise lose the user's type changes and
                // exclusions.
                List<ParcelResultRow> manualRows = normalized.ParcelResults == null
                    ? new List<ParcelResultRow>()
                    : normalized.ParcelResults.ToList();
                AutoCadSmartColorPlanRecognitionResult recognition =
                    _recognitionService.Recognize(normalized, range.BoundaryPoints);
                // Replaces polygons, layer geometry and parcel rows with the fresh recognition
                // output.
                ApplyRecognitionResult(recognition);
                // Matches each snapshot row to a new row by source handle or index and copies its
                // type or exclusion back, so manual edits survive re-recognition.
                ApplyManualParcelEdits(manualRows);
                WriteRunLog("Recognition polygons=" + recognition.PlotPolygons.Count
                    + ", unrecognized=" + recognition.UnrecognizedCount
                    + ", messages=" + string.Join(" | ", recognition.Messages));
                // Re-read from _state because ApplyRecognitionResult and ApplyManualParcelEdits
                // changed it after the last assignment.
                normalized = ColorPlanModelState.Normalize(_state);
                normalized.ProgressValue = 70;
                _state = normalized;
                PersistConfiguration();

                // The request is built from _state, _config polygons and _lastLayerGeometries, all
                // refreshed just above.
                SmartColorPlanRenderResult render =
                    _psdRenderService.Export(BuildRenderRequest(range.BoundaryPoints, recognition.TextLabels));
                foreach (string message in recognition.Messages.Concat(render.Messages))
                {
                    AppendProgressLog(normalized, message);
                }

                WriteRunLog("Render success=" + render.Success
                    + ", polygons=" + render.PolygonCount
                    + ", output=" + render.OutputPath
                    + ", messages=" + string.Join(" | ", render.Messages));
                // A failed render leaves progress at 0 rather than 100, so the dialog cannot show
                // a finished bar for a file that was not written.
                normalized.ProgressValue = render.Success ? 100 : 0;
                normalized.IsRunning = false;
                _state = normalized;
                PersistConfiguration();

                _environment.MessageService.WriteMessage(string.Join(Environment.NewLine, render.Messages));
            }
            catch (Exception ex)
            {
                // Any exception from boundary, recognition or export is written to the run log in
                // full and to the progress log and message service by message only; the run then
                // ends as not running.
                WriteRunLog("Exception: " + ex);
                AppendProgressLog(normalized, "生成失败: " + ex.Message);
                normalized.ProgressValue = 0;
                normalized.IsRunning = false;
                _state = normalized;
                PersistConfiguration();
                _environment.MessageService.WriteMessage("智慧彩平生成失败: " + ex.Message);
            }
            // Reached after both a normal finish and a caught exception; releases the in-progress
            // flag and starts the three-second cooldown.
            CompleteGenerationRun();

            return GetState();
        }

        /// <summary>
        /// Collects valid, distinct selected rows and asks the recognition service to locate them
        /// in the drawing, logging their names or "未选择" when none were chosen.
        /// </summary>
        public ColorPlanModelState LocateSelectedParcelsInCad(ColorPlanModelState state, IReadOnlyList<int> selectedIndexes)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(state);
            List<ParcelResultRow> rows = new List<ParcelResultRow>();
            if (selectedIndexes != null)
            {
                foreach (int index in selectedIndexes.Where(i => i >= 0 && i < normalized.ParcelResults.Count).Distinct())
                {
                    rows.Add(normalized.ParcelResults[index]);
                }
            }

            _recognitionService.LocateParcels(rows);
            AppendProgressLog(normalized, "已定位地块: " + (rows.Count == 0 ? "未选择" : string.Join("、", rows.Select(row => row.ParcelName))));
            SaveState(normalized);
            return GetState();
        }

        /// <summary>
        /// Returns the export boundary for a range mode, preferring one already stored in the
        /// config. On success the result is copied back into the config and saved, so the next call
        /// with the same mode can reuse it.
        /// </summary>
        private SmartColorPlanRangePreviewResult EnsureBoundaryPreview(string mode)
        {
            SmartColorPlanRangePreviewResult result;
            // The stored boundary is reused only when its source mode matches (case-insensitive),
            // it has at least three points, and the mode is not Global; Global is always
            // recomputed. For example a Rectangle mode with four stored Rectangle points skips the
            // pick.
            if (_config?.ExportSetting == null
                || !string.Equals(_config.ExportSetting.ExportBoundarySourceMode, mode, StringComparison.OrdinalIgnoreCase)
                || _config.ExportSetting.ExportBoundaryPoints == null
                || _config.ExportSetting.ExportBoundaryPoints.Count < 3
                || string.Equals(mode, ExportRangeModes.Global, StringComparison.OrdinalIgnoreCase))
            {
                // Goes back to the drawing, which for picking modes means prompting the user.
                result = _cadInteractionService.PreviewExportRange(mode);
            }
            else
            {
                // Points are copied into new GeometryPoint objects so the result does not share
                // instances with the config list.
                result = new SmartColorPlanRangePreviewResult
                {
                    Success = true,
                    SourceMode = _config.ExportSetting.ExportBoundarySourceMode,
                    SourceHandle = _config.ExportSetting.ExportBoundarySourceHandle,
                    BoundaryPoints = _config.ExportSetting.ExportBoundaryPoints
                        .Select(point => new GeometryPoint(point.X, point.Y))
                        .ToList(),
                    Messages = new List<string> { "已使用已记录的导出范围。" }
                };
            }

            if (result.Success)
            {
                // A null source mode or handle from the interaction service is stored as the
                // requested mode or an empty string.
                _config.ExportSetting.ExportBoundarySourceMode = result.SourceMode ?? mode;
                _config.ExportSetting.ExportBoundarySourceHandle = result.SourceHandle ?? string.Empty;
                // Stored as fresh copies for the same reason as above; a null point list becomes
                // an empty list, which fails the three-point reuse test next time.
                _config.ExportSetting.ExportBoundaryPoints = result.BoundaryPoints == null
                    ? new List<GeometryPoint>()
                    : result.BoundaryPoints
                        .Select(point => new GeometryPoint(point.X, point.Y))
                        .ToList();
                PersistConfiguration();
            }

            return result;
        }

        private void ApplyRecognitionResult(AutoCadSmartColorPlanRecognitionResult recognition)
        {
            // Each recognized polygon is run through PlotPolygon.Normalize before it replaces the
            // config's polygon list.
            _config.PlotPolygons = recognition.PlotPolygons
                .Select(record => PlotPolygon.Normalize(record.Polygon))
                .ToList();
            // Cached for BuildRenderRequest; a null list from recognition clears the cache rather
            // than keeping old geometry.
            _lastLayerGeometries = recognition.LayerGeometries == null
                ? new List<SmartColorPlanCadLayerGeometry>()
                : recognition.LayerGeometries
                    .Select(SmartColorPlanCadLayerGeometry.Normalize)
                    .ToList();
            // Replaces the parcel table wholesale; a null row list becomes empty, not the sample
            // rows.
            _state.ParcelResults = recognition.ParcelRows ?? new List<ParcelResultRow>();
            foreach (string message in recognition.Messages)
            {
                AddLog(message);
            }

            PersistConfiguration();
        }

        /// <summary>
        /// Copies type and exclusion choices from the pre-recognition rows onto matching new rows
        /// and their config polygons. Rows without a handle or a layer-and-index identity are
        /// skipped, as are rows with no match.
        /// </summary>
        private void ApplyManualParcelEdits(IReadOnlyList<ParcelResultRow> manualRows)
        {
            if (manualRows == null || _state == null || _state.ParcelResults == null)
            {
                return;
            }

            foreach (ParcelResultRow source in manualRows)
            {
                // Sample rows from CreateDefaultParcelResults have no handles and no layer name,
                // so they never carry over.
                if (!HasStableParcelIdentity(source))
                {
                    continue;
                }

                ParcelResultRow target = FindCurrentParcelRow(source);
                if (target == null)
                {
                    continue;
                }

                string plotType = string.IsNullOrWhiteSpace(source.ParcelType)
                    ? ParcelCategories.Ignore
                    : source.ParcelType;
                // Exclusion takes priority: the row is marked excluded and its polygon set to
                // Ignore, and its stored type is not copied.
                if (IsRenderExcluded(source))
                {
                    target.RenderState = "已排除渲染";
                    UpdateConfigPolygonFromRow(target, ParcelCategories.Ignore);
                    continue;
                }

                target.ParcelType = plotType;
                // A blank source type was mapped to Ignore above, so it ends up unrecognized.
                target.IsRecognized = !string.Equals(plotType, ParcelCategories.Ignore, StringComparison.OrdinalIgnoreCase);
                target.StatusText = BuildParcelStatusText(target.IsRecognized);
                // A blank render state leaves whatever recognition produced.
                if (!string.IsNullOrWhiteSpace(source.RenderState))
                {
                    target.RenderState = source.RenderState;
                }

                UpdateConfigPolygonFromRow(target, plotType);
            }

            PersistConfiguration();
        }

        private ParcelResultRow FindCurrentParcelRow(ParcelResultRow sourceRow)
        {
            if (sourceRow == null || _state?.ParcelResults == null)
            {
                return null;
            }

            // Handle comparison is case-insensitive, and a null handle list on the old row gives
            // an empty set, so the lookup falls through to the index rule.
            HashSet<string> sourceHandles = new HashSet<string>(
                sourceRow.SourceHandles ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            if (sourceHandles.Count > 0)
            {
                // First new row sharing any one handle with the old row wins; for example old
                // handles {"2A1","2A2"} match a new row holding {"2a2"}.
                ParcelResultRow byHandle =
                    _state.ParcelResults.FirstOrDefault(row => row.SourceHandles != null
                        && row.SourceHandles.Any(handle => sourceHandles.Contains(handle)));
                if (byHandle != null)
                {
                    return byHandle;
                }
            }

            // Fallback uses the old PolygonIndex as a position in the new ParcelResults list, so
            // it picks the right row only when rows stay in polygon order.
            if (!string.IsNullOrWhiteSpace(sourceRow.LayerName)
                && sourceRow.PolygonIndex >= 0
                && sourceRow.PolygonIndex < _state.ParcelResults.Count)
            {
                return _state.ParcelResults[sourceRow.PolygonIndex];
            }

            return null;
        }

        /// <summary>
        /// Sets the plot type of the config polygon at the row's PolygonIndex; a null row, missing
        /// config or out-of-range index is ignored silently.
        /// </summary>
        private void UpdateConfigPolygonFromRow(ParcelResultRow row, string plotType)
        {
            if (row == null || _config == null || _config.PlotPolygons == null)
            {
                return;
            }

            int polygonIndex = row.PolygonIndex;
            if (polygonIndex < 0 || polygonIndex >= _config.PlotPolygons.Count)
            {
                return;
            }

            // The Normalize result is stored back at the same index so later readers see the
            // updated type.
            PlotPolygon polygon = PlotPolygon.Normalize(_config.PlotPolygons[polygonIndex]);
            polygon.PlotType = string.IsNullOrWhiteSpace(plotType) ? ParcelCategories.Ignore : plotType;
            _config.PlotPolygons[polygonIndex] = polygon;
        }

        /// <summary>
        /// A row can be matched after re-recognition only if it has at least one source handle, or
        /// a non-blank layer name with a non-negative polygon index.
        /// </summary>
        private static bool HasStableParcelIdentity(ParcelResultRow row)
        {
            if (row == null)
            {
                return false;
            }

            return (row.SourceHandles != null && row.SourceHandles.Count > 0)
                || (!string.IsNullOrWhiteSpace(row.LayerName) && row.PolygonIndex >= 0);
        }

        /// <summary>
        /// Substring test on the render-state text, so any state containing 排除, such as 已排除渲染,
        /// counts as excluded.
        /// </summary>
        private static bool IsRenderExcluded(ParcelResultRow row)
        {
            return row != null
                && !string.IsNullOrWhiteSpace(row.RenderState)
                && row.RenderState.IndexOf("排除", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Plain status text without the ✅/⚠ prefix used by the ParcelResultRow constructor.
        /// </summary>
        private static string BuildParcelStatusText(bool recognized)
        {
            return recognized ? "识别成功地块" : "未识别地块";
        }

        /// <summary>
        /// Fixed switch between the integrated engine and the placeholder paths; while it returns
        /// true, PreviewRecognition, ToggleGeneration and LocateSelectedParcels take their
        /// integrated branches.
        /// </summary>
        private static bool UseIntegratedColorPlanEngine()
        {
            return true;
        }

        /// <summary>
        /// Clears the run guard and stamps the completion time that the cooldown check measures
        /// against.
        /// </summary>
        private void CompleteGenerationRun()
        {
            _generationInProgress = false;
            _lastGenerationCompletedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Assembles everything the PSD renderer needs from the current state, config and the
        /// boundary just used, then normalizes the request.
        /// </summary>
        private SmartColorPlanRenderRequest BuildRenderRequest(
            IReadOnlyList<GeometryPoint> boundaryPoints,
            IReadOnlyList<SmartColorPlanTextLabel> textLabels)
        {
            string drawingPath = _environment.CurrentDrawingPath;
            // Output goes beside the drawing; an unsaved drawing with no path writes to the
            // runtime data directory under the name smart-color-plan.
            string outputDirectory = string.IsNullOrWhiteSpace(drawingPath)
                ? SmartColorPlanConfigurationCatalog.GetRuntimeDataDirectory()
                : System.IO.Path.GetDirectoryName(drawingPath);
            string drawingName = string.IsNullOrWhiteSpace(drawingPath)
                ? "smart-color-plan"
                : System.IO.Path.GetFileNameWithoutExtension(drawingPath);
            // A recognised title frame overrides the canvas size set in the dialog; if none is
            // found the dialog's pixel size is used.
            PaperCanvasMatch paperCanvas = ResolvePaperCanvasFromTitleFrame(boundaryPoints);
            // decimal.ToInt32 truncates toward zero, so 5000.7 pixels becomes 5000.
            int canvasWidth = paperCanvas == null
                ? decimal.ToInt32(_state.CanvasWidthPixels)
                : paperCanvas.CanvasWidthPixels;
            int canvasHeight = paperCanvas == null
                ? decimal.ToInt32(_state.CanvasHeightPixels)
                : paperCanvas.CanvasHeightPixels;
            // Reports the detected frame, drawing scale and pixel size both in the progress log
            // and in the run log.
            if (paperCanvas != null)
            {
                string paperMessage = "智慧彩平识别到图框 " + paperCanvas.FrameName
                    + " 1:" + paperCanvas.ScaleDenominator.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + "，PSD 按 " + paperCanvas.BasePaperName + " 1:1 纸张输出 "
                    + canvasWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "x"
                    + canvasHeight.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "。";
                AddLog(paperMessage);
                WriteRunLog(paperMessage);
            }

            // Outline width in metres is passed as pixels with a floor of 1, so the default 0.3
            // becomes 1. Each material becomes a MaterialConfig with scale 1, its path made
            // program-relative, and random rotation allowed for every category except 路面. Boundary
            // points are copied; a null boundary stays null.
            SmartColorPlanRenderRequest request = new SmartColorPlanRenderRequest
            {
                DrawingName = drawingName,
                OutputDirectory = outputDirectory,
                CanvasWidthPixels = canvasWidth,
                CanvasHeightPixels = canvasHeight,
                TransparentBackground = string.Equals(_state.CanvasBackgroundMode, BackgroundModes.Transparent, StringComparison.OrdinalIgnoreCase),
                GenerateParcelOutline = _state.GenerateParcelOutline,
                OutlineWidthPixels = Math.Max(1, (float)_state.OutlineWidthMeters),
                OutlineColor = _state.OutlineColor,
                ExportCadTextLayer = _state.ExportCadTextLayer,
                TextureFillEnabled = _state.TextureFillEnabled,
                RandomVegetationEnabled = _state.RandomVegetationEnabled,
                VegetationShadowEnabled = _state.VegetationShadowEnabled,
                ShadowLightDirection = _state.ShadowLightDirection,
                ShadowStretchFactor = (double)_state.ShadowStretchFactor,
                ShadowOpacity = (double)_state.ShadowOpacity,
                ShadowColor = _state.ShadowColor,
                TreeLargeRatioPercent = (double)_state.TreeLargeRatioPercent,
                TreeSmallRatioPercent = (double)_state.TreeSmallRatioPercent,
                ShrubRatioPercent = (double)_state.ShrubRatioPercent,
                MinimumPlantSpacingMeters = (double)_state.MinimumPlantSpacingMeters,
                GreenBoundaryBufferMeters = (double)_state.GreenBoundaryBufferMeters,
                TreeSizeMinMeters = (double)_state.TreeSizeMinMeters,
                TreeSizeMaxMeters = (double)_state.TreeSizeMaxMeters,
                Materials = _materialResourceState.Items == null
                    ? new List<MaterialConfig>()
                    : _materialResourceState.Items
                        .Select(item => new MaterialConfig
                        {
                            Id = item.Id,
                            Category = item.Category,
                            DisplayName = item.DisplayName,
                            IsBuiltin = item.IsBuiltin,
                            IsEnabled = item.IsEnabled,
                            SourceKindText = item.SourceKindText,
                            TextureRelativePath = SmartColorPlanPathUtility.ToProgramRelativePath(item.SourcePath),
                            PreviewColorHex = item.PreviewColorHex,
                            TransparencyPercent = item.IsBuiltin ? 0 : 0,
                            TextureScale = 1,
                            AllowRandomRotation = !string.Equals(item.Category, "路面", StringComparison.OrdinalIgnoreCase)
                        })
                        .ToList(),
                ExportBoundary = boundaryPoints == null
                    ? null
                    : boundaryPoints.Select(point => new GeometryPoint(point.X, point.Y)).ToList(),
                PlotPolygons = _config.PlotPolygons.Select(PlotPolygon.Normalize).ToList(),
                LayerGeometries = _lastLayerGeometries.Select(SmartColorPlanCadLayerGeometry.Normalize).ToList(),
                TextLabels = textLabels == null ? new List<SmartColorPlanTextLabel>() : textLabels.ToList()
            };
            return SmartColorPlanRenderRequest.Normalize(request);
        }

        /// <summary>
        /// Looks through model space of the active document for a rectangle or block that matches a
        /// standard paper frame at a standard scale, and returns the best one for the export
        /// boundary. No document, no model space or any exception gives null, which makes the
        /// caller fall back to the dialog's canvas size.
        /// </summary>
        private PaperCanvasMatch ResolvePaperCanvasFromTitleFrame(IReadOnlyList<GeometryPoint> boundaryPoints)
        {
            try
            {
                Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null || document.Database == null)
                {
                    return null;
                }

                // Null when the boundary has no points, in which case SelectBestPaperCanvasMatch
                // skips the containment test.
                BoundaryBox boundary = BoundaryBox.FromPoints(boundaryPoints);
                // Read-only transaction; nothing in model space is modified.
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (blockTable == null || !blockTable.Has(BlockTableRecord.ModelSpace))
                    {
                        return null;
                    }

                    BlockTableRecord modelSpace = transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                    if (modelSpace == null)
                    {
                        return null;
                    }

                    List<PaperCanvasMatch> candidates = new List<PaperCanvasMatch>();
                    // Visits every model-space entity, so large drawings cost one GetObject per
                    // entity here.
                    foreach (ObjectId objectId in modelSpace)
                    {
                        Entity entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                        // Erased entities and the interaction service's temporary preview graphics
                        // are not candidates.
                        if (entity == null || entity.IsErased
                            || AutoCadSmartColorPlanModelCadInteractionService.IsTemporaryPreview(entity))
                        {
                            continue;
                        }

                        PaperCanvasMatch match = TryBuildPaperCanvasMatch(entity);
                        if (match != null)
                        {
                            candidates.Add(match);
                        }
                    }

                    PaperCanvasMatch best = SelectBestPaperCanvasMatch(candidates, boundary);
                    transaction.Commit();
                    return best;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged to the run log, so frame detection can never stop a
                // generation.
                WriteRunLog("Smart color plan paper frame detect failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Turns one entity into a frame candidate if its extents look like a known paper frame at
        /// a standard scale and map to A0–A4 pixel sizes; otherwise returns null.
        /// </summary>
        private static PaperCanvasMatch TryBuildPaperCanvasMatch(Entity entity)
        {
            if (entity == null)
            {
                return null;
            }

            // Polylines must be closed, four-vertex, axis-aligned rectangles; block references are
            // accepted on their extents alone; any other entity type is rejected.
            if (entity is Polyline polyline)
            {
                if (!polyline.Closed || polyline.NumberOfVertices != 4 || !IsOrthogonalRectangle(polyline))
                {
                    return null;
                }
            }
            else if (!(entity is BlockReference))
            {
                return null;
            }

            Extents3d extents;
            try
            {
                // GeometricExtents can throw for entities without valid extents; such entities are
                // skipped.
                extents = entity.GeometricExtents;
            }
            catch
            {
                return null;
            }

            double width = Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
            double height = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
            // Frames under 100 drawing units on either side are ignored.
            if (width < 100 || height < 100)
            {
                return null;
            }

            MatchedPaperFrame frame = TryMatchPaperFrame(width, height);
            if (frame == null)
            {
                return null;
            }

            string basePaperName;
            int canvasWidth;
            int canvasHeight;
            // Landscape when width is at least height, so a square frame counts as landscape.
            if (!TryResolvePaperCanvas(frame.FrameName, width >= height, out basePaperName, out canvasWidth, out canvasHeight))
            {
                return null;
            }

            return new PaperCanvasMatch
            {
                FrameName = frame.FrameName,
                BasePaperName = basePaperName,
                ScaleDenominator = frame.ScaleDenominator,
                MatchScore = frame.MatchScore,
                LayerName = entity.Layer ?? string.Empty,
                MinX = Math.Min(extents.MinPoint.X, extents.MaxPoint.X),
                MinY = Math.Min(extents.MinPoint.Y, extents.MaxPoint.Y),
                MaxX = Math.Max(extents.MinPoint.X, extents.MaxPoint.X),
                MaxY = Math.Max(extents.MinPoint.Y, extents.MaxPoint.Y),
                CanvasWidthPixels = canvasWidth,
                CanvasHeightPixels = canvasHeight
            };
        }

        /// <summary>
        /// Picks one frame from the candidates: frames on frame-like layers are preferred when any
        /// exist; among those containing the boundary centre the smallest wins, otherwise the
        /// largest overall. Ties on area go to the lower match score.
        /// </summary>
        private static PaperCanvasMatch SelectBestPaperCanvasMatch(List<PaperCanvasMatch> candidates, BoundaryBox boundary)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return null;
            }

            IEnumerable<PaperCanvasMatch> pool = candidates;
            List<PaperCanvasMatch> pluginFrameCandidates = candidates
                .Where(item => IsLikelyPluginFrameLayer(item.LayerName))
                .ToList();
            if (pluginFrameCandidates.Count > 0)
            {
                pool = pluginFrameCandidates;
            }

            if (boundary != null)
            {
                List<PaperCanvasMatch> containing = pool
                    .Where(item => item.Contains(boundary.CenterX, boundary.CenterY))
                    .ToList();
                if (containing.Count > 0)
                {
                    // Smallest containing frame wins, so with an A1 frame and an A3 frame both
                    // around the boundary centre the A3 frame is chosen.
                    return containing.OrderBy(item => item.Area).ThenBy(item => item.MatchScore).FirstOrDefault();
                }
            }

            // With no boundary or no containing frame the largest frame is used.
            return pool.OrderByDescending(item => item.Area).ThenBy(item => item.MatchScore).FirstOrDefault();
        }

        /// <summary>
        /// Case-insensitive substring test of the layer name against a fixed list of keywords; a
        /// null name is treated as empty and never matches.
        /// </summary>
        private static bool IsLikelyPluginFrameLayer(string layerName)
        {
            string text = layerName ?? string.Empty;
            return text.IndexOf("图框", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("奕辰", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("BRIBEVO", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("鍥炬", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("濂曡景", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True only for a closed four-vertex polyline whose every edge is horizontal or vertical
        /// within tolerance and which has at least one of each; rotated rectangles fail.
        /// </summary>
        private static bool IsOrthogonalRectangle(Polyline polyline)
        {
            if (polyline == null || !polyline.Closed || polyline.NumberOfVertices != 4)
            {
                return false;
            }

            bool hasHorizontal = false;
            bool hasVertical = false;
            for (int i = 0; i < 4; i++)
            {
                Point2d p1 = polyline.GetPoint2dAt(i);
                Point2d p2 = polyline.GetPoint2dAt((i + 1) % 4);
                double dx = Math.Abs(p2.X - p1.X);
                double dy = Math.Abs(p2.Y - p1.Y);
                // Tolerance is 0.1% of the edge's larger component, at least 1 unit; for an edge
                // with dx 42000 and dy 20 the tolerance is 42, so it counts as horizontal.
                double tolerance = Math.Max(Math.Max(dx, dy) * 0.001, 1.0);
                if (dx <= tolerance && dy > tolerance)
                {
                    hasVertical = true;
                }
                else if (dy <= tolerance && dx > tolerance)
                {
                    hasHorizontal = true;
                }
                else
                {
                    // A diagonal edge, or an edge shorter than the tolerance in both directions,
                    // rejects the whole shape.
                    return false;
                }
            }

            return hasHorizontal && hasVertical;
        }

        /// <summary>
        /// Finds the frame definition and standard scale that best explain a width and height. Each
        /// definition is tried in either orientation by comparing short with short and long with
        /// long; lower scores are better, and null means nothing matched.
        /// </summary>
        private static MatchedPaperFrame TryMatchPaperFrame(double width, double height)
        {
            double shortSide = Math.Min(width, height);
            double longSide = Math.Max(width, height);
            MatchedPaperFrame best = null;
            double bestScore = double.MaxValue;
            foreach (DrawingFrameDefinition frame in DrawingFrameDefinition.All)
            {
                // Scale implied by each side separately; for a definition with ShortSideMm 297 and
                // LongSideMm 420, extents of 30000 by 42000 give about 101.01 and 100.
                double rawScaleFromShort = shortSide / frame.ShortSideMm;
                double rawScaleFromLong = longSide / frame.LongSideMm;
                if (rawScaleFromShort <= 0 || rawScaleFromLong <= 0)
                {
                    continue;
                }

                // Relative gap between the two scales, about 0.01 in that example; over 0.04 means
                // the aspect ratio does not fit this definition.
                double scaleRatioDiff = Math.Abs(rawScaleFromShort - rawScaleFromLong)
                    / Math.Max(rawScaleFromShort, rawScaleFromLong);
                if (scaleRatioDiff > 0.04)
                {
                    continue;
                }

                // Averaged scale, 100.505 in the example, snaps to 100.
                double rawScale = (rawScaleFromShort + rawScaleFromLong) / 2d;
                double snappedScale;
                if (!TrySnapPaperScale(rawScale, out snappedScale))
                {
                    continue;
                }

                double expectedShort = frame.ShortSideMm * snappedScale;
                double expectedLong = frame.LongSideMm * snappedScale;
                double shortDiff = Math.Abs(shortSide - expectedShort) / Math.Max(expectedShort, 1);
                double longDiff = Math.Abs(longSide - expectedLong) / Math.Max(expectedLong, 1);
                double snapDiff = Math.Abs(rawScale - snappedScale) / Math.Max(snappedScale, 1);
                // Score adds the side errors against the snapped size, half the snap error and a
                // quarter of the aspect gap; the example gives about 0.0101 + 0 + 0.0025 + 0.0025
                // = 0.0151.
                double score = shortDiff + longDiff + (snapDiff * 0.5) + (scaleRatioDiff * 0.25);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = new MatchedPaperFrame
                    {
                        FrameName = frame.Name,
                        ScaleDenominator = snappedScale,
                        MatchScore = score
                    };
                }
            }

            return best;
        }

        /// <summary>
        /// Snaps a raw scale to the nearest standard scale by relative difference, failing when
        /// even the nearest is more than 8% away.
        /// </summary>
        private static bool TrySnapPaperScale(double rawScale, out double snappedScale)
        {
            snappedScale = 0;
            double[] standardScales = { 1, 2, 5, 10, 20, 25, 30, 40, 50, 60, 75, 80, 100, 120, 125, 150, 200, 250, 300, 400, 500, 600, 800, 1000, 1200, 1500, 2000 };
            double best = 0;
            double bestDiff = double.MaxValue;
            foreach (double candidate in standardScales)
            {
                // For raw 113 the differences are 13% to 100, about 5.8% to 120 and about 9.6% to
                // 125, so 120 is chosen; a raw 0.5 is 50% from 1 and is rejected.
                double diff = Math.Abs(rawScale - candidate) / Math.Max(candidate, 1);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = candidate;
                }
            }

            if (bestDiff > 0.08)
            {
                return false;
            }

            snappedScale = best;
            return true;
        }

        /// <summary>
        /// Fixed pixel sizes per paper size, each with about a 1.414 ratio and each width equal to
        /// the next size up's height (A1 is 7071 wide, A0 is 7071 high). Frames that are not A0–A4
        /// fail and produce no candidate.
        /// </summary>
        private static bool TryResolvePaperCanvas(string frameName, bool landscape, out string basePaperName, out int canvasWidth, out int canvasHeight)
        {
            basePaperName = GetBasePaperName(frameName);
            canvasWidth = 0;
            canvasHeight = 0;
            switch (basePaperName)
            {
                case "A0":
                    canvasWidth = 10000;
                    canvasHeight = 7071;
                    break;
                case "A1":
                    canvasWidth = 7071;
                    canvasHeight = 5000;
                    break;
                case "A2":
                    canvasWidth = 5000;
                    canvasHeight = 3536;
                    break;
                case "A3":
                    canvasWidth = 3536;
                    canvasHeight = 2500;
                    break;
                case "A4":
                    canvasWidth = 2500;
                    canvasHeight = 1768;
                    break;
                default:
                    return false;
            }

            // Portrait frames swap the sizes, so a portrait A3 becomes 2500 by 3536.
            if (!landscape)
            {
                int swap = canvasWidth;
                canvasWidth = canvasHeight;
                canvasHeight = swap;
            }

            return true;
        }

        /// <summary>
        /// Reduces a frame name to its A0–A4 prefix, or an empty string when there is none.
        /// </summary>
        private static string GetBasePaperName(string frameName)
        {
            // Trimmed and upper-cased first, so " a2 横" yields "A2".
            string normalized = (frameName ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized.StartsWith("A0", StringComparison.OrdinalIgnoreCase))
            {
                return "A0";
            }

            if (normalized.StartsWith("A1", StringComparison.OrdinalIgnoreCase))
            {
                return "A1";
            }

            if (normalized.StartsWith("A2", StringComparison.OrdinalIgnoreCase))
            {
                return "A2";
            }

            if (normalized.StartsWith("A3", StringComparison.OrdinalIgnoreCase))
            {
                return "A3";
            }

            if (normalized.StartsWith("A4", StringComparison.OrdinalIgnoreCase))
            {
                return "A4";
            }

            return string.Empty;
        }

        /// <summary>
        /// Appends to the in-memory progress log only; the entry is written to disk with the next
        /// PersistConfiguration.
        /// </summary>
        private void AddLog(string message)
        {
            ColorPlanModelState normalized = ColorPlanModelState.Normalize(_state);
            AppendProgressLog(normalized, message);
            _state = normalized;
        }

        /// <summary>
        /// Appends a timestamped line to smart-color-plan-run.log in the runtime data directory,
        /// creating the directory if needed.
        /// </summary>
        private static void WriteRunLog(string message)
        {
            try
            {
                string directory = SmartColorPlanConfigurationCatalog.GetRuntimeDataDirectory();
                System.IO.Directory.CreateDirectory(directory);
                // Any file error is swallowed so logging cannot abort a generation.
                System.IO.File.AppendAllText(System.IO.Path.Combine(directory, "smart-color-plan-run.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds a local-time "HH:mm:ss" entry and keeps only the newest 200; a null state is
        /// ignored.
        /// </summary>
        private static void AppendProgressLog(ColorPlanModelState state, string message)
        {
            if (state == null)
            {
                return;
            }

            state.ProgressLogs.Add(DateTime.Now.ToString("HH:mm:ss") + " " + message);
            // Trims from the front, so with 201 entries the single oldest is removed.
            if (state.ProgressLogs.Count > 200)
            {
                state.ProgressLogs.RemoveRange(0, state.ProgressLogs.Count - 200);
            }
        }

        /// <summary>
        /// Short keyword guesser used by RunAutoKeywordMatch. Tests run in order and the first hit
        /// wins; English keywords match case-insensitively, and no match gives 忽略.
        /// </summary>
        private static string GuessCategoryFromLayerName(string layerName)
        {
            string text = layerName ?? string.Empty;
            if (text.IndexOf("建筑", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("build", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "建筑";
            }

            // Checked before the road test because centreline names also contain 道路 or road.
            if (text.IndexOf("中心线", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("road_cl", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "道路中心线";
            }

            // Also catches names like "PARK_ROAD" before the parking test runs, giving 道路.
            if (text.IndexOf("道路", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "道路";
            }

            if (text.IndexOf("绿", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("green", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "绿化";
            }

            if (text.IndexOf("水", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "水体";
            }

            if (text.IndexOf("铺装", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("pave", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "铺装";
            }

            if (text.IndexOf("广场", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("square", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "广场";
            }

            if (text.IndexOf("停车", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("park", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "停车位";
            }

            if (text.IndexOf("边坡", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("slope", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "边坡";
            }

            return "忽略";
        }

        /// <summary>
        /// Nine sample layer names, each paired with one category.
        /// </summary>
        private static List<LayerMappingRow> CreateDefaultLayerMappings()
        {
            return new List<LayerMappingRow>
            {
                new LayerMappingRow("A-BLDG", "建筑"),
                new LayerMappingRow("A-ROAD-CL", "道路中心线"),
                new LayerMappingRow("A-ROAD", "道路"),
                new LayerMappingRow("A-GREEN", "绿化"),
                new LayerMappingRow("A-WATER", "水体"),
                new LayerMappingRow("A-PAVE", "铺装"),
                new LayerMappingRow("A-SQUARE", "广场"),
                new LayerMappingRow("A-PARK", "停车位"),
                new LayerMappingRow("A-SLOPE", "边坡")
            };
        }

        /// <summary>
        /// Internal access to the catalog-based mappings for code outside this class.
        /// </summary>
        internal static List<LayerMappingRow> CreateDefaultLayerMappingsFallback()
        {
            return BuildCatalogLayerMappings();
        }

        /// <summary>
        /// Creates a new catalog service on each call and guesses a category for every standard
        /// layer name; CreateDefault and Normalize both rely on it.
        /// </summary>
        private static List<LayerMappingRow> BuildCatalogLayerMappings()
        {
            SmartLayerCatalogService service = new SmartLayerCatalogService();
            return service.GetGeneralPlanStandardLayers()
                .Select(layer => new LayerMappingRow(layer.Name, GuessParcelCategoryFromLayerName(layer.Name)))
                .ToList();
        }

        /// <summary>
        /// Rebuilds the config from both view states, passing the previous config to the mapper,
        /// and writes it to the settings file; every call performs a file write.
        /// </summary>
        private void PersistConfiguration()
        {
            _config = AutoCadSmartColorPlanModelStateMapper.ToPersistedConfig(_state, _materialResourceState, _config);
            _configService.Save(_config);
        }

        /// <summary>
        /// Catalog-oriented keyword guesser; returns an empty string when no group matches, so the
        /// caller can go on to broader tests.
        /// </summary>
        private static string GuessNormalParcelCategoryFromLayerName(string text)
        {
            string safeText = text ?? string.Empty;
            // Boundary and red-line layers are checked first and map to 忽略, so they are not
            // classified by other words in the same name.
            if (ContainsAnyLayerKeyword(safeText, "ZT-用地边界", "用地红线", "用地边界", "红线"))
            {
                return "忽略";
            }

            if (ContainsAnyLayerKeyword(safeText, "ZT-建筑主体", "建筑主体", "建筑轮廓", "建筑", "建构筑物", "ZT-建筑"))
            {
                return "建筑";
            }

            // Green is checked before both road groups; a name containing a green keyword and a
            // road word becomes 绿化.
            if (ContainsAnyLayerKeyword(safeText, "ZT-绿地", "绿地范围", "绿化范围", "草皮", "绿地", "绿化", "灌木", "乔木"))
            {
                return "绿化";
            }

            // Centreline keywords come before the road group, so "ZT-厂区道路主要中线" matches 中线 and
            // becomes 道路中心线 rather than 道路.
            if (ContainsAnyLayerKeyword(safeText, "ZT-厂区道路主要中线", "ZT-厂区道路次要中线", "主要道路中心线", "次要道路中心线", "道路中心线", "中心线", "中线"))
            {
                return "道路中心线";
            }

            if (ContainsAnyLayerKeyword(safeText, "ZT-厂区主要道路", "ZT-厂区次要道路", "道路轮廓", "道路边线", "道路", "车行道", "机动车道"))
            {
                return "道路";
            }

            return string.Empty;
        }

        /// <summary>
        /// Case-insensitive substring match against any non-blank keyword; blank text or a null
        /// keyword array gives false.
        /// </summary>
        private static bool ContainsAnyLayerKeyword(string text, params string[] keywords)
        {
            if (string.IsNullOrWhiteSpace(text) || keywords == null)
            {
                return false;
            }

            foreach (string keyword in keywords)
            {
                if (!string.IsNullOrWhiteSpace(keyword)
                    && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Full guesser for catalog layer names: runs the keyword groups above first, then
        /// single-word tests for the remaining categories, and returns ParcelCategories.Ignore if
        /// nothing matches.
        /// </summary>
        private static string GuessParcelCategoryFromLayerName(string layerName)
        {
            string text = (layerName ?? string.Empty).Trim();
            // An empty result means no group matched, not that the layer is ignored.
            string normalized = GuessNormalParcelCategoryFromLayerName(text);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            if (text.IndexOf("建筑", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.Building;
            }

            if (text.IndexOf("主要道路中心线", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("次要道路中心线", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("道路中心线", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.RoadCenterLine;
            }

            if (text.IndexOf("道路", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.Road;
            }

            if (text.IndexOf("草皮", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("灌木", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("绿地", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("绿", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.Green;
            }

            // Any name containing 水 becomes 水体 at this point, for example "景观水系".
            if (text.IndexOf("水", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.Water;
            }

            if (text.IndexOf("铺装", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.Paving;
            }

            if (text.IndexOf("广场", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.Square;
            }

            if (text.IndexOf("停车", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.Parking;
            }

            if (text.IndexOf("边坡", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ParcelCategories.Slope;
            }

            return ParcelCategories.Ignore;
        }

        /// <summary>
        /// Three placeholder rows used when a state has no parcel table. They carry no handles and
        /// no layer name, so ApplyManualParcelEdits never carries them over.
        /// </summary>
        private static List<ParcelResultRow> CreateDefaultParcelResults()
        {
            return new List<ParcelResultRow>
            {
                new ParcelResultRow(true, "01号地块", ParcelCategories.Building, "参与渲染"),
                new ParcelResultRow(false, "02号地块", ParcelCategories.Ignore, "参与渲染"),
                new ParcelResultRow(true, "03号地块", ParcelCategories.Road, "参与渲染")
            };
        }

        /// <summary>
        /// Everything the main and settings dialogs edit, plus run progress, logs and the parcel
        /// table. Numeric settings are decimals because the dialogs edit them that way;
        /// BuildRenderRequest casts them to double or int.
        /// </summary>
        internal sealed class ColorPlanModelState
        {
            public string ExportRangeMode { get; set; }
            public bool AutoCleanZeroLengthSegments { get; set; }
            public bool IgnoreFrozenLayers { get; set; }
            public string RecognitionEngineMode { get; set; }
            public bool AutoRoundRoadIntersections { get; set; }
            public decimal RoadWidthMeters { get; set; }
            public decimal CenterlineIntersectionToleranceMeters { get; set; }
            public decimal MinimumParcelAreaSquareMeters { get; set; }
            public List<LayerMappingRow> LayerMappings { get; set; }
            public bool PreferTextInsideParcel { get; set; }
            public string CanvasPreset { get; set; }
            public decimal CanvasWidthPixels { get; set; }
            public decimal CanvasHeightPixels { get; set; }
            public bool LockCanvasAspectRatio { get; set; }
            public string CanvasBackgroundMode { get; set; }
            public bool GenerateParcelOutline { get; set; }
            public decimal OutlineWidthMeters { get; set; }
            public Color OutlineColor { get; set; }
            public bool ExportCadTextLayer { get; set; }
            public bool TextureFillEnabled { get; set; }
            public bool SingleParcelTextureRandomStartOffsetEnabled { get; set; }
            public bool GreenAllowSlightRandomTextureRotation { get; set; }
            public bool RandomVegetationEnabled { get; set; }
            public bool VegetationShadowEnabled { get; set; }
            public string ShadowLightDirection { get; set; }
            public decimal ShadowStretchFactor { get; set; }
            public decimal ShadowOpacity { get; set; }
            public Color ShadowColor { get; set; }
            public decimal ShadowSoftness { get; set; }
            public decimal TreeLargeRatioPercent { get; set; }
            public decimal TreeSmallRatioPercent { get; set; }
            public decimal ShrubRatioPercent { get; set; }
            public decimal MinimumPlantSpacingMeters { get; set; }
            public decimal GreenBoundaryBufferMeters { get; set; }
            public decimal TreeSizeMinMeters { get; set; }
            public decimal TreeSizeMaxMeters { get; set; }
            public bool IsRunning { get; set; }
            public int ProgressValue { get; set; }
            public List<string> ProgressLogs { get; set; }
            public List<ParcelResultRow> ParcelResults { get; set; }

            /// <summary>
            /// Canvas 5000 by 3536 matches the A2 landscape size in TryResolvePaperCanvas, and the
            /// three vegetation ratios add up to 100.
            /// </summary>
            public static ColorPlanModelState CreateDefault()
            {
                return new ColorPlanModelState
                {
                    ExportRangeMode = ExportRangeModes.Global,
                    AutoCleanZeroLengthSegments = true,
                    IgnoreFrozenLayers = true,
                    RecognitionEngineMode = RecognitionEngineModes.Centerline,
                    AutoRoundRoadIntersections = true,
                    RoadWidthMeters = 6m,
                    CenterlineIntersectionToleranceMeters = 0.5m,
                    MinimumParcelAreaSquareMeters = 20m,
                    LayerMappings = AutoCadSmartColorPlanModelService.BuildCatalogLayerMappings(),
                    PreferTextInsideParcel = true,
                    CanvasPreset = CanvasPresets.A2,
                    CanvasWidthPixels = 5000,
                    CanvasHeightPixels = 3536,
                    LockCanvasAspectRatio = true,
                    CanvasBackgroundMode = BackgroundModes.White,
                    GenerateParcelOutline = true,
                    OutlineWidthMeters = 0.3m,
                    OutlineColor = Color.Black,
                    ExportCadTextLayer = true,
                    TextureFillEnabled = true,
                    SingleParcelTextureRandomStartOffsetEnabled = true,
                    GreenAllowSlightRandomTextureRotation = true,
                    RandomVegetationEnabled = true,
                    VegetationShadowEnabled = false,
                    ShadowLightDirection = "左上 45°",
                    ShadowStretchFactor = 1.5m,
                    ShadowOpacity = 40m,
                    ShadowColor = System.Drawing.Color.FromArgb(120, 120, 120),
                    ShadowSoftness = 0.5m,
                    TreeLargeRatioPercent = 45m,
                    TreeSmallRatioPercent = 35m,
                    ShrubRatioPercent = 20m,
                    MinimumPlantSpacingMeters = 2m,
                    GreenBoundaryBufferMeters = 1m,
                    TreeSizeMinMeters = 1.2m,
                    TreeSizeMaxMeters = 4.5m,
                    IsRunning = false,
                    ProgressValue = 0,
                    ProgressLogs = new List<string>(),
                    ParcelResults = AutoCadSmartColorPlanModelService.CreateDefaultParcelResults()
                };
            }

            /// <summary>
            /// Fills blanks and clamps ranges in place and returns the same object; only a null
            /// input produces a new default state. Canvas sizes, road width and outline width are
            /// not range-checked here.
            /// </summary>
            public static ColorPlanModelState Normalize(ColorPlanModelState state)
            {
                ColorPlanModelState normalized = state ?? CreateDefault();
                if (string.IsNullOrWhiteSpace(normalized.ExportRangeMode))
                {
                    normalized.ExportRangeMode = ExportRangeModes.Global;
                }

                if (string.IsNullOrWhiteSpace(normalized.RecognitionEngineMode))
                {
                    normalized.RecognitionEngineMode = RecognitionEngineModes.Centerline;
                }

                if (normalized.LayerMappings == null)
                {
                    normalized.LayerMappings = AutoCadSmartColorPlanModelService.BuildCatalogLayerMappings();
                }

                if (normalized.ProgressLogs == null)
                {
                    normalized.ProgressLogs = new List<string>();
                }

                if (normalized.ParcelResults == null)
                {
                    normalized.ParcelResults = AutoCadSmartColorPlanModelService.CreateDefaultParcelResults();
                }

                if (string.IsNullOrWhiteSpace(normalized.ShadowLightDirection))
                {
                    normalized.ShadowLightDirection = "左上 45°";
                }

                // Clamp bounds are inclusive; ShadowOpacity ends in 0–100.
                normalized.ShadowStretchFactor = Clamp(normalized.ShadowStretchFactor, 0m, 99m);
                normalized.ShadowOpacity = Clamp(normalized.ShadowOpacity, 0m, 100m);
                normalized.ShadowSoftness = Clamp(normalized.ShadowSoftness, 0m, 99m);
                normalized.TreeLargeRatioPercent = Clamp(normalized.TreeLargeRatioPercent, 0m, 100m);
                normalized.TreeSmallRatioPercent = Clamp(normalized.TreeSmallRatioPercent, 0m, 100m);
                normalized.ShrubRatioPercent = Clamp(normalized.ShrubRatioPercent, 0m, 100m);
                normalized.MinimumPlantSpacingMeters = Clamp(normalized.MinimumPlantSpacingMeters, 0m, 9999m);
                normalized.GreenBoundaryBufferMeters = Clamp(normalized.GreenBoundaryBufferMeters, 0m, 9999m);
                normalized.TreeSizeMinMeters = Clamp(normalized.TreeSizeMinMeters, 0m, 9999m);
                // The upper size clamp starts at the already clamped minimum, so a minimum of 5
                // with a maximum of 3 gives a maximum of 5.
                normalized.TreeSizeMaxMeters = Clamp(normalized.TreeSizeMaxMeters, normalized.TreeSizeMinMeters, 9999m);
                if (string.IsNullOrWhiteSpace(normalized.CanvasPreset))
                {
                    normalized.CanvasPreset = CanvasPresets.A2;
                }

                if (string.IsNullOrWhiteSpace(normalized.CanvasBackgroundMode))
                {
                    normalized.CanvasBackgroundMode = BackgroundModes.White;
                }

                return normalized;
            }

            /// <summary>
            /// Returns the nearest bound when value is outside [min, max]; min is assumed not to
            /// exceed max.
            /// </summary>
            private static decimal Clamp(decimal value, decimal min, decimal max)
            {
                if (value < min)
                {
                    return min;
                }

                if (value > max)
                {
                    return max;
                }

                return value;
            }
        }

        /// <summary>
        /// One drawing layer and the parcel category it maps to.
        /// </summary>
        internal sealed class LayerMappingRow
        {
            public LayerMappingRow()
            {
            }

            public LayerMappingRow(string layerName, string parcelCategory)
            {
                LayerName = layerName;
                // A blank category becomes Ignore; the parameterless constructor leaves both
                // properties null.
                ParcelCategory = string.IsNullOrWhiteSpace(parcelCategory) ? ParcelCategories.Ignore : parcelCategory;
            }

            public string LayerName { get; set; }
            public string ParcelCategory { get; set; }
        }

        /// <summary>
        /// One recognized parcel in the result table. SourceHandles and LayerName with PolygonIndex
        /// are the identities used to match rows across recognitions; PolygonIndex also addresses
        /// _config.PlotPolygons.
        /// </summary>
        internal sealed class ParcelResultRow
        {
            public ParcelResultRow()
            {
                // SourceHandles is non-null after either constructor; PolygonIndex defaults to 0.
                SourceHandles = new List<string>();
            }

            public ParcelResultRow(bool recognized, string name, string type, string renderState)
            {
                IsRecognized = recognized;
                ParcelName = name;
                ParcelType = string.IsNullOrWhiteSpace(type) ? ParcelCategories.Ignore : type;
                RenderState = renderState;
                SourceHandles = new List<string>();
                StatusText = recognized ? "✅识别成功地块" : "⚠未识别地块";
            }

            public bool IsRecognized { get; set; }
            public string StatusText { get; set; }
            public string ParcelName { get; set; }
            public string ParcelType { get; set; }
            public string RenderState { get; set; }
            public List<string> SourceHandles { get; set; }
            public int PolygonIndex { get; set; }
            public string LayerName { get; set; }
        }

        /// <summary>
        /// Read-only preview data returned by GetMaterialPreview.
        /// </summary>
        internal sealed class MaterialPreviewInfo
        {
            public MaterialPreviewInfo(string category, string colorText, string textureText)
            {
                Category = category;
                ColorText = colorText;
                TextureText = textureText;
            }

            public string Category { get; }
            public string ColorText { get; }
            public string TextureText { get; }
        }

        /// <summary>
        /// Result of TryMatchPaperFrame; lower MatchScore means a closer fit.
        /// </summary>
        private sealed class MatchedPaperFrame
        {
            public string FrameName { get; set; }
            public double ScaleDenominator { get; set; }
            public double MatchScore { get; set; }
        }

        /// <summary>
        /// A frame candidate in drawing coordinates with its paper size, scale and pixel canvas.
        /// </summary>
        private sealed class PaperCanvasMatch
        {
            public string FrameName { get; set; }
            public string BasePaperName { get; set; }
            public double ScaleDenominator { get; set; }
            public double MatchScore { get; set; }
            public string LayerName { get; set; }
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
            public int CanvasWidthPixels { get; set; }
            public int CanvasHeightPixels { get; set; }

            public double Area
            {
                get
                {
                    // Negative spans count as zero.
                    return Math.Max(0, MaxX - MinX) * Math.Max(0, MaxY - MinY);
                }
            }

            public bool Contains(double x, double y)
            {
                // Tolerance is 1% of the shorter side, at least 10 units; a 59400 by 42000 frame
                // accepts points up to 420 units outside its edges.
                double tolerance = Math.Max(Math.Min(Math.Max(0, MaxX - MinX), Math.Max(0, MaxY - MinY)) * 0.01, 10);
                return x >= MinX - tolerance
                    && x <= MaxX + tolerance
                    && y >= MinY - tolerance
                    && y <= MaxY + tolerance;
            }
        }

        /// <summary>
        /// Only the centre of the boundary's bounding box, used for the frame containment test.
        /// </summary>
        private sealed class BoundaryBox
        {
            public double CenterX { get; set; }
            public double CenterY { get; set; }

            public static BoundaryBox FromPoints(IReadOnlyList<GeometryPoint> points)
            {
                if (points == null || points.Count == 0)
                {
                    return null;
                }

                // Null points are skipped; if none remain the method returns null like an empty
                // list.
                List<GeometryPoint> valid = points.Where(point => point != null).ToList();
                if (valid.Count == 0)
                {
                    return null;
                }

                double minX = valid.Min(point => point.X);
                double minY = valid.Min(point => point.Y);
                double maxX = valid.Max(point => point.X);
                double maxY = valid.Max(point => point.Y);
                return new BoundaryBox
                {
                    CenterX = (minX + maxX) / 2d,
                    CenterY = (minY + maxY) / 2d
                };
            }
        }

        /// <summary>
        /// Category values are the displayed Chinese text itself, and several places compare them
        /// as literals, for example GuessCategoryFromLayerName returns the same strings.
        /// </summary>
        internal static class ParcelCategories
        {
            public const string Ignore = "忽略";
            public const string Building = "建筑";
            public const string RoadCenterLine = "道路中心线";
            public const string Road = "道路";
            public const string Green = "绿化";
            public const string Water = "水体";
            public const string Paving = "铺装";
            public const string Square = "广场";
            public const string Parking = "停车位";
            public const string Slope = "边坡";

            /// <summary>
            /// Ignore comes first in All, ahead of the nine real categories.
            /// </summary>
            public static readonly string[] All =
            {
                Ignore,
                Building,
                RoadCenterLine,
                Road,
                Green,
                Water,
                Paving,
                Square,
                Parking,
                Slope
            };
        }

        /// <summary>
        /// Stored value is the display text; BuildRenderRequest compares it case-insensitively
        /// against Transparent.
        /// </summary>
        internal static class BackgroundModes
        {
            public const string White = "纯白色";
            public const string Transparent = "透明背景";
        }

        /// <summary>
        /// Range modes stored as display text; EnsureBoundaryPreview compares them
        /// case-insensitively, and Global never reuses a stored boundary.
        /// </summary>
        internal static class ExportRangeModes
        {
            public const string Global = "整张图纸全局范围";
            public const string Rectangle = "鼠标手动框选矩形范围";
            public const string Polyline = "拾取闭合多段线（红线边界）";
        }

        /// <summary>
        /// Recognition engine modes are stored as display text; Normalize fills a blank mode with
        /// Centerline.
        /// </summary>
        internal static class RecognitionEngineModes
        {
            public const string Centerline = "道路中心线模式";
            public const string Bpoly = "全域 BPOLY 自动构面模式";
        }

        /// <summary>
        /// Preset names as stored in state; Normalize fills a blank preset with A2.
        /// </summary>
        internal static class CanvasPresets
        {
            public const string A0 = "A0";
            public const string A1 = "A1";
            public const string A2 = "A2";
            public const string A3 = "A3";
            public const string A4 = "A4";
            public const string Custom = "自定义";
            public const string Px4000 = "4000";
            public const string Px6000 = "6000";
            public const string Px8000 = "8000";
            public const string Px10000 = "10000";
        }

        /// <summary>
        /// Selection and items for the material manager dialog.
        /// </summary>
        internal sealed class MaterialResourceManagerState
        {
            public string SelectedCategory { get; set; }
            public string SelectedItemId { get; set; }
            public List<MaterialResourceItem> Items { get; set; }

            public static MaterialResourceManagerState CreateDefault()
            {
                // Nine built-in items; three have no texture path and only a preview colour.
                return new MaterialResourceManagerState
                {
                    SelectedCategory = MaterialResourceCategories.Grass,
                    Items = new List<MaterialResourceItem>
                    {
                        CreateBuiltin("grass-01", MaterialResourceCategories.Grass, "草皮-模板纹理", "#C8CAA2", @"smart-color-plan-materials\grass_texture_01.png"),
                        CreateBuiltin("grass-02", MaterialResourceCategories.Grass, "草皮-密植", "#5E9E58", string.Empty),
                        CreateBuiltin("road-01", MaterialResourceCategories.Road, "路面-模板沥青", "#3D3D3D", @"smart-color-plan-materials\road_asphalt_01.png"),
                        CreateBuiltin("road-02", MaterialResourceCategories.Road, "路面-混凝土", "#9A9A9A", string.Empty),
                        CreateBuiltin("water-01", MaterialResourceCategories.Water, "水面-模板静水", "#68A9C8", @"smart-color-plan-materials\water_texture_01.png"),
                        CreateBuiltin("tree-01", MaterialResourceCategories.Tree, "乔木-模板大树", "#A5C98D", @"smart-color-plan-materials\tree_large_01.png"),
                        CreateBuiltin("tree-02", MaterialResourceCategories.Tree, "乔木-模板小树", "#A5C98D", @"smart-color-plan-materials\tree_small_01.png"),
                        CreateBuiltin("shrub-01", MaterialResourceCategories.Shrub, "灌木-模板簇状", "#A5C98D", @"smart-color-plan-materials\shrub_01.png"),
                        CreateBuiltin("shadow-01", MaterialResourceCategories.Shadow, "阴影-标准", "#5B5B5B", string.Empty)
                    }
                };
            }

            /// <summary>
            /// Fills in place and returns the same object; a null input gives the built-in
            /// defaults, while a null Items list becomes empty rather than the defaults.
            /// </summary>
            public static MaterialResourceManagerState Normalize(MaterialResourceManagerState state)
            {
                MaterialResourceManagerState normalized = state ?? CreateDefault();
                if (string.IsNullOrWhiteSpace(normalized.SelectedCategory))
                {
                    normalized.SelectedCategory = MaterialResourceCategories.Grass;
                }

                if (normalized.Items == null)
                {
                    normalized.Items = new List<MaterialResourceItem>();
                }

                foreach (MaterialResourceItem item in normalized.Items)
                {
                    // IsEnabled is nullable so a missing value can be told from false; missing
                    // values are treated as enabled.
                    if (!item.IsEnabled.HasValue)
                    {
                        item.IsEnabled = true;
                    }
                }

                return normalized;
            }

            /// <summary>
            /// Built-in items are marked IsBuiltin, which DeleteCustomMaterial refuses to remove.
            /// </summary>
            private static MaterialResourceItem CreateBuiltin(string id, string category, string name, string colorHex, string sourcePath = "")
            {
                return new MaterialResourceItem
                {
                    Id = id,
                    Category = category,
                    DisplayName = name,
                    IsBuiltin = true,
                    IsEnabled = true,
                    SourceKindText = "内置",
                    SourcePath = sourcePath,
                    PreviewColorHex = colorHex
                };
            }
        }

        /// <summary>
        /// One material entry; SourcePath is as entered and is turned into a program-relative path
        /// only when the render request is built.
        /// </summary>
        internal sealed class MaterialResourceItem
        {
            public string Id { get; set; }
            public string Category { get; set; }
            public string DisplayName { get; set; }
            public bool IsBuiltin { get; set; }
            public bool? IsEnabled { get; set; }
            public string SourceKindText { get; set; }
            public string SourcePath { get; set; }
            public string PreviewColorHex { get; set; }
        }

        /// <summary>
        /// Road's value 路面 is the literal BuildRenderRequest checks to disable random texture
        /// rotation.
        /// </summary>
        internal static class MaterialResourceCategories
        {
            public const string Grass = "草皮";
            public const string Road = "路面";
            public const string Water = "水面";
            public const string Tree = "乔木";
            public const string Shrub = "灌木";
            public const string Shadow = "阴影";

            public static readonly string[] All =
            {
                Grass,
                Road,
                Water,
                Tree,
                Shrub,
                Shadow
            };
        }
    }
}
