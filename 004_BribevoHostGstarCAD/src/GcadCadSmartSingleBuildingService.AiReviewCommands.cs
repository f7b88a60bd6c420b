/*
 * Lets a user tag CAD regions and locate AI review issues in the active drawing, and drives the AI
 * review itself. A definition is drawn as a closed polyline on its own layer, then named through a
 * modal dialog, or erased again by handle. Issue handles are parsed, resolved to entities and
 * unioned into one extent, which is marked and zoomed to. Layers can be isolated or all restored.
 * The review snapshots and saves the state, exports JSON and sends a prompt to a chosen provider.
 * Evacuation rows become computed widths from catalogue densities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using Application = GrxCAD.ApplicationServices.Application;
using Color = GrxCAD.Colors.Color;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        public AiReviewSpecialDefinition CaptureAiReviewCustomDefinition()
        {
            // Asks for the rectangle first. A null result means the user cancelled a point prompt,
            // and nothing has been drawn yet.
            var definition = CaptureAiReviewRectangleDefinition();
            if (definition == null)
                return null;

            var definitionName = PromptCustomDefinitionName();
            // The rectangle is already committed to the drawing at this point. A cancelled or
            // blank name must erase it so no unnamed polyline is left on the definition layer.
            if (string.IsNullOrWhiteSpace(definitionName))
            {
                EraseAiReviewDefinitionEntities(definition);
                return null;
            }

            definition.Name = definitionName.Trim();
            // Replaces the rectangle-only capture mode with one that records both steps: box
            // first, then a function name.
            definition.CaptureMode = "先框选图元后输入空间功能";
            definition.Note = "用户将该框选区域定义为“" + definition.Name + "”，仅用于辅助AI识别空间或构件类型；禁止AI依据原始坐标自行测量尺寸。";
            _environment.MessageService.WriteMessage("AI审图已记录其他定义: " + definition.Name + "，图元数 " + definition.Handles.Count.ToString(CultureInfo.InvariantCulture));
            return definition;
        }

        public void MarkAiReviewIssueLocation(string handlesText, string problem, string suggest)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                throw new InvalidOperationException("当前没有可用图纸。");

            // ParseCadHandles yields only distinct hex tokens, so an empty list means no usable
            // handle was in the text at all.
            var handles = ParseCadHandles(handlesText);
            if (handles.Count == 0)
                throw new InvalidOperationException("该审图项没有可定位的CAD图元句柄。");

            // Runs before the transaction so the marker layer exists when
            // AppendAiReviewIssueMarker assigns it.
            EnsureLayers();
            Extents3d? total = null;
            var found = 0;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var handleText in handles)
                {
                    ObjectId objectId;
                    // Handles that do not resolve in this database are skipped rather than failing
                    // the whole mark. Only when none resolve does the check below throw.
                    if (!TryGetObjectIdFromHandle(document.Database, handleText, out objectId))
                        continue;

                    // Opened with openErased true so erased objects come back as entities and can
                    // be skipped by the IsErased test instead of throwing.
                    var entity = transaction.GetObject(objectId, OpenMode.ForRead, true) as Entity;
                    if (entity == null || entity.IsErased)
                        continue;

                    try
                    {
                        var extents = entity.GeometricExtents;
                        // Grows one bounding box over every resolved entity. For example,
                        // (0,0)-(100,100) and (500,200)-(800,400) give (0,0)-(800,400).
                        total = total.HasValue ? AddExtents(total.Value, extents) : extents;
                        found++;
                    }
                    catch
                    {
                        // Some virtual annotations and block references can fail geometric extents checks.
                    }
                }

                if (!total.HasValue || found == 0)
                    throw new InvalidOperationException("没有在当前图纸中找到这些句柄对应的图元，请确认审图结果来自当前图纸。");

                // Marker and label are added in the same transaction. They appear only if the
                // commit below succeeds.
                AppendAiReviewIssueMarker(document.Database, transaction, total.Value, problem, suggest);
                transaction.Commit();
            }

            // Zooming happens after the commit and outside the document lock, using the combined
            // extents rather than the padded marker box.
            ZoomToExtents(document.Editor, total.Value);
            _environment.MessageService.WriteMessage("AI审图问题已定位并标记，关联图元 " + found.ToString(CultureInfo.InvariantCulture) + " 个。");
        }

        private static List<string> ParseCadHandles(string handlesText)
        {
            if (string.IsNullOrWhiteSpace(handlesText))
                return new List<string>();

            // Accepts ASCII and full-width punctuation as separators, so handle lists pasted from
            // AI output split cleanly.
            var separators = new[] { ' ', '\t', '\r', '\n', ',', '，', ';', '；', '、', '|', '/', '\\' };
            return handlesText
                .Split(separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Select(item =>
                {
                    // A token like "handle=2F" keeps only the text after the first '='. For
                    // example, "A1=2F, 3c；2f" becomes "2F", "3c", "2f", and after case-insensitive
                    // de-duplication "2F", "3c".
                    var index = item.IndexOf('=');
                    return index >= 0 ? item.Substring(index + 1).Trim() : item;
                })
                .Where(IsLikelyCadHandle)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Accepts any non-blank run of hex digits with no length limit. A prefix such as "0x1A"
        /// fails because 'x' is not a hex digit.
        /// </summary>
        private static bool IsLikelyCadHandle(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return value.All(ch =>
                (ch >= '0' && ch <= '9') ||
                (ch >= 'A' && ch <= 'F') ||
                (ch >= 'a' && ch <= 'f'));
        }

        private static bool TryGetObjectIdFromHandle(Database database, string handleText, out ObjectId objectId)
        {
            // objectId is set to Null first so every false return leaves it null.
            objectId = ObjectId.Null;
            if (database == null || !IsLikelyCadHandle(handleText))
                return false;

            try
            {
                // More than 16 hex digits overflow Int64 and throw here, and that is reported as
                // false. An unresolved handle returns false either as a null id or through the
                // catch.
                var rawHandle = Convert.ToInt64(handleText, 16);
                objectId = database.GetObjectId(false, new Handle(rawHandle), 0);
                return !objectId.IsNull;
            }
            catch
            {
                return false;
            }
        }

        private static Extents3d AddExtents(Extents3d first, Extents3d second)
        {
            // Copies the first extent before growing it, so neither argument is modified.
            var result = new Extents3d(first.MinPoint, first.MaxPoint);
            result.AddExtents(second);
            return result;
        }

        private static void AppendAiReviewIssueMarker(Database database, Transaction transaction, Extents3d extents, string problem, string suggest)
        {
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // Widths of at least 1 keep a point-like entity from producing a zero-size box.
            var width = Math.Max(1.0, extents.MaxPoint.X - extents.MinPoint.X);
            var height = Math.Max(1.0, extents.MaxPoint.Y - extents.MinPoint.Y);
            // Padding is at least 600 drawing units, or 35% of the larger side. For a 2000 x 1000
            // extent, padding is max(600, 700) = 700, so the box is 3400 x 2400.
            var padding = Math.Max(600.0, Math.Max(width, height) * 0.35);

            var minX = extents.MinPoint.X - padding;
            var minY = extents.MinPoint.Y - padding;
            var maxX = extents.MaxPoint.X + padding;
            var maxY = extents.MaxPoint.Y + padding;

            var polyline = new Polyline();
            polyline.SetDatabaseDefaults();
            polyline.AddVertexAt(0, new Point2d(minX, minY), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(1, new Point2d(maxX, minY), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(2, new Point2d(maxX, maxY), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(3, new Point2d(minX, maxY), 0.0, 0.0, 0.0);
            polyline.Closed = true;
            polyline.Layer = AiReviewMarkerLayerName;
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
            // Line width is 1% of the box's shorter side with a floor of 30. For the 3400 x 2400
            // box, 24 is raised to 30.
            polyline.ConstantWidth = Math.Max(30.0, Math.Min(maxX - minX, maxY - minY) * 0.01);
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);

            // "\\P" is the MText paragraph break. The problem text is cut to 90 characters and the
            // suggestion to 70 via Truncate, and the suggestion line is added only when non-blank.
            var text = "AI审图问题\\P" + Truncate(problem, 90);
            if (!string.IsNullOrWhiteSpace(suggest))
                text += "\\P建议：" + Truncate(suggest, 70);

            // The label sits above the padded box, lifted by 35% of the padding. Its text height
            // is 8% of the larger extent side clamped to 350–900, and its wrap width is at least
            // 6000. The 2000 x 1000 example gives height 350 and width 6000.
            var label = new MText
            {
                Location = new Point3d(minX, maxY + padding * 0.35, 0.0),
                TextHeight = Math.Max(350.0, Math.Min(900.0, Math.Max(width, height) * 0.08)),
                Contents = text,
                Attachment = AttachmentPoint.BottomLeft,
                Layer = AiReviewMarkerLayerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 1),
                Width = Math.Max(6000.0, maxX - minX)
            };
            modelSpace.AppendEntity(label);
            transaction.AddNewlyCreatedDBObject(label, true);
        }

        /// <summary>
        /// Sets a view three times the target size, centred on it, with floors on size. For a 2000
        /// x 500 extent, height becomes 1000, and the view is max(6000, 8000) = 8000 wide and
        /// max(3000, 6000) = 6000 high.
        /// </summary>
        private static void ZoomToExtents(Editor editor, Extents3d extents)
        {
            // With no editor the method quietly skips the zoom; the marker is already committed by
            // then.
            if (editor == null)
                return;

            var width = Math.Max(1000.0, extents.MaxPoint.X - extents.MinPoint.X);
            var height = Math.Max(1000.0, extents.MaxPoint.Y - extents.MinPoint.Y);
            var centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
            var centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
            using (var currentView = editor.GetCurrentView())
            {
                currentView.CenterPoint = new Point2d(centerX, centerY);
                currentView.Width = Math.Max(width * 3.0, 8000.0);
                currentView.Height = Math.Max(height * 3.0, 6000.0);
                editor.SetCurrentView(currentView);
            }
        }

        private AiReviewSpecialDefinition CaptureAiReviewRectangleDefinition()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                throw new InvalidOperationException("当前没有可用图纸。");

            var editor = document.Editor;
            var first = editor.GetPoint("\n请指定空间定义矩形第一个角点: ");
            if (first.Status != PromptStatus.OK)
                return null;

            var options = new PromptCornerOptions("\n请指定空间定义矩形对角点: ", first.Value);
            var second = editor.GetCorner(options);
            if (second.Status != PromptStatus.OK)
                return null;

            // Normalising to min/max lets the corners be picked in any order. For example,
            // (500,300) and (100,900) give (100,300)-(500,900).
            var minX = Math.Min(first.Value.X, second.Value.X);
            var minY = Math.Min(first.Value.Y, second.Value.Y);
            var maxX = Math.Max(first.Value.X, second.Value.X);
            var maxY = Math.Max(first.Value.Y, second.Value.Y);
            // A box thinner than one drawing unit in either direction is rejected with an
            // exception rather than treated as a cancel.
            if (Math.Abs(maxX - minX) < 1.0 || Math.Abs(maxY - minY) < 1.0)
                throw new InvalidOperationException("空间定义矩形范围过小，请重新框选。");

            EnsureLayers();
            var handleText = string.Empty;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var polyline = new Polyline();
                polyline.SetDatabaseDefaults();
                polyline.AddVertexAt(0, new Point2d(minX, minY), 0.0, 0.0, 0.0);
                polyline.AddVertexAt(1, new Point2d(maxX, minY), 0.0, 0.0, 0.0);
                polyline.AddVertexAt(2, new Point2d(maxX, maxY), 0.0, 0.0, 0.0);
                polyline.AddVertexAt(3, new Point2d(minX, maxY), 0.0, 0.0, 0.0);
                polyline.Closed = true;
                polyline.Layer = AiReviewDefinitionLayerName;
                polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                // Line width is 0.6% of the shorter side with a floor of 20. The 400 x 600 example
                // gives 2.4, raised to 20.
                polyline.ConstantWidth = Math.Max(20.0, Math.Min(maxX - minX, maxY - minY) * 0.006);
                modelSpace.AppendEntity(polyline);
                transaction.AddNewlyCreatedDBObject(polyline, true);
                // The handle is read after AppendEntity, once the polyline has one. It is the only
                // link from the returned definition back to the drawn entity, and later erasure
                // relies on it.
                handleText = polyline.Handle.ToString();
                transaction.Commit();
            }

            // Bounds and boundary points are rounded to 3 decimals. Points run counter-clockwise
            // from the bottom-left corner, matching the polyline's vertex order.
            return new AiReviewSpecialDefinition
            {
                DefinitionType = "其他定义",
                Name = "待定义区域",
                CaptureMode = "矩形框选",
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Handles = string.IsNullOrWhiteSpace(handleText) ? new List<string>() : new List<string> { handleText },
                Layers = new List<string> { AiReviewDefinitionLayerName },
                EntityTypes = new List<string> { "Polyline" },
                Bounds = new AiReviewBounds
                {
                    MinX = Math.Round(minX, 3),
                    MinY = Math.Round(minY, 3),
                    MaxX = Math.Round(maxX, 3),
                    MaxY = Math.Round(maxY, 3)
                },
                BoundaryPoints = new List<AiReviewPoint>
                {
                    new AiReviewPoint { X = Math.Round(minX, 3), Y = Math.Round(minY, 3) },
                    new AiReviewPoint { X = Math.Round(maxX, 3), Y = Math.Round(minY, 3) },
                    new AiReviewPoint { X = Math.Round(maxX, 3), Y = Math.Round(maxY, 3) },
                    new AiReviewPoint { X = Math.Round(minX, 3), Y = Math.Round(maxY, 3) }
                },
                GeometryState = new List<string> { "完整闭合" },
                Note = "用户用独立图层矩形框选的空间功能定义，仅用于辅助AI识别空间或构件类型；禁止AI依据原始坐标自行测量尺寸。"
            };
        }

        /// <summary>
        /// Erases only entities whose handles parse as hex and that lie on the definition layer.
        /// Handles pointing at anything else leave the drawing unchanged.
        /// </summary>
        public void EraseAiReviewDefinitionEntities(AiReviewSpecialDefinition definition)
        {
            if (definition == null || definition.Handles == null || definition.Handles.Count == 0)
                return;

            var document = Application.DocumentManager.MdiActiveDocument;
            // Unlike the other commands, a missing document is a silent no-op here, so cleanup
            // after a cancel never throws.
            if (document == null)
                return;

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var handleText in definition.Handles.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    long rawHandle;
                    if (!long.TryParse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rawHandle))
                        continue;

                    try
                    {
                        var objectId = document.Database.GetObjectId(false, new Handle(rawHandle), 0);
                        // Opened with openErased false, so an already erased entity goes to the
                        // catch and is skipped.
                        var entity = transaction.GetObject(objectId, OpenMode.ForWrite, false) as Entity;
                        if (entity != null && !entity.IsErased && string.Equals(entity.Layer, AiReviewDefinitionLayerName, StringComparison.OrdinalIgnoreCase))
                            entity.Erase();
                    }
                    catch
                    {
                        // The definition entity may already have been deleted by the user.
                    }
                }

                // Commits even when nothing was erased, so the transaction always ends the same
                // way.
                transaction.Commit();
            }
        }

        private static string PromptCustomDefinitionName()
        {
            // Shows a modal, editable dropdown. It returns the trimmed text on OK, and an empty
            // string on Cancel, Escape or closing the dialog.
            using (var form = new Form())
            using (var comboBox = new ComboBox())
            using (var tip = new Label())
            using (var panel = new FlowLayoutPanel())
            using (var ok = new Button())
            using (var cancel = new Button())
            {
                form.Text = "AI审图 - 区域功能定义";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                form.TopMost = true;
                form.Width = 420;
                form.Height = 168;
                form.Padding = new Padding(12);

                tip.Text = "请输入刚才框选区域的功能，例如：楼梯间、合用前室、卫生间。";
                tip.Dock = DockStyle.Top;
                tip.Height = 42;
                tip.TextAlign = ContentAlignment.MiddleLeft;

                comboBox.Dock = DockStyle.Top;
                // DropDown style lets the user type a name that is not in the preset list.
                comboBox.DropDownStyle = ComboBoxStyle.DropDown;
                comboBox.Items.AddRange(new object[] { "楼梯间", "合用前室", "前室", "扩大前室", "避难走道", "走廊", "疏散走道", "卫生间", "设备间", "电梯厅", "门厅", "房间" });
                // A preset is filled in, so pressing OK without editing returns that preset rather
                // than blank.
                comboBox.Text = "楼梯间";

                ok.Text = "确定";
                ok.DialogResult = DialogResult.OK;
                ok.Width = 82;
                cancel.Text = "取消";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Width = 82;
                panel.Dock = DockStyle.Bottom;
                panel.Height = 40;
                panel.FlowDirection = FlowDirection.RightToLeft;
                // With right-to-left flow, the first control added (cancel) ends up rightmost and
                // OK sits to its left.
                panel.Controls.Add(cancel);
                panel.Controls.Add(ok);

                // WinForms docks in reverse z-order, so the tip, added after the combo box, takes
                // the top edge and the combo box docks below it.
                form.Controls.Add(comboBox);
                form.Controls.Add(tip);
                form.Controls.Add(panel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                return form.ShowDialog() == DialogResult.OK ? comboBox.Text.Trim() : string.Empty;
            }
        }

        public void TurnOnAllLayers()
        {
            // Layer changes go through the environment's layer service. The returned count is only
            // reported.
            var count = _environment.LayerService.TurnOnAllLayers();
            _environment.MessageService.WriteMessage("AI审图已恢复全部图层，处理图层数: " + count.ToString(CultureInfo.InvariantCulture));
        }

        public void IsolateAiReviewLayers(AiReviewSettings settings)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                throw new InvalidOperationException("当前没有可用图纸。");

            // Kept layer names come from the settings and the drawing. An empty result throws
            // before anything is changed.
            var keptLayers = ResolveAiReviewLayerNames(settings, document);
            if (keptLayers.Count == 0)
                throw new InvalidOperationException("未找到可保留的建筑/门窗/墙体/楼梯/文字/柱子图层。请先点选施工图图层。");

            var changed = 0;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead);
                var currentName = GetCurrentLayerName(transaction, document.Database);
                // The current layer is moved to a kept one before the others are switched off, so
                // the active layer stays visible. If no kept layer is found, the current layer is
                // left unchanged.
                if (!keptLayers.Contains(currentName))
                {
                    var currentId = FindFirstLayerId(layerTable, transaction, keptLayers);
                    if (!currentId.IsNull)
                        document.Database.Clayer = currentId;
                }

                foreach (ObjectId layerId in layerTable)
                {
                    var layer = transaction.GetObject(layerId, OpenMode.ForWrite, false) as LayerTableRecord;
                    // Xref-dependent layers are skipped and keep their on/off state.
                    if (layer == null || layer.IsDependent)
                        continue;

                    // changed counts only layers whose on/off state actually flipped, not every
                    // layer visited.
                    var keep = keptLayers.Contains(layer.Name);
                    if (keep && layer.IsOff)
                    {
                        layer.IsOff = false;
                        changed++;
                    }
                    else if (!keep && !layer.IsOff)
                    {
                        layer.IsOff = true;
                        changed++;
                    }
                }

                transaction.Commit();
            }

            _environment.MessageService.WriteMessage("AI审图一键图层完成，保留图层: " + string.Join("、", keptLayers) + "；变化图层数: " + changed.ToString(CultureInfo.InvariantCulture));
        }

        public string ExportAiReviewJson(SingleBuildingState state)
        {
            // Uses the same normalisation and payload builder as RunAiReview, so exported JSON
            // matches what would be sent.
            var payload = BuildAiReviewPayload(NormalizeState(state));
            var json = SerializeToJson(payload);
            var path = WriteAiReviewJson(json);
            _environment.MessageService.WriteMessage("AI审图JSON已导出: " + path);
            // The returned text carries the file path plus a preview of the JSON shortened with
            // Truncate.
            return "AI审图JSON已导出:\r\n" + path + "\r\n\r\n" + Truncate(json, 6000);
        }

        public string RunAiReview(SingleBuildingState state)
        {
            var normalized = NormalizeState(state);
            // State is saved before the key check, so settings typed in are kept even when the
            // missing-key exception follows.
            SaveState(normalized);
            if (normalized.AiReview == null)
                normalized.AiReview = new AiReviewSettings();
            var provider = ResolveAiProvider(normalized.AiReview.ProviderName);
            var apiKey = (normalized.AiReview.ApiKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException("请先输入国产大模型SK密钥。");

            // A blank endpoint or model falls back to the provider's defaults.
            var endpoint = string.IsNullOrWhiteSpace(normalized.AiReview.Endpoint) ? provider.Endpoint : normalized.AiReview.Endpoint.Trim();
            var model = string.IsNullOrWhiteSpace(normalized.AiReview.Model) ? provider.DefaultModel : normalized.AiReview.Model.Trim();
            var payload = BuildAiReviewPayload(normalized);
            var json = SerializeToJson(payload);
            // The JSON is written to disk before the request, so the export exists even if the
            // request fails.
            var jsonPath = WriteAiReviewJson(json);
            var prompt = BuildStrictSingleBuildingAiReviewPrompt(provider, json);
            var result = SendAiReviewRequest(endpoint, model, apiKey, prompt);
            // Local review data is merged into the model's answer before it is written and
            // returned.
            result = MergeLocalReviewDataIntoAiResult(result, payload);
            var resultPath = WriteAiReviewResult(result);
            _environment.MessageService.WriteMessage("AI审图完成。JSON: " + jsonPath + "；结果: " + resultPath);
            return result + "\r\n\r\nJSON路径: " + jsonPath + "\r\n结果路径: " + resultPath;
        }

        public static IReadOnlyList<AiReviewProvider> GetAiProviders()
        {
            // Returns the shared provider list itself, not a copy.
            return AiReviewProviders;
        }

        public static AiReviewProvider ResolveAiProvider(string providerName)
        {
            // A blank name selects a fixed default display name. Matching compares display names
            // and keys case-insensitively, and any unknown name falls back to the first provider,
            // so at least one provider must exist.
            var key = string.IsNullOrWhiteSpace(providerName) ? "通义千问" : providerName.Trim();
            return AiReviewProviders.FirstOrDefault(item =>
                string.Equals(item.DisplayName, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase)) ?? AiReviewProviders[0];
        }

        private List<EvacuationCalcComputedRow> BuildComputedRows(SingleBuildingState state)
        {
            var resolved = ResolveRule(state);
            var result = new List<EvacuationCalcComputedRow>();
            // A null Rows collection is treated as empty, giving an empty result.
            foreach (var row in state.Rows ?? new List<EvacuationCalcRow>())
            {
                if (row == null)
                    continue;

                var floor = (row.Floor ?? string.Empty).Trim();
                var fireNo = (row.FireCompartmentNo ?? string.Empty).Trim();
                // The project type comes from the row's Function if set, otherwise the
                // density-review type, otherwise the general project type.
                var projectType = string.IsNullOrWhiteSpace(row.Function)
                    ? (string.IsNullOrWhiteSpace(state.ProjectInfo.DensityReviewProjectType) ? state.ProjectInfo.ProjectType : state.ProjectInfo.DensityReviewProjectType)
                    : row.Function.Trim();
                // Rows with no floor, no compartment number and no positive area or people are
                // treated as blank and left out.
                if (string.IsNullOrWhiteSpace(floor) && string.IsNullOrWhiteSpace(fireNo) && row.ActualArea <= 0 && row.People <= 0)
                    continue;

                // Non-positive areas are clamped to 0.
                var area = row.ActualArea > 0 ? row.ActualArea : 0.0;
                var density = GcadCadSmartSingleBuildingRuleCatalog.ResolveDensity(projectType, state.ProjectInfo.BuildingCategory, floor, state.ProjectInfo.FireResistanceLevel, state.ProjectInfo.FireClassification, state.ProjectInfo.FloorCount);
                var people = ResolveEvacuationPeople(row, area, density, projectType);
                var usesWidth = density.UsesHundredPersonWidth && density.WidthPerHundred > 0;
                // Required width is people / 100 × width per hundred, rounded to 2 decimals. For
                // example, 200 people at 0.75 give 1.5. It is 0 when there are no people or the
                // density does not use hundred-person widths.
                var required = people <= 0 || !usesWidth ? 0.0 : Math.Round(people / 100.0 * density.WidthPerHundred, 2);
                // A row's own design-width expression wins. Otherwise the required width is shown,
                // or "-" when the hundred-person width is not positive, or a minimum-net-width
                // note for densities that do not use hundred-person widths.
                var expression = string.IsNullOrWhiteSpace(row.DesignWidthExpression)
                    ? density.UsesHundredPersonWidth ? (usesWidth ? required.ToString("0.##", CultureInfo.InvariantCulture) : "-") : "住宅按最小净宽校核"
                    : row.DesignWidthExpression.Trim();
                result.Add(new EvacuationCalcComputedRow
                {
                    Floor = floor,
                    FireCompartmentNo = fireNo,
                    ProjectType = projectType,
                    OccupantAreaPerPerson = density.OccupantAreaPerPerson,
                    ActualArea = area,
                    StandardArea = resolved.FireCompartmentAreaLimit,
                    People = people,
                    WidthPerHundred = density.WidthPerHundred,
                    RequiredWidth = required,
                    DesignWidthExpression = expression,
                    DensityNotes = density.Notes
                });
            }

            return result;
        }
    }
}
