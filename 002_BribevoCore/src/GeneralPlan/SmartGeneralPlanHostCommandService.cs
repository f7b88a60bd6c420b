/*
 * Commands for a general-plan drawing workflow run inside a CAD host through the injected
 * environment. They check and create standard layers, switch the current layer, and report how
 * layers match the catalog. They also link drawing entities to building names and fire categories,
 * and recognize whole layers of existing objects for batch review. Every command reads input
 * through the environment's input and selection services and reports through its message service.
 * State persists through the stores built in the constructor. The preference record is loaded,
 * changed and saved in many commands, so the text layer and the last building name carry over from
 * one command to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Layers;
using Bribevo.Core.Standards;
using Bribevo.Core.Ui;

namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
        /// <summary>
        /// All interaction with the CAD host goes through this one environment: layers, prompts,
        /// selection and messages.
        /// </summary>
        private readonly ICadHostEnvironment _environment;
        private readonly SmartLayerCatalogService _layerCatalogService;
        private readonly SmartLayerDrawingRuleService _drawingRuleService;
        /// <summary>
        /// Each of these stores is created with no arguments in the constructor, so every service
        /// instance owns its own set.
        /// </summary>
        private readonly GeneralPlanMarkedEntityStore _markedEntityStore;
        private readonly GeneralPlanPreferenceStore _preferenceStore;
        private readonly GeneralPlanBuildingEntryStore _buildingEntryStore;
        private readonly GeneralPlanEconomicIndicatorStore _economicIndicatorStore;
        private readonly GeneralPlanEconomicSummaryStore _economicSummaryStore;
        private readonly GeneralPlanBatchGroupStore _batchGroupStore;
        private readonly GeneralPlanReviewIssueStore _reviewIssueStore;
        private readonly SmartStandardRuntimeService _standardRuntimeService;
        private readonly SmartStandardRuleManagerService _standardRuleManagerService;
        /// <summary>
        /// Modeless dialogs are cached here. They stay null until first use and are rebuilt only
        /// once the previous instance has been disposed, so repeated commands reuse one open
        /// window.
        /// </summary>
        private SmartGeneralPlanNewMarkDialog _newMarkDialog;
        private SmartGeneralPlanBatchConvertDialog _batchConvertDialog;
        private SmartGeneralPlanMarkSummaryDialog _markSummaryDialog;
        private SmartGeneralPlanEconomicIndicatorDialog _economicIndicatorDialog;
        private SmartGeneralPlanEconomicSummaryDialog _economicSummaryDialog;
        private SmartGeneralPlanFireChecklistDialog _fireChecklistDialog;
        private const string SummaryLayerName = "BRIBEVO-GP-SUMMARY";
        private const short SummaryLayerColor = 2;
        private const double SummaryWidth = 14000;
        private const double SummaryTitleHeight = 760;
        private const double SummaryTextHeight = 300;
        private const double SummarySectionGap = 220;
        private const double SummaryMargin = 180;
        private const double SummaryRowHeight = 560;
        private const double SummaryHeaderHeight = 680;
        private const int SummaryInfoMaxChars = 26;
        private const int SummaryNameMaxChars = 12;
        private const int SummaryCategoryMaxChars = 10;
        private const int SummaryLayerMaxChars = 18;
        private const int SummaryHandleMaxChars = 12;
        private const int SummaryTypeMaxChars = 10;
        private const int SummarySampleMaxChars = 16;
        private const int SummaryRuleMaxChars = 14;
        private const int SummarySeverityMaxChars = 8;
        private const int SummaryRelationMaxChars = 20;
        private const int SummaryValueMaxChars = 18;
        private const int SummaryIssueDescriptionMaxChars = 16;
        private const int SummaryAdjacencyNameMaxChars = 12;
        private const int SummaryAdjacencyCellMaxChars = 14;
        private const int SummaryAdjacencyDetailChars = 28;
        private const int SummaryMaxRowsPerBlock = 10;
        private const string BatchConvertTableLayerName = "BRIBEVO-GP-BATCH-TABLE";
        private const short BatchConvertTableColor = 2;
        private const string MarkSummaryTableLayerName = "BRIBEVO-GP-MARK-SUMMARY";
        private const short MarkSummaryTableColor = 2;
        private const string EconomicIndicatorTableLayerName = "BRIBEVO-GP-ECONOMIC-DETAIL";
        private const short EconomicIndicatorTableColor = 4;
        private const string EconomicSummaryTableLayerName = "BRIBEVO-GP-ECONOMIC-SUMMARY";
        private const short EconomicSummaryTableColor = 2;
        private const string FireCheckAnnotationLayerName = "BRIBEVO-GP-FIRE-CHECK";
        private const short FireCheckAnnotationColor = 6;
        private const string RetreatGuideLayerName = "ZT-退让线";
        private const short RetreatGuideLayerColor = 1;
        private const double DistanceOverlapToleranceMeters = 0.0005;
        /// <summary>
        /// Holds the last layer that ApplyMarkLayerSelection actually switched to. BindLayers
        /// receives it each time the mark dialog opens. It stays empty until a switch succeeds.
        /// </summary>
        private string _currentMarkLayerName = string.Empty;

        public SmartGeneralPlanHostCommandService(ICadHostEnvironment environment)
        {
            // A null environment throws at once, because every command dereferences it.
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            _layerCatalogService = new SmartLayerCatalogService();
            _drawingRuleService = new SmartLayerDrawingRuleService();
            _markedEntityStore = new GeneralPlanMarkedEntityStore();
            _preferenceStore = new GeneralPlanPreferenceStore();
            _buildingEntryStore = new GeneralPlanBuildingEntryStore();
            _economicIndicatorStore = new GeneralPlanEconomicIndicatorStore();
            _economicSummaryStore = new GeneralPlanEconomicSummaryStore();
            _batchGroupStore = new GeneralPlanBatchGroupStore();
            _reviewIssueStore = new GeneralPlanReviewIssueStore();
            // The runtime service must exist before the rule manager, since the rule manager is
            // given it as a constructor argument.
            _standardRuntimeService = new SmartStandardRuntimeService(_environment);
            _standardRuleManagerService = new SmartStandardRuleManagerService(_environment, _standardRuntimeService);
        }

        public void EnsureGeneralPlanLayers()
        {
            // Each catalog entry becomes a layer definition, and the whole list goes to
            // EnsureLayers in one call. The number shown in the message is whatever EnsureLayers
            // returns, reported as newly added layers.
            var layers = _layerCatalogService.GetGeneralPlanStandardLayers()
                .Select(item => new CadLayerDefinition(item.Name, item.ColorIndex))
                .ToList();

            var changed = _environment.LayerService.EnsureLayers(layers);
            _environment.MessageService.WriteMessage($"智慧总图标准图层检查完成，新增图层: {changed}");
        }

        public void CreateOrSwitchCustomLayer()
        {
            // A blank or whitespace answer ends the command before any layer is touched.
            var customName = _environment.InputService.PromptForString("输入总图对象名称或标准图层名:");
            if (string.IsNullOrWhiteSpace(customName))
            {
                _environment.MessageService.WriteMessage("自定义图层已取消。");
                return;
            }

            var matchedName = _layerCatalogService.FindBestMatchingLayerName(customName);
            // When the catalog finds no standard layer for the typed name, the configured route
            // flag is set. The drawing rule service then resolves a target from the raw custom
            // name alone.
            var useConfiguredRoute = string.IsNullOrWhiteSpace(matchedName);
            var finalLayerName = _drawingRuleService.ResolveLayerDrawingTarget(matchedName, customName, useConfiguredRoute);

            if (string.IsNullOrWhiteSpace(finalLayerName))
            {
                _environment.MessageService.WriteMessage("未能生成目标图层。");
                return;
            }

            // The layer is ensured with its catalog colour before it is made current, so the
            // switch always has a layer to target.
            var colorIndex = _layerCatalogService.ResolveColorIndex(finalLayerName);
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(finalLayerName, colorIndex));
            _environment.LayerService.SetCurrentLayer(finalLayerName);
            _environment.MessageService.WriteMessage($"当前图层已切换到: {finalLayerName}");
        }

        public void PreRecognizeLayers()
        {
            var layers = _environment.LayerService.GetLayers();
            if (layers == null || layers.Count == 0)
            {
                _environment.MessageService.WriteMessage("当前图纸未读取到图层数据。");
                return;
            }

            var builder = new StringBuilder();
            builder.AppendLine("智慧总图数据预识别结果:");

            // Layers are listed in case-insensitive name order. Layers the catalog cannot match
            // are skipped silently, so if none match, the message holds only the heading line.
            foreach (var layer in layers.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                var matched = _layerCatalogService.FindBestMatchingLayerName(layer.Name);
                if (string.IsNullOrWhiteSpace(matched))
                {
                    continue;
                }

                builder.AppendLine($"- {layer.Name} -> {matched}");
            }

            _environment.MessageService.WriteMessage(builder.ToString());
        }

        public void ShowLayerDiagnostics()
        {
            // The diagnostics object supplies both the counts and the name lists. Each detail line
            // below shows at most the first 12 names joined with "、". With 20 missing layers, for
            // example, the count line says 20 while the detail line names 12.
            var diagnostics = BuildLayerDiagnostics();
            if (!diagnostics.HasContent)
            {
                _environment.MessageService.WriteMessage("当前图纸未识别到可供总图预检的图层信息。");
                return;
            }

            var builder = new StringBuilder();
            builder.AppendLine("智慧总图图层预检结果:");
            builder.AppendLine($"- 标准图层总数: {diagnostics.StandardLayerCount}");
            builder.AppendLine($"- 已建标准图层: {diagnostics.ExistingStandardLayers.Count}");
            builder.AppendLine($"- 已用标准图层: {diagnostics.UsedStandardLayers.Count}");
            builder.AppendLine($"- 缺失标准图层: {diagnostics.MissingStandardLayers.Count}");
            builder.AppendLine($"- 空标准图层: {diagnostics.EmptyStandardLayers.Count}");
            builder.AppendLine($"- 关闭/冻结/锁定: {diagnostics.OffOrFrozenOrLockedLayers.Count}");
            builder.AppendLine($"- 非标准已用层: {diagnostics.NonStandardUsedLayers.Count}");

            if (diagnostics.MissingStandardLayers.Count > 0)
            {
                builder.AppendLine($"缺失图层: {string.Join("、", diagnostics.MissingStandardLayers.Take(12))}");
            }

            if (diagnostics.EmptyStandardLayers.Count > 0)
            {
                builder.AppendLine($"空图层: {string.Join("、", diagnostics.EmptyStandardLayers.Take(12))}");
            }

            if (diagnostics.OffOrFrozenOrLockedLayers.Count > 0)
            {
                builder.AppendLine($"需处理图层: {string.Join("、", diagnostics.OffOrFrozenOrLockedLayers.Take(12))}");
            }

            if (diagnostics.NonStandardUsedLayers.Count > 0)
            {
                builder.AppendLine($"非标准已用层: {string.Join("、", diagnostics.NonStandardUsedLayers.Take(12))}");
            }

            _environment.MessageService.WriteMessage(builder.ToString());
        }

        public void MarkSelectedEntity()
        {
            // Catalog names are de-duplicated case-insensitively, so the dialog never lists the
            // same layer twice under different casing.
            var standardLayerNames = _layerCatalogService.GetGeneralPlanStandardLayers()
                .Select(item => item.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (_newMarkDialog == null || _newMarkDialog.IsDisposed)
            {
                // The dialog is handed ApplyMarkLayerSelection as its callback. Choosing a layer
                // in it switches the host's current layer while this method has already returned.
                _newMarkDialog = new SmartGeneralPlanNewMarkDialog(ApplyMarkLayerSelection);
            }

            _newMarkDialog.BindLayers(standardLayerNames, _currentMarkLayerName);
            if (!_newMarkDialog.Visible)
            {
                _newMarkDialog.Show();
            }

            _newMarkDialog.BringToFront();
            _newMarkDialog.Focus();

            // This command captures no entity itself; the user draws on the chosen layer after it
            // returns.
            _environment.MessageService.WriteMessage("新建总图标记面板已打开，请选择图层后直接在图中绘制。");
        }

        private void ApplyMarkLayerSelection(string layerName)
        {
            // A null name becomes empty and is trimmed. A blank result ends the method before any
            // layer call.
            var selectedLayerName = (layerName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(selectedLayerName))
            {
                return;
            }

            var colorIndex = _layerCatalogService.ResolveColorIndex(selectedLayerName);
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(selectedLayerName, colorIndex));

            // The remembered mark layer is updated only after a successful switch. On failure it
            // keeps the previous value, so the dialog keeps showing the last layer that really
            // became current.
            if (!_environment.LayerService.SetCurrentLayer(selectedLayerName))
            {
                _environment.MessageService.WriteMessage($"图层切换失败: {selectedLayerName}");
                return;
            }

            _currentMarkLayerName = selectedLayerName;
            _environment.MessageService.WriteMessage($"新建总图标记当前图层已切换到: {selectedLayerName}");
        }

        private static string ExtractMarkDisplayName(CadSelectedEntityInfo textInfo)
        {
            // The name comes from the same text parser that fills building entries, so a mark's
            // name and its entry prefill always agree. Callers treat a blank result as having no
            // name.
            var parsed = ParseBuildingEntryFromText(textInfo);
            return parsed.BuildingName;
        }

        public void PickTextLayer()
        {
            var layerName = _environment.SelectionService.PromptForEntityLayerName("请选择文字或编号所在图层:");
            if (string.IsNullOrWhiteSpace(layerName))
            {
                _environment.MessageService.WriteMessage("文字图层提取已取消。");
                return;
            }

            // The picked layer name is stored as returned, without trimming, and is saved straight
            // away.
            var preference = LoadPreference();
            preference.PreferredTextLayer = layerName;
            preference.UpdatedAt = DateTime.Now;
            _preferenceStore.Save(preference);
            _environment.MessageService.WriteMessage($"已记录总图文字图层: {layerName}");
        }

        public void ShowBuildingEntryDialog()
        {
            // Passing no name makes the dialog reopen the last saved building entry, or open a
            // blank one if none was ever saved.
            ShowBuildingEntryDialogInternal(null);
        }

        private GeneralPlanBuildingEntryRecord ShowBuildingEntryDialogInternal(string buildingName, GeneralPlanBuildingEntryRecord prefillRecord = null)
        {
            var drawingKey = BuildDrawingKey();
            var preference = LoadPreference();
            // An explicit name wins after trimming. Otherwise the name falls back to the last
            // entry saved in the preferences.
            var targetName = !string.IsNullOrWhiteSpace(buildingName)
                ? buildingName.Trim()
                : (preference.LastBuildingEntryName ?? string.Empty);

            // With no name at all, a new record keyed to the current drawing is used. Otherwise
            // the store is asked for the record matching this drawing and name.
            var record = string.IsNullOrWhiteSpace(targetName)
                ? new GeneralPlanBuildingEntryRecord { DrawingKey = drawingKey }
                : _buildingEntryStore.LoadByDrawingAndName(drawingKey, targetName);

            if (!string.IsNullOrWhiteSpace(targetName))
            {
                // The requested name is written back onto the record, so the dialog always opens
                // showing that exact name.
                record.BuildingName = targetName;
            }

            // Prefill values parsed from drawing text are applied after the stored record is
            // loaded, on top of it.
            ApplyPrefillRecord(record, prefillRecord);

            using (var dialog = new SmartGeneralPlanBuildingEntryDialog(record))
            {
                // Cancelling, or closing without a result, returns null. MarkExistingEntity treats
                // null as the signal to abort without saving a mark.
                if (dialog.ShowDialog() != DialogResult.OK || dialog.Result == null)
                {
                    _environment.MessageService.WriteMessage("建筑物录入已取消。");
                    return null;
                }

                var entry = dialog.Result;
                // The drawing key is reassigned after the dialog closes, so the saved entry is
                // always keyed to the current drawing.
                entry.DrawingKey = drawingKey;
                entry.UpdatedAt = DateTime.Now;
                _buildingEntryStore.Save(entry);

                // Remembering the saved name is what lets a later plain ShowBuildingEntryDialog
                // reopen this building.
                preference.LastBuildingEntryName = entry.BuildingName;
                preference.UpdatedAt = DateTime.Now;
                _preferenceStore.Save(preference);

                _environment.MessageService.WriteMessage($"建筑物录入已保存: {entry.BuildingName} | 总层数: {entry.FloorCount} | 标准层: {entry.StandardFloorStart}-{entry.StandardFloorEnd} | 耐火等级: {SafeValue(entry.FireResistanceLevel, "(未填写)")} | 防火类别: {SafeValue(entry.FireCategory, "(未填写)")} | H1: {entry.H1:0.##} | H2: {entry.H2:0.##}");
                return entry;
            }
        }

        private GeneralPlanPreferenceRecord EnsurePreferredTextLayerForExistingMark()
        {
            // An already recorded text layer is returned without prompting. Otherwise the user
            // picks one, the trimmed name is saved, and null is returned on cancel.
            var preference = LoadPreference();
            if (!string.IsNullOrWhiteSpace(preference.PreferredTextLayer))
            {
                return preference;
            }

            _environment.MessageService.WriteMessage("未检测到总图文字图层，按旧版流程先执行文字图层提取。");
            var layerName = _environment.SelectionService.PromptForEntityLayerName("请选择现状编号文字所在图层:");
            if (string.IsNullOrWhiteSpace(layerName))
            {
                _environment.MessageService.WriteMessage("文字图层提取已取消，本次现状转标记结束。");
                return null;
            }

            preference.PreferredTextLayer = layerName.Trim();
            preference.UpdatedAt = DateTime.Now;
            _preferenceStore.Save(preference);
            _environment.MessageService.WriteMessage($"已记录总图文字图层: {preference.PreferredTextLayer}");
            return preference;
        }

        public void ConfigureProjectStandard()
        {
            var preference = LoadPreference();

            // Blank answers for name and summary keep the previously saved values. A blank project
            // key instead always resets to the current drawing key, so on a first run with an
            // empty answer the key becomes BuildDrawingKey().
            var projectName = _environment.InputService.PromptForString("输入项目名称:");
            if (!string.IsNullOrWhiteSpace(projectName))
            {
                preference.ProjectName = projectName.Trim();
            }

            var projectKey = _environment.InputService.PromptForString("输入项目代号或项目键(可留空):");
            preference.ProjectKey = string.IsNullOrWhiteSpace(projectKey) ? BuildDrawingKey() : projectKey.Trim();

            var standardSummary = _environment.InputService.PromptForString("输入项目适用规范摘要:");
            if (!string.IsNullOrWhiteSpace(standardSummary))
            {
                preference.StandardSummary = standardSummary.Trim();
            }

            preference.UpdatedAt = DateTime.Now;
            _preferenceStore.Save(preference);

            var builder = new StringBuilder();
            builder.AppendLine("项目标准已保存:");
            builder.AppendLine($"- 项目名称: {SafeValue(preference.ProjectName, "(未填写)")}");
            builder.AppendLine($"- 项目键: {SafeValue(preference.ProjectKey, BuildDrawingKey())}");
            builder.AppendLine($"- 文字图层: {SafeValue(preference.PreferredTextLayer, "(未提取)")}");
            builder.AppendLine($"- 规范摘要: {SafeValue(preference.StandardSummary, "(未填写)")}");
            _environment.MessageService.WriteMessage(builder.ToString());
        }

        public void MarkExistingEntity()
        {
            // The flow is: pick the entity, pick its text, resolve a name, edit the building
            // entry, then store the mark. Cancelling at any step returns without storing a mark.
            var sampleEntity = _environment.SelectionService.PromptForEntityInfo("请选择要转为现状标记的图元:");
            if (sampleEntity == null || string.IsNullOrWhiteSpace(sampleEntity.LayerName))
            {
                _environment.MessageService.WriteMessage("现状转标记已取消。");
                return;
            }

            var sampleText = _environment.SelectionService.PromptForTextInfo("请选择对应的建筑名称文字，可单选建筑文字或多选多个单行文字后右键确认:", true);

            if (sampleText == null)
            {
                _environment.MessageService.WriteMessage("现状转标记已取消。");
                return;
            }

            var displayName = ExtractMarkDisplayName(sampleText);
            // A name is asked for by hand only when the selected text yields none. A blank answer
            // to that prompt then cancels.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = _environment.InputService.PromptForString("未提取到文字内容，请输入现状标记名称:");
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                _environment.MessageService.WriteMessage("现状转标记已取消，未提供标记名称。");
                return;
            }

            // This preference copy is changed in memory but saved only after the building dialog
            // succeeds, so cancelling there discards the new text layer.
            var preference = LoadPreference();
            if (!string.IsNullOrWhiteSpace(sampleText.LayerName))
            {
                preference.PreferredTextLayer = sampleText.LayerName;
            }

            var parsedEntry = ParseBuildingEntryFromText(sampleText);
            // The parsed text fills the dialog in advance. The entry the user confirms is
            // authoritative from here on.
            var savedEntry = ShowBuildingEntryDialogInternal(displayName.Trim(), parsedEntry);
            if (savedEntry == null)
            {
                return;
            }

            // The display name comes from the saved entry rather than the raw text, so edits made
            // in the dialog win. Missing min or max points are stored as 0, and HasExtents records
            // whether real extents existed.
            var record = new GeneralPlanMarkedEntityRecord
            {
                DrawingKey = BuildDrawingKey(),
                LayerName = sampleEntity.LayerName,
                DisplayName = savedEntry.BuildingName.Trim(),
                Category = $"现状标记-{ResolveRefinedCategory(sampleEntity.LayerName)}",
                EntityHandle = sampleEntity.Handle,
                EntityType = sampleEntity.EntityType,
                MinX = sampleEntity.MinPoint?.X ?? 0,
                MinY = sampleEntity.MinPoint?.Y ?? 0,
                MaxX = sampleEntity.MaxPoint?.X ?? 0,
                MaxY = sampleEntity.MaxPoint?.Y ?? 0,
                HasExtents = HasSelectedEntityExtents(sampleEntity),
                OutlinePoints = CloneCadPoints(sampleEntity.OutlinePoints),
                IsClosedOutline = sampleEntity.IsClosedOutline,
                MarkedAt = DateTime.Now
            };

            // Records are matched by display name, so marking a building with an existing name
            // replaces its earlier mark.
            _markedEntityStore.AddOrReplaceByDisplayName(record);
            // The building dialog saved its own preference copy. This older copy sets the last
            // name again before saving over it, so that name is not lost.
            preference.LastBuildingEntryName = savedEntry.BuildingName;
            preference.LastExistingSourceLayer = sampleEntity.LayerName;
            preference.UpdatedAt = DateTime.Now;
            _preferenceStore.Save(preference);

            _environment.MessageService.WriteMessage($"已登记现状标记: {savedEntry.BuildingName} | 图层: {sampleEntity.LayerName} | 句柄: {SafeValue(sampleEntity.Handle, "(无)")} | 文字图层: {SafeValue(preference.PreferredTextLayer, "(未记录)")}");
        }

        public void ConvertExistingEntities()
        {
            var sampleEntity = _environment.SelectionService.PromptForEntityInfo("请选择同类型建筑物或构筑物所在图层的图元:");
            if (sampleEntity == null || string.IsNullOrWhiteSpace(sampleEntity.LayerName))
            {
                _environment.MessageService.WriteMessage("已有对象批量转换已取消。");
                return;
            }

            var sampleText = _environment.SelectionService.PromptForTextInfo("请选择该类型对象对应的标记文字，可单选建筑文字或多选多个单行文字后右键确认:", true);

            if (sampleText == null)
            {
                _environment.MessageService.WriteMessage("已有对象批量转换已取消。");
                return;
            }

            // Preferences are saved before recognition runs. The text and source layers are
            // therefore remembered even when nothing is recognized.
            var drawingKey = BuildDrawingKey();
            var preference = LoadPreference();
            if (!string.IsNullOrWhiteSpace(sampleText.LayerName))
            {
                preference.PreferredTextLayer = sampleText.LayerName;
            }

            preference.LastExistingSourceLayer = sampleEntity.LayerName;
            preference.UpdatedAt = DateTime.Now;
            _preferenceStore.Save(preference);

            // Items reach the review dialog in case-insensitive name order.
            var items = RecognizeBatchConvertItems(drawingKey, sampleEntity, sampleText)
                .OrderBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (items.Count == 0)
            {
                _environment.MessageService.WriteMessage("未识别到可转换的对象或标记文字。");
                return;
            }

            if (_batchConvertDialog == null || _batchConvertDialog.IsDisposed)
            {
                // The review dialog gets two callbacks, one to confirm items and one to insert
                // them into the drawing. Both run later, from the dialog, while this method has
                // already returned.
                _batchConvertDialog = new SmartGeneralPlanBatchConvertDialog(ConfirmBatchConvertItems, InsertBatchConvertItemsIntoCad);
            }

            _batchConvertDialog.LoadItems(items);

            if (!_batchConvertDialog.Visible)
            {
                _batchConvertDialog.Show();
            }

            _batchConvertDialog.BringToFront();
            _batchConvertDialog.Focus();

            _environment.MessageService.WriteMessage("批量转换识别完成，请在审核表中核查“建筑物名字”和“火灾危险类别”。");
        }

        private List<GeneralPlanBatchRecognitionItem> RecognizeBatchConvertItems(string drawingKey, CadSelectedEntityInfo sampleEntity, CadSelectedEntityInfo sampleText)
        {
            // Candidates are every entity on the sample entity's layer, minus text-like entities
            // and any entity without extents.
            var objects = _environment.SelectionService.GetEntityInfosByLayer(sampleEntity.LayerName)
                .Where(item => !IsTextEntity(item) && HasSelectedEntityExtents(item))
                .ToList();

            if (objects.Count == 0)
            {
                return new List<GeneralPlanBatchRecognitionItem>();
            }

            // Candidates are narrowed to the sample's entity type only when at least one candidate
            // matches it. Otherwise every candidate on the layer is kept.
            var sameTypeObjects = objects
                .Where(item => string.Equals(item.EntityType, sampleEntity.EntityType, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (sameTypeObjects.Count > 0)
            {
                objects = sameTypeObjects;
            }

            // Label candidates come from the sample text's layer and must have text content and
            // extents.
            var candidateTexts = _environment.SelectionService.GetEntityInfosByLayer(sampleText.LayerName)
                .Where(item => !string.IsNullOrWhiteSpace(item.TextContent) && HasSelectedEntityExtents(item))
                .ToList();

            var itemsByDisplayName = new Dictionary<string, GeneralPlanBatchRecognitionItem>(StringComparer.OrdinalIgnoreCase);

            // Objects are visited from low Y to high Y, then by X, using their min points. Objects
            // without a min point sort as if at 0.
            foreach (var objectInfo in objects
                .OrderBy(item => item.MinPoint?.Y ?? 0)
                .ThenBy(item => item.MinPoint?.X ?? 0))
            {
                var textInfo = FindBestTextForEntity(objectInfo, candidateTexts);
                var displayName = ExtractMarkDisplayName(textInfo);
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                // A text that has already named an object leaves the pool, so it cannot name a
                // second object.
                if (textInfo != null)
                {
                    RemoveMatchedTextInfos(candidateTexts, textInfo);
                }

                var parsedEntry = ParseBuildingEntryFromText(textInfo);
                var existingEntry = _buildingEntryStore.LoadByDrawingAndName(drawingKey, displayName);

                // Items are keyed by name, ignoring case, so a later object with the same name
                // replaces an earlier one. For two objects both labelled "A" at Y 0 and Y 50, the
                // item from Y 50 is kept. The fire category stored for the building wins over the
                // parsed one unless the stored value is blank.
                itemsByDisplayName[displayName] = new GeneralPlanBatchRecognitionItem
                {
                    DisplayName = displayName,
                    FireCategory = string.IsNullOrWhiteSpace(existingEntry.FireCategory)
                        ? parsedEntry.FireCategory ?? string.Empty
                        : existingEntry.FireCategory,
                    LayerName = objectInfo.LayerName,
                    EntityHandle = objectInfo.Handle,
                    EntityType = objectInfo.EntityType,
                    MinX = objectInfo.MinPoint?.X ?? 0,
                    MinY = objectInfo.MinPoint?.Y ?? 0,
                    MaxX = objectInfo.MaxPoint?.X ?? 0,
                    MaxY = objectInfo.MaxPoint?.Y ?? 0,
                    HasExtents = HasSelectedEntityExtents(objectInfo),
                    OutlinePoints = CloneCadPoints(objectInfo.OutlinePoints),
                    IsClosedOutline = objectInfo.IsClosedOutline,
                    RecognizedAt = DateTime.Now
                };
            }

            return itemsByDisplayName.Values.ToList();
        }

        private static bool IsTextEntity(CadSelectedEntityInfo info)
        {
            if (info == null)
            {
                return false;
            }

            // A null type counts as empty, giving false. Any type name containing "Text" or
            // "Attribute", in any case (such as MText), counts as text.
            var type = info.EntityType ?? string.Empty;
            return type.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0
                || type.IndexOf("Attribute", StringComparison.OrdinalIgnoreCase) >= 0;
        }

    }
}
