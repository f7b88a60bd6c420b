/*
 * Turns smart-layer actions into calls on the injected CAD host environment. These actions create
 * standard layer sets from the catalog, switch the current layer and start a polyline, and toggle
 * visibility or locks on a layer picked by selecting an entity. They also delete unused layers and
 * draw a layer report table. The catalog, output-rule and drawing-rule services are built once in
 * the constructor and shared by every call. The report gathers existing layer names, builds rows,
 * copies colors from the live layers, and falls back to creating all standard layers when no rows
 * result. It then asks for a point and draws the table on its own output layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.Layers
{
    /// <summary>
    /// Entry point for the smart-layer panel and commands; each public action reports its outcome
    /// through the message service rather than by return value.
    /// </summary>
    public sealed class SmartLayerHostCommandService
    {
        /// <summary>
        /// Source of every host service used here: layers, messages, string input, entity
        /// selection, drafting and command execution.
        /// </summary>
        private readonly ICadHostEnvironment _environment;
        private readonly SmartLayerCatalogService _catalogService;
        private readonly SmartLayerOutputRuleService _outputRuleService;
        private readonly SmartLayerDrawingRuleService _drawingRuleService;

        /// <summary>
        /// Every table frame and header or body text is drawn on this layer; only the linetype
        /// preview lines go on the row's own layer.
        /// </summary>
        private const string OutputLayerName = "BRIBEVO-LAYER-OUTPUT";
        private const short OutputLayerColor = 7;

        // 文字高
        private const double HeaderTextHeight = 700.0;
        private const double BodyTextHeight = 700.0;

        // 单元格内边距
        private const double CellPaddingX = 350.0;

        // 行高
        private const double HeaderRowHeight = 1800.0;
        private const double DataRowHeight = 1700.0;

        // 列宽范围
        private const double NameColumnMinWidth = 5200.0;
        private const double NameColumnMaxWidth = 9000.0;

        /// <summary>
        /// Fixed width; the linetype header text is centered at 2300, which is half of this.
        /// </summary>
        private const double LinetypeColumnWidth = 4600.0;

        /// <summary>
        /// Bounds that clamp the computed remark column width.
        /// </summary>
        private const double RemarkColumnMinWidth = 15000.0;
        private const double RemarkColumnMaxWidth = 22000.0;

        /// <summary>
        /// Estimated width per character: a 20-character name gives 20 * 420 + 700 = 9100, which is
        /// clamped to 9000.
        /// </summary>
        private const double CharacterWidthFactor = 420.0;

        // 线型列预留边距
        private const double LinetypePreviewMarginX = 900.0;

        /// <summary>
        /// Throws on a null environment; the output-rule service receives the same catalog instance
        /// used by every other lookup here.
        /// </summary>
        public SmartLayerHostCommandService(ICadHostEnvironment environment)
        {
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));
            _catalogService = new SmartLayerCatalogService();
            _outputRuleService = new SmartLayerOutputRuleService(_catalogService);
            _drawingRuleService = new SmartLayerDrawingRuleService();
        }
        public void OpenNativeManager()
        {
            _environment.LayerService.OpenNativeLayerManager();
            _environment.MessageService.WriteMessage("Opened native layer manager.");
        }
        public IReadOnlyList<SmartLayerActionDefinition> GetActions()
        {
            return _catalogService.GetActions();
        }

        /// <summary>
        /// Matches on normalized forms of both the keyword and each standard name, as a
        /// case-insensitive substring test, and keeps catalog order. A blank keyword returns the
        /// first names unfiltered. maxCount is raised to at least 1, so 0 or a negative value still
        /// yields one name.
        /// </summary>
        public IReadOnlyList<string> FindSuggestedLayerNames(string keyword, int maxCount = 12)
        {
            var normalized = NormalizeLookup(keyword);
            var all = _catalogService.GetAllStandardLayerNames();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return all.Take(Math.Max(1, maxCount)).ToList();
            }

            return all
                .Where(name => NormalizeLookup(name).IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0)
                .Take(Math.Max(1, maxCount))
                .ToList();
        }

        /// <summary>
        /// A blank catalog match marks the keyword as custom, and the drawing rule service then
        /// decides the target name from the keyword itself.
        /// </summary>
        public string PreviewLayerDrawingTarget(string keyword)
        {
            var matchedLayerName = _catalogService.FindBestMatchingLayerName(keyword);
            var isCustom = string.IsNullOrWhiteSpace(matchedLayerName);
            return _drawingRuleService.ResolveLayerDrawingTarget(matchedLayerName, keyword, isCustom);
        }

        /// <summary>
        /// Builds the panel's status text. The target shown comes from PreviewLayerDrawingTarget,
        /// so it is the same name LayerDrawing resolves when given the same non-blank keyword.
        /// </summary>
        public string BuildPanelSummary(string keyword)
        {
            var matchedLayerName = _catalogService.FindBestMatchingLayerName(keyword);
            var drawingTarget = PreviewLayerDrawingTarget(keyword);

            var builder = new System.Text.StringBuilder();
            builder.AppendLine("智慧图层");
            builder.AppendLine("标准总图图层数: " + _catalogService.GetGeneralPlanStandardLayers().Count);
            builder.AppendLine("标准单体图层数: " + _catalogService.GetSingleBuildingStandardLayers().Count);
            // A blank keyword is shown as a placeholder instead of being trimmed.
            builder.AppendLine("当前关键词: " + (string.IsNullOrWhiteSpace(keyword) ? "(空)" : keyword.Trim()));
            builder.AppendLine("匹配标准图层: " + (string.IsNullOrWhiteSpace(matchedLayerName) ? "(未命中，按自定义命名)" : matchedLayerName));
            builder.AppendLine("绘图目标图层: " + (string.IsNullOrWhiteSpace(drawingTarget) ? "(待输入)" : drawingTarget));
            builder.AppendLine("可用动作数: " + _catalogService.GetActions().Count);
            return builder.ToString();
        }
        /// <summary>
        /// Dispatches one enum value to its method. Only LayerDrawing uses the keyword, and
        /// EnsurePluginLayers creates the general plan set.
        /// </summary>
        public void ExecuteAction(SmartLayerAction action, string keyword)
        {
            switch (action)
            {
                case SmartLayerAction.OpenNativeManager:
                    OpenNativeManager();
                    break;
                case SmartLayerAction.EnsurePluginLayers:
                    EnsureGeneralPlanLayers();
                    break;
                case SmartLayerAction.EnsureSingleBuildingLayers:
                    EnsureSingleBuildingLayers();
                    break;
                case SmartLayerAction.LayerDrawing:
                    LayerDrawing(keyword);
                    break;
                case SmartLayerAction.TurnOffSelectedLayer:
                    TurnOffSelectedLayer();
                    break;
                case SmartLayerAction.IsolateSelectedLayer:
                    IsolateSelectedLayer();
                    break;
                case SmartLayerAction.TurnOnAllLayers:
                    TurnOnAllLayers();
                    break;
                case SmartLayerAction.LockSelectedLayer:
                    LockSelectedLayer();
                    break;
                case SmartLayerAction.UnlockSelectedLayer:
                    UnlockSelectedLayer();
                    break;
                case SmartLayerAction.UnlockAllLayers:
                    UnlockAllLayers();
                    break;
                case SmartLayerAction.CleanUnusedLayers:
                    CleanUnusedLayers();
                    break;
                case SmartLayerAction.LayerOutput:
                    OutputLayerReport();
                    break;
                default:
                    // Any enum value not listed above only produces a message.
                    _environment.MessageService.WriteMessage("Unsupported smart layer action.");
                    break;
            }
        }
        /// <summary>
        /// Reports the count EnsureLayers returns as the number of layers created from the general
        /// plan set.
        /// </summary>
        public void EnsureGeneralPlanLayers()
        {
            var created = _environment.LayerService.EnsureLayers(
                ToCadDefinitions(_catalogService.GetGeneralPlanStandardLayers()));

            _environment.MessageService.WriteMessage(
                "General plan standard layers ensured. Created: " + created.ToString());
        }

        public void EnsureSingleBuildingLayers()
        {
            var created = _environment.LayerService.EnsureLayers(
                ToCadDefinitions(_catalogService.GetSingleBuildingStandardLayers()));

            _environment.MessageService.WriteMessage(
                "Single building standard layers ensured. Created: " + created.ToString());
        }

        /// <summary>
        /// Passing null forces LayerDrawing to prompt the user for a keyword.
        /// </summary>
        public void LayerDrawing()
        {
            LayerDrawing(null);
        }
        /// <summary>
        /// Resolves a target layer from the keyword, makes sure the layer exists, makes it current
        /// and starts a polyline there. Each failure step writes a message and stops before any
        /// later step runs.
        /// </summary>
        public void LayerDrawing(string keyword)
        {
            // The prompt runs only for a blank argument; a blank reply to the prompt cancels the
            // command.
            var inputKeyword = string.IsNullOrWhiteSpace(keyword)
                ? _environment.InputService.PromptForString("Input layer keyword or standard layer name:")
                : keyword;
            if (string.IsNullOrWhiteSpace(inputKeyword))
            {
                _environment.MessageService.WriteMessage("Layer drawing canceled.");
                return;
            }
            var matchedLayerName = _catalogService.FindBestMatchingLayerName(inputKeyword);
            var isCustom = string.IsNullOrWhiteSpace(matchedLayerName);
            var targetLayerName = _drawingRuleService.ResolveLayerDrawingTarget(matchedLayerName, inputKeyword, isCustom);

            if (string.IsNullOrWhiteSpace(targetLayerName))
            {
                _environment.MessageService.WriteMessage("Could not resolve target layer.");
                return;
            }
            // The layer is created before the switch, so a custom name with no layer yet can still
            // become current; its color comes from the catalog lookup for the resolved name.
            var colorIndex = _catalogService.ResolveColorIndex(targetLayerName);
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(targetLayerName, colorIndex));

            if (!_environment.LayerService.SetCurrentLayer(targetLayerName))
            {
                _environment.MessageService.WriteMessage("Failed to switch current layer: " + targetLayerName);
                return;
            }

            _environment.MessageService.WriteMessage("Current layer set to: " + targetLayerName);
            // The polyline command is issued only after a successful switch, so the user draws on
            // the target layer.
            _environment.CommandExecutor.Execute("_.PLINE");
        }

        /// <summary>
        /// Asks the user to pick an entity and acts on that entity's layer; a blank layer name is
        /// treated as a cancelled pick.
        /// </summary>
        public void TurnOffSelectedLayer()
        {
            var layerName = _environment.SelectionService.PromptForEntityLayerName(
                "Select an entity whose layer will be turned off:");
            if (string.IsNullOrWhiteSpace(layerName))
            {
                _environment.MessageService.WriteMessage("Layer off canceled.");
                return;
            }

            var changed = _environment.LayerService.TurnOffLayer(layerName);
            _environment.MessageService.WriteMessage(
                changed ? "Layer turned off: " + layerName : "Failed to turn off layer: " + layerName);
        }

        public void IsolateSelectedLayer()
        {
            var layerName = _environment.SelectionService.PromptForEntityLayerName(
                "Select an entity whose layer will remain visible:");
            if (string.IsNullOrWhiteSpace(layerName))
            {
                _environment.MessageService.WriteMessage("Layer isolate canceled.");
                return;
            }

            // IsolateLayer receives the picked layer as the one to keep visible; its boolean
            // result chooses between the two messages.
            var changed = _environment.LayerService.IsolateLayer(layerName);
            _environment.MessageService.WriteMessage(
                changed ? "Layer isolated: " + layerName : "Failed to isolate layer: " + layerName);
        }

        public void TurnOnAllLayers()
        {
            // The returned count is reported as is; zero still prints the success message.
            var changed = _environment.LayerService.TurnOnAllLayers();
            _environment.MessageService.WriteMessage("All layers turned on. Changed: " + changed.ToString());
        }

        public void LockSelectedLayer()
        {
            var layerName = _environment.SelectionService.PromptForEntityLayerName(
                "Select an entity whose layer will be locked:");
            if (string.IsNullOrWhiteSpace(layerName))
            {
                _environment.MessageService.WriteMessage("Layer lock canceled.");
                return;
            }

            // SetLayerLocked returns a change count, so 0 covers both a layer already locked and a
            // failed lock.
            var changed = _environment.LayerService.SetLayerLocked(new[] { layerName }, true);
            _environment.MessageService.WriteMessage(
                changed > 0 ? "Layer locked: " + layerName : "Layer was already locked or could not be locked: " + layerName);
        }

        public void UnlockSelectedLayer()
        {
            var layerName = _environment.SelectionService.PromptForEntityLayerName(
                "Select an entity whose layer will be unlocked:");
            if (string.IsNullOrWhiteSpace(layerName))
            {
                _environment.MessageService.WriteMessage("Layer unlock canceled.");
                return;
            }

            // Same count rule as locking: 0 means already unlocked or not unlocked.
            var changed = _environment.LayerService.SetLayerLocked(new[] { layerName }, false);
            _environment.MessageService.WriteMessage(
                changed > 0 ? "Layer unlocked: " + layerName : "Layer was already unlocked or could not be unlocked: " + layerName);
        }

        public void UnlockAllLayers()
        {
            // Every layer name from the host is passed, so the reported count covers only layers
            // that actually changed state.
            var layers = _environment.LayerService.GetLayers();
            var changed = _environment.LayerService.SetLayerLocked(
                layers.Select(item => item.Name),
                false);

            _environment.MessageService.WriteMessage(
                "All layers unlocked. Changed: " + changed.ToString());
        }

        public void CleanUnusedLayers()
        {
            // The full standard name list goes to the host deletion call, and the returned removal
            // count is reported.
            var removed = _environment.LayerService.DeleteUnusedLayers(
                _catalogService.GetAllStandardLayerNames());

            _environment.MessageService.WriteMessage(
                "Unused layers cleaned. Removed: " + removed.ToString());
        }

        /// <summary>
        /// Draws a report table of layers. It prefers rows built from layers already in the
        /// drawing, and creates the standard sets only when none match. It cancels if no point is
        /// picked.
        /// </summary>
        public void OutputLayerReport()
        {
            var layers = _environment.LayerService.GetLayers();
            // Null snapshots and blank names are dropped before the output rules see the list.
            var existingLayerNames = layers
                .Select(item => item?.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();

            var rows = _outputRuleService.BuildRows(existingLayerNames);
            // Rows are mutated in place so each shows the live layer's color instead of its
            // default.
            ApplyExistingLayerVisuals(rows, layers);

            // Fallback for zero rows: it creates both standard sets, rebuilds rows from their
            // names, then re-applies colors.
            if (rows.Count == 0)
            {
                // 只要没兜底成功，这里仍然可能为0
                var standardDefs = ToCadDefinitions(_catalogService.GetGeneralPlanStandardLayers().Concat(_catalogService.GetSingleBuildingStandardLayers()));
                // The definitions are materialized, so they can be enumerated again below for the
                // row names.
                var created = _environment.LayerService.EnsureLayers(standardDefs);

                rows = _outputRuleService.BuildRows(
                    standardDefs.Select(item => item.Name).ToList());
                // Re-read because layers just created are missing from the earlier snapshot, and
                // their colors would otherwise be lost.
                layers = _environment.LayerService.GetLayers();
                ApplyExistingLayerVisuals(rows, layers);

                _environment.MessageService.WriteMessage(
                    "No existing standard layers found. Created/loaded standard layer list for output. Created: " + created.ToString());

                // The rules can still yield nothing for the standard names, in which case no point
                // is requested.
                if (rows.Count == 0)
                {
                    _environment.MessageService.WriteMessage("No standard layer rows are available for output.");
                    return;
                }
            }

            var insertionPoint = _environment.DraftingService.PromptForPoint(
                "Pick insertion point for smart layer output:");
            // A null point means the user cancelled the pick.
            if (insertionPoint == null)
            {
                _environment.MessageService.WriteMessage("Layer output canceled.");
                return;
            }
            // Created before drawing because every frame and header or body text targets this
            // layer.
            _environment.LayerService.EnsureLayer(
                new CadLayerDefinition(OutputLayerName, OutputLayerColor));

            DrawLayerOutput(rows, insertionPoint);

            _environment.MessageService.WriteMessage(
                "Smart layer output inserted into drawing. Matched rows: " + rows.Count.ToString());
        }

        /// <summary>
        /// A null input gives an empty list, and null items or blank names are skipped. The result
        /// is a concrete list, so callers can enumerate it more than once.
        /// </summary>
        private static IReadOnlyList<CadLayerDefinition> ToCadDefinitions(
            IEnumerable<SmartLayerDefinition> definitions)
        {
            return (definitions ?? Array.Empty<SmartLayerDefinition>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name))
                .Select(item => new CadLayerDefinition(item.Name, item.ColorIndex))
                .ToList();
        }

        /// <summary>
        /// Sorts rows by group, then display order, then name ignoring case. It sizes the name and
        /// remark columns from all rows, draws the header at the insertion point, and stacks the
        /// data rows downward from it.
        /// </summary>
        private void DrawLayerOutput(
            IReadOnlyList<SmartLayerOutputRowDefinition> rows,
            CadPoint insertionPoint)
        {
            var orderedRows = rows
                .OrderBy(item => item.GroupOrder)
                .ThenBy(item => item.DisplayOrder)
                .ThenBy(item => item.LayerName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Guards against an empty list even though the caller already returns on zero rows.
            if (orderedRows.Count == 0)
            {
                return;
            }

            // 自动算列宽
            var nameColumnWidth = GetAdaptiveColumnWidth(
                orderedRows.Select(item => item.LayerName),
                NameColumnMinWidth,
                NameColumnMaxWidth);

            var remarkColumnWidth = GetAdaptiveColumnWidth(
                orderedRows.Select(item => item.Remark),
                RemarkColumnMinWidth,
                RemarkColumnMaxWidth);

            var originX = insertionPoint.X;
            var originY = insertionPoint.Y;

            var nameColumnLeft = originX;
            // Columns sit left to right: name, then the fixed linetype column, then remark.
            var linetypeColumnLeft = originX + nameColumnWidth;
            var remarkColumnLeft = originX + nameColumnWidth + LinetypeColumnWidth;

            // 表头框
            DrawCellRectangle(originX, originY, nameColumnWidth, HeaderRowHeight);
            // nameColumnLeft + nameColumnWidth equals linetypeColumnLeft, so the boxes touch.
            DrawCellRectangle(nameColumnLeft + nameColumnWidth, originY, LinetypeColumnWidth, HeaderRowHeight);
            DrawCellRectangle(remarkColumnLeft, originY, remarkColumnWidth, HeaderRowHeight);

            // 表头文字
            DrawTextCentered(
                "图层名称",
                nameColumnLeft + nameColumnWidth / 2.0,
                originY - LinetypePreviewMarginX,
                HeaderTextHeight);

            DrawTextCentered(
                "线型",
                linetypeColumnLeft + 2300,
                originY - LinetypePreviewMarginX,
                HeaderTextHeight);

            DrawTextCentered(
                "备注",
                remarkColumnLeft + remarkColumnWidth / 2.0,
                originY - LinetypePreviewMarginX,
                HeaderTextHeight);

            // Rows start below the header. With the origin at Y 0, the first row's top is -1800,
            // the second's is -3500, and so on by 1700.
            var currentTopY = originY - HeaderRowHeight;

            foreach (var row in orderedRows)
            {
                DrawDataRow(originX, currentTopY, nameColumnWidth, remarkColumnWidth, row);
                currentTopY -= DataRowHeight;
            }
        }
        /// <summary>
        /// Draws one row's three cell boxes, its left-aligned name and remark, and a linetype
        /// preview line. It recomputes the column edges from the same widths DrawLayerOutput uses.
        /// </summary>
        private void DrawDataRow(
            double leftX,
            double topY,
            double nameColumnWidth,
            double remarkColumnWidth,
            SmartLayerOutputRowDefinition row)
        {
            var linetypeColumnLeft = leftX + nameColumnWidth;
            var remarkColumnLeft = linetypeColumnLeft + LinetypeColumnWidth;

            // 单元格框
            DrawCellRectangle(leftX, topY, nameColumnWidth, DataRowHeight);
            DrawCellRectangle(linetypeColumnLeft, topY, LinetypeColumnWidth, DataRowHeight);
            DrawCellRectangle(remarkColumnLeft, topY, remarkColumnWidth, DataRowHeight);


            // 图层名称
            DrawTextLeft(
                row.LayerName,
                leftX + CellPaddingX,
                topY - 850,
                BodyTextHeight);

            // 备注
            DrawTextLeft(
                row.Remark,
                remarkColumnLeft + CellPaddingX,
                topY - 850,
                BodyTextHeight);

            // 线型预览
            DrawLinetypePreview(
                row,
                linetypeColumnLeft,
                topY,
                LinetypeColumnWidth,
                DataRowHeight);
        }

        /// <summary>
        /// Draws centered text on the output layer in its color; used only for the header.
        /// </summary>
        private void DrawTextCentered(string text, double x, double y, double height)
        {
            _environment.DraftingService.DrawText(
                text,
                new CadPoint(x, y),
                height,
                OutputLayerName,
                OutputLayerColor,
                CadTextAlignment.Center);
        }

        /// <summary>
        /// Draws left-aligned text on the output layer; used for the body cells, starting after the
        /// padding.
        /// </summary>
        private void DrawTextLeft(string text, double x, double y, double height)
        {
            _environment.DraftingService.DrawText(
                text,
                new CadPoint(x, y),
                height,
                OutputLayerName,
                OutputLayerColor,
                CadTextAlignment.Left);
        }

        /// <summary>
        /// Draws a closed four-corner polyline that grows downward from topY. For left 0, top 0,
        /// width 5200 and height 1800, the corners are (0,0), (5200,0), (5200,-1800) and (0,-1800).
        /// </summary>
        private void DrawCellRectangle(double leftX, double topY, double width, double height)
        {
            var rightX = leftX + width;
            var bottomY = topY - height;
            var points = new[]
            {
                new CadPoint(leftX, topY),
                new CadPoint(rightX, topY),
                new CadPoint(rightX, bottomY),
                new CadPoint(leftX, bottomY)
            };

            _environment.DraftingService.DrawPolyline(
                points,
                true,
                OutputLayerName,
                OutputLayerColor);
        }
        /// <summary>
        /// Draws a horizontal line across the middle of the linetype cell. It uses the row's own
        /// layer and color rather than the output layer, and skips rows that are null or have a
        /// blank name.
        /// </summary>
        private void DrawLinetypePreview(
            SmartLayerOutputRowDefinition row,
            double leftX,
            double topY,
            double width,
            double height)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.LayerName))
            {
                return;
            }

            // With the 4600 width the line runs from left + 900 to left + 3700.
            var startX = leftX + LinetypePreviewMarginX;
            var endX = leftX + width - LinetypePreviewMarginX;
            // The 300 margin applies only when the cell is 1800 wide or less, where 900 on each
            // side leaves no length.
            if (endX <= startX)
            {
                startX = leftX + 300.0;
                endX = leftX + width - 300.0;
            }

            // The vertical middle of the cell: 850 below the top for a 1700-tall row.
            var midY = topY - height / 2.0;

            _environment.DraftingService.DrawPolyline(
                new[]
                {
                    new CadPoint(startX, midY),
                    new CadPoint(endX, midY)
                },
                false,
                row.LayerName,
                row.ColorIndex);
        }

        /// <summary>
        /// Estimates the width from the longest trimmed text, at 420 per character plus 700, then
        /// clamps it to the range. Blank text and an empty or null sequence count as 4 characters,
        /// giving 2380, which is raised to the minimum. A 40-character remark gives 17500, which
        /// stays within 15000 to 22000.
        /// </summary>
        private static double GetAdaptiveColumnWidth(
            IEnumerable<string> texts,
            double minWidth,
            double maxWidth)
        {
            var maxLength = (texts ?? Array.Empty<string>())
                .Select(text => string.IsNullOrWhiteSpace(text) ? 4 : text.Trim().Length)
                .DefaultIfEmpty(4)
                .Max();

            var width = maxLength * CharacterWidthFactor + 700.0;
            if (width < minWidth)
            {
                return minWidth;
            }

            if (width > maxWidth)
            {
                return maxWidth;
            }

            return width;
        }
        /// <summary>
        /// Copies each matching layer's color onto its row, in place. A row with no matching layer
        /// keeps its current color. Either argument being null makes this a no-op.
        /// </summary>
        private static void ApplyExistingLayerVisuals(
            IEnumerable<SmartLayerOutputRowDefinition> rows,
            IEnumerable<CadLayerSnapshot> existingLayers)
        {
            if (rows == null || existingLayers == null)
            {
                return;
            }

            // Names are keyed ignoring case, and when duplicates occur the first snapshot wins, so
            // ToDictionary cannot throw on repeated names.
            var layerMap = existingLayers
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name))
                .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.LayerName))
                {
                    continue;
                }

                if (layerMap.TryGetValue(row.LayerName, out var layer))
                {
                    row.ColorIndex = layer.ColorIndex;
                }
            }
        }

        /// <summary>
        /// Trims, then removes the prefixes, underscores, hyphens and spaces, so "ZT-ROAD 1"
        /// becomes "ROAD1". string.Replace here is ordinal and case-sensitive, so "zt-road" loses
        /// only its hyphen and becomes "ztroad".
        /// </summary>
        private static string NormalizeLookup(string value)
        {
            return (value ?? string.Empty)
                .Trim()
                .Replace("BRIBEVO-", string.Empty)
                .Replace("ZT-", string.Empty)
                .Replace("JZ-", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .Replace(" ", string.Empty);
        }
    }

    /// <summary>
    /// Mutable row the report table is drawn from. It is sorted by GroupOrder, then DisplayOrder,
    /// then LayerName, and ApplyExistingLayerVisuals overwrites ColorIndex.
    /// </summary>
    public sealed class SmartLayerOutputRowDefinition
    {
        public string LayerName { get; set; } = string.Empty;

        /// <summary>
        /// Default color, kept when no existing layer with the row's name is found.
        /// </summary>
        public short ColorIndex { get; set; } = 7;

        public int GroupOrder { get; set; }

        public int DisplayOrder { get; set; }

        public string SortKey { get; set; } = string.Empty;

        public string Remark { get; set; } = string.Empty;
    }
}
