/*
 * Drives AI drawing review inside AutoCAD. It lets the user mark a region with a rectangle and a
 * function name, highlights the entities a review item refers to by their CAD handles, switches
 * layers for review, and exports or sends the review payload. Custom definitions follow a fixed
 * sequence: CaptureAiReviewRectangleDefinition draws and commits the rectangle, then
 * PromptCustomDefinitionName asks for the name, and EraseAiReviewDefinitionEntities removes the
 * rectangle if the user cancels. Every database write happens under a document lock inside one
 * transaction, and a throw before Commit leaves the drawing unchanged. RunAiReview and
 * ExportAiReviewJson both go from normalized state to payload to a JSON file on disk.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartSingleBuildingService
    {
        /// <summary>
        /// Returns null if the user cancels either the corner picks or the name dialog. The
        /// rectangle is committed before the dialog opens, so a blank or cancelled name has to
        /// erase it again, or an unnamed outline would stay on the definition layer.
        /// </summary>
        public AiReviewSpecialDefinition CaptureAiReviewCustomDefinition()
        {
            var definition = CaptureAiReviewRectangleDefinition();
            if (definition == null)
            {
                return null;
            }

            var name = PromptCustomDefinitionName();
            if (string.IsNullOrWhiteSpace(name))
            {
                EraseAiReviewDefinitionEntities(definition);
                return null;
            }

            // Replaces the name, capture mode and note that the rectangle capture filled in with
            // placeholder values.
            definition.Name = name.Trim();
            definition.CaptureMode = "先框选图元后输入空间功能";
            definition.Note = "用户将该框选区域定义为“" + definition.Name + "”，仅用于辅助AI识别空间或构件类型；禁止AI依据原始坐标自行测量尺寸。";
            _environment.MessageService.WriteMessage("AI审图已记录其他定义: " + definition.Name + "，图元数 " + definition.Handles.Count.ToString(CultureInfo.InvariantCulture));
            return definition;
        }

        /// <summary>
        /// Throws when there is no active document, when the text holds no hex-shaped tokens, or
        /// when none of the tokens resolves to a live entity with readable extents. The marker is
        /// drawn and the view zoomed only after at least one match.
        /// </summary>
        public void MarkAiReviewIssueLocation(string handlesText, string problem, string suggest)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            var handles = ParseCadHandles(handlesText);
            if (handles.Count == 0)
            {
                throw new InvalidOperationException("该审图项没有可定位的CAD图元句柄。");
            }

            // Called before the lock and transaction are taken. The marker is later placed on
            // AiReviewMarkerLayerName.
            EnsureLayers();

            Extents3d? combined = null;
            var markedCount = 0;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var handleText in handles)
                {
                    ObjectId id;
                    // A token that does not resolve in this database is skipped, so one stale
                    // handle does not stop the others from being marked.
                    if (!TryGetObjectIdFromHandle(document.Database, handleText, out id))
                    {
                        continue;
                    }
                    // Opening with openErased set to true returns erased objects instead of
                    // throwing. The IsErased test then filters them out.
                    var entity = transaction.GetObject(id, OpenMode.ForRead, true) as Entity;
                    if (entity == null || entity.IsErased)
                    {
                        continue;
                    }

                    // Reading GeometricExtents can throw for entities without valid geometry. Such
                    // entities are skipped and not counted.
                    try
                    {
                        var extents = entity.GeometricExtents;
                        // The first readable extents seeds the union and later ones are merged
                        // into it. For example, (0,0)-(10,10) merged with (5,5)-(20,8) gives
                        // (0,0)-(20,10).
                        combined = combined.HasValue ? AddExtents(combined.Value, extents) : extents;
                        markedCount++;
                    }
                    catch
                    {
                    }
                }

                // Throwing here disposes the transaction without Commit, so no marker is written.
                if (!combined.HasValue || markedCount == 0)
                {
                    throw new InvalidOperationException("没有在当前图纸中找到这些句柄对应的图元，请确认审图结果来自当前图纸。");
                }

                AppendAiReviewIssueMarker(document.Database, transaction, combined.Value, problem, suggest);
                transaction.Commit();
            }

            // Runs after the commit and after the document lock is released.
            ZoomToExtents(document.Editor, combined.Value);
            _environment.MessageService.WriteMessage("AI审图问题已定位并标记，关联图元 " + markedCount.ToString(CultureInfo.InvariantCulture) + " 个。");
        }

        /// <summary>
        /// Splits on whitespace, ASCII and full-width commas and semicolons, the enumeration comma,
        /// pipes and slashes. For a token such as "h=1A" it keeps only the text after the first
        /// '='. It then drops tokens that are not hex and removes case-insensitive duplicates,
        /// keeping the first one seen. Example: "h=1A, 1a；ZZ" becomes ["1A"].
        /// </summary>
        private static List<string> ParseCadHandles(string handlesText)
        {
            if (string.IsNullOrWhiteSpace(handlesText))
            {
                return new List<string>();
            }

            var separators = new[] { ' ', '\t', '\r', '\n', ',', '，', ';', '；', '、', '|', '/', '\\' };
            return handlesText
                .Split(separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Select(item =>
                {
                    var index = item.IndexOf('=');
                    return index >= 0 ? item.Substring(index + 1).Trim() : item;
                })
                .Where(IsLikelyCadHandle)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// True only for a non-blank string made entirely of hex digits, with no length limit. An
        /// over-long value passes here and fails later, when the conversion to a 64-bit value
        /// overflows.
        /// </summary>
        private static bool IsLikelyCadHandle(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.All(ch => (ch >= '0' && ch <= '9')
                || (ch >= 'A' && ch <= 'F')
                || (ch >= 'a' && ch <= 'f'));
        }

        /// <summary>
        /// Converts the hex text to a 64-bit handle and looks it up without creating an id. Any
        /// exception, such as an overflow or an unknown handle, is caught and returns false,
        /// leaving objectId as ObjectId.Null.
        /// </summary>
        private static bool TryGetObjectIdFromHandle(Database database, string handleText, out ObjectId objectId)
        {
            objectId = ObjectId.Null;
            if (database == null || !IsLikelyCadHandle(handleText))
            {
                return false;
            }

            try
            {
                var rawHandle = Convert.ToInt64(handleText, 16);
                objectId = database.GetObjectId(false, new Handle(rawHandle), 0);
                return !objectId.IsNull;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the smallest box that contains both inputs.
        /// </summary>
        private static Extents3d AddExtents(Extents3d first, Extents3d second)
        {
            var result = new Extents3d(first.MinPoint, first.MaxPoint);
            result.AddExtents(second);
            return result;
        }

        /// <summary>
        /// Width and height are floored at 1 so point-like extents still give a box. The padding is
        /// the larger of 600 and 35% of the longer side. Example: 2000×1000 extents give a pad of
        /// 700, a 3400×2400 rectangle, a line width of max(30, 24) = 30 and a text height of
        /// max(350, min(900, 160)) = 350.
        /// </summary>
        private static void AppendAiReviewIssueMarker(Database database, Transaction transaction, Extents3d extents, string problem, string suggest)
        {
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var width = Math.Max(1.0, extents.MaxPoint.X - extents.MinPoint.X);
            var height = Math.Max(1.0, extents.MaxPoint.Y - extents.MinPoint.Y);
            var pad = Math.Max(600.0, Math.Max(width, height) * 0.35);
            var minX = extents.MinPoint.X - pad;
            var minY = extents.MinPoint.Y - pad;
            var maxX = extents.MaxPoint.X + pad;
            var maxY = extents.MaxPoint.Y + pad;

            var rectangle = new Polyline();
            rectangle.SetDatabaseDefaults();
            rectangle.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
            rectangle.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
            rectangle.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
            rectangle.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
            rectangle.Closed = true;
            rectangle.Layer = AiReviewMarkerLayerName;
            // Colour index 1 in the AutoCAD Color Index is red. The same colour is used for the
            // marker's text below.
            rectangle.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
            rectangle.ConstantWidth = Math.Max(30.0, Math.Min(maxX - minX, maxY - minY) * 0.01);
            modelSpace.AppendEntity(rectangle);
            transaction.AddNewlyCreatedDBObject(rectangle, true);

            // "\\P" is the MText paragraph break. The problem is passed to Truncate with 90 and
            // the suggestion with 70. The suggestion line is added only when the suggestion is not
            // blank.
            var text = "AI审图问题\\P" + Truncate(problem, 90);
            if (!string.IsNullOrWhiteSpace(suggest))
            {
                text += "\\P建议：" + Truncate(suggest, 70);
            }

            // With bottom-left attachment, the text starts above the padded top edge, raised by
            // 35% of the pad (245 in the example above). Its width is at least 6000, or the full
            // rectangle width if that is larger.
            var mtext = new MText
            {
                Location = new Point3d(minX, maxY + pad * 0.35, 0),
                TextHeight = Math.Max(350.0, Math.Min(900.0, Math.Max(width, height) * 0.08)),
                Contents = text,
                Attachment = AttachmentPoint.BottomLeft
            };
            mtext.Layer = AiReviewMarkerLayerName;
            mtext.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
            mtext.Width = Math.Max(6000.0, maxX - minX);
            modelSpace.AppendEntity(mtext);
            transaction.AddNewlyCreatedDBObject(mtext, true);
        }

        /// <summary>
        /// Centres the view on the extents and makes it three times their size, with floors.
        /// Example: extents of 2000×500 give width max(6000, 8000) = 8000 and height max(3000,
        /// 6000) = 6000. A null editor is a no-op.
        /// </summary>
        private static void ZoomToExtents(Editor editor, Extents3d extents)
        {
            if (editor == null)
            {
                return;
            }

            var width = Math.Max(1000.0, extents.MaxPoint.X - extents.MinPoint.X);
            var height = Math.Max(1000.0, extents.MaxPoint.Y - extents.MinPoint.Y);
            var centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
            var centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
            using (var view = editor.GetCurrentView())
            {
                view.CenterPoint = new Point2d(centerX, centerY);
                view.Width = Math.Max(width * 3.0, 8000.0);
                view.Height = Math.Max(height * 3.0, 6000.0);
                editor.SetCurrentView(view);
            }
        }

        /// <summary>
        /// Asks for two corners and returns null if either prompt is cancelled, with nothing
        /// written. A box narrower than 1 unit in either direction throws. Otherwise it commits a
        /// closed polyline on the definition layer, so the single handle returned refers to an
        /// entity that is already saved.
        /// </summary>
        private AiReviewSpecialDefinition CaptureAiReviewRectangleDefinition()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            var editor = document.Editor;
            var first = editor.GetPoint("\n请指定空间定义矩形第一个角点: ");
            if (first.Status != PromptStatus.OK)
            {
                return null;
            }

            var cornerOptions = new PromptCornerOptions("\n请指定空间定义矩形对角点: ", first.Value);
            var second = editor.GetCorner(cornerOptions);
            if (second.Status != PromptStatus.OK)
            {
                return null;
            }

            // Sorting the corners this way lets the user pick them in any direction.
            var minX = Math.Min(first.Value.X, second.Value.X);
            var minY = Math.Min(first.Value.Y, second.Value.Y);
            var maxX = Math.Max(first.Value.X, second.Value.X);
            var maxY = Math.Max(first.Value.Y, second.Value.Y);
            if (Math.Abs(maxX - minX) < 1.0 || Math.Abs(maxY - minY) < 1.0)
            {
                throw new InvalidOperationException("空间定义矩形范围过小，请重新框选。");
            }

            EnsureLayers();
            var handleText = string.Empty;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var rectangle = new Polyline();
                rectangle.SetDatabaseDefaults();
                rectangle.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
                rectangle.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
                rectangle.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
                rectangle.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
                rectangle.Closed = true;
                rectangle.Layer = AiReviewDefinitionLayerName;
                rectangle.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                // The line width is the larger of 20 and 0.6% of the shorter side. For example, a
                // 5000×3000 box gives 18, which is raised to 20.
                rectangle.ConstantWidth = Math.Max(20.0, Math.Min(maxX - minX, maxY - minY) * 0.006);
                modelSpace.AppendEntity(rectangle);
                transaction.AddNewlyCreatedDBObject(rectangle, true);
                // The handle's hex text is read before Commit. EraseAiReviewDefinitionEntities
                // later parses it back.
                handleText = rectangle.Handle.ToString();
                transaction.Commit();
            }

            // Bounds and the four boundary points are rounded to 3 decimals and listed
            // counter-clockwise from the minimum corner. CreatedAt uses local time in a fixed
            // format.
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
        /// Erases only entities still on AiReviewDefinitionLayerName (compared case-insensitively),
        /// so a handle that now points to another layer's entity is left alone. Null or empty
        /// handles, or no active document, make this a no-op. Unparsable or failing handles are
        /// skipped, and the transaction commits regardless.
        /// </summary>
        public void EraseAiReviewDefinitionEntities(AiReviewSpecialDefinition definition)
        {
            if (definition == null || definition.Handles == null || definition.Handles.Count == 0)
            {
                return;
            }

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                foreach (var handleText in definition.Handles.Where(item => !string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    long rawHandle;
                    if (!long.TryParse(handleText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rawHandle))
                    {
                        continue;
                    }
                    try
                    {
                        var id = document.Database.GetObjectId(false, new Handle(rawHandle), 0);
                        // With openErased set to false, opening an erased object throws. The empty
                        // catch below absorbs that.
                        var entity = transaction.GetObject(id, OpenMode.ForWrite, false) as Entity;
                        if (entity != null && !entity.IsErased && string.Equals(entity.Layer, AiReviewDefinitionLayerName, StringComparison.OrdinalIgnoreCase))
                        {
                            entity.Erase();
                        }
                    }
                    catch
                    {
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Shows a modal dialog with an editable combo box of preset functions, starting on the
        /// first preset. It returns the trimmed text on OK and an empty string on Cancel, Esc or
        /// the close box. Enter triggers OK through AcceptButton.
        /// </summary>
        private static string PromptCustomDefinitionName()
        {
            using (var form = new Form())
            using (var input = new ComboBox())
            using (var label = new Label())
            using (var panel = new FlowLayoutPanel())
            using (var okButton = new Button())
            using (var cancelButton = new Button())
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

                label.Text = "请输入刚才框选区域的功能，例如：楼梯间、合用前室、卫生间。";
                label.Dock = DockStyle.Top;
                label.Height = 42;
                label.TextAlign = ContentAlignment.MiddleLeft;

                input.Dock = DockStyle.Top;
                input.DropDownStyle = ComboBoxStyle.DropDown;
                input.Items.AddRange(new object[]
                {
                    "楼梯间",
                    "合用前室",
                    "前室",
                    "扩大前室",
                    "避难走道",
                    "走廊",
                    "疏散走道",
                    "卫生间",
                    "设备间",
                    "电梯厅",
                    "门厅",
                    "房间"
                });
                input.Text = "楼梯间";

                okButton.Text = "确定";
                okButton.DialogResult = DialogResult.OK;
                okButton.Width = 82;
                cancelButton.Text = "取消";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Width = 82;

                panel.Dock = DockStyle.Bottom;
                panel.Height = 40;
                // Right-to-left flow puts Cancel, which is added first, at the far right, with OK
                // to its left.
                panel.FlowDirection = FlowDirection.RightToLeft;
                panel.Controls.Add(cancelButton);
                panel.Controls.Add(okButton);

                form.Controls.Add(input);
                form.Controls.Add(label);
                form.Controls.Add(panel);
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                return form.ShowDialog() == DialogResult.OK ? input.Text.Trim() : string.Empty;
            }
        }
        /// <summary>
        /// Reports whatever count LayerService.TurnOnAllLayers returns.
        /// </summary>
        public void TurnOnAllLayers()
        {
            var count = _environment.LayerService.TurnOnAllLayers();
            _environment.MessageService.WriteMessage("AI审图已恢复全部图层，处理图层数: " + count.ToString(CultureInfo.InvariantCulture));
        }


        /// <summary>
        /// Throws before any change if no layers to keep are resolved. Otherwise every
        /// non-dependent layer in the keep set is turned on and every other one is turned off.
        /// Dependent layers are never touched.
        /// </summary>
        public void IsolateAiReviewLayers(AiReviewSettings settings)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            var keepLayers = ResolveAiReviewLayerNames(settings, document);
            if (keepLayers.Count == 0)
            {
                throw new InvalidOperationException("未找到可保留的建筑/门窗/墙体/楼梯/文字/柱子图层。请先点选施工图图层。");
            }

            var changedCount = 0;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)transaction.GetObject(document.Database.LayerTableId, OpenMode.ForRead);
                var currentLayerName = GetCurrentLayerName(transaction, document.Database);
                // When the current layer is not kept, it is switched to the first kept layer
                // found, if there is one.
                if (!keepLayers.Contains(currentLayerName))
                {
                    var firstKeepLayerId = FindFirstLayerId(layerTable, transaction, keepLayers);
                    if (!firstKeepLayerId.IsNull)
                    {
                        document.Database.Clayer = firstKeepLayerId;
                    }
                }

                foreach (ObjectId layerId in layerTable)
                {
                    var layer = transaction.GetObject(layerId, OpenMode.ForWrite, false) as LayerTableRecord;
                    if (layer == null || layer.IsDependent)
                    {
                        continue;
                    }

                    // changedCount counts only layers whose on/off state actually flips, so layers
                    // already in the wanted state add nothing.
                    var shouldKeep = keepLayers.Contains(layer.Name);
                    if (shouldKeep && layer.IsOff)
                    {
                        layer.IsOff = false;
                        changedCount++;
                    }
                    else if (!shouldKeep && !layer.IsOff)
                    {
                        layer.IsOff = true;
                        changedCount++;
                    }
                }

                transaction.Commit();
            }

            _environment.MessageService.WriteMessage("AI审图一键图层完成，保留图层: " + string.Join("、", keepLayers) + "；变化图层数: " + changedCount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds and writes the same payload RunAiReview uses, but sends nothing. It returns the
        /// file path plus the JSON passed through Truncate with a limit of 6000.
        /// </summary>
        public string ExportAiReviewJson(SingleBuildingState state)
        {
            var normalized = NormalizeState(state);
            var payload = BuildAiReviewPayload(normalized);
            var json = SerializeToJson(payload);
            var path = WriteAiReviewJson(json);
            _environment.MessageService.WriteMessage("AI审图JSON已导出: " + path);
            return "AI审图JSON已导出:\r\n" + path + "\r\n\r\n" + Truncate(json, 6000);
        }

        public string RunAiReview(SingleBuildingState state)
        {
            var normalized = NormalizeState(state);
            // The state is saved before the key check, so it is persisted even when the method
            // then throws for a missing key.
            SaveState(normalized);

            if (normalized.AiReview == null)
            {
                // Creates settings when none exist, so the reads below cannot hit null. This comes
                // after SaveState, so the new object is not part of that save.
                normalized.AiReview = new AiReviewSettings();
            }
            var provider = ResolveAiProvider(normalized.AiReview.ProviderName);
            var sk = (normalized.AiReview.ApiKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sk))
            {
                throw new InvalidOperationException("请先输入国产大模型SK密钥。");
            }

            // A blank endpoint or model falls back to the provider's defaults. Non-blank values
            // are trimmed.
            var endpoint = string.IsNullOrWhiteSpace(normalized.AiReview.Endpoint) ? provider.Endpoint : normalized.AiReview.Endpoint.Trim();
            var model = string.IsNullOrWhiteSpace(normalized.AiReview.Model) ? provider.DefaultModel : normalized.AiReview.Model.Trim();
            var payload = BuildAiReviewPayload(normalized);
            var json = SerializeToJson(payload);
            // The JSON file is written before the request, so it exists even if
            // SendAiReviewRequest throws.
            var jsonPath = WriteAiReviewJson(json);
            var prompt = BuildStrictSingleBuildingAiReviewPrompt(provider, json);
            var result = SendAiReviewRequest(endpoint, model, sk, prompt);
            // The AI reply is merged with data from the local payload before the result file is
            // written.
            result = MergeLocalReviewDataIntoAiResult(result, payload);
            var resultPath = WriteAiReviewResult(result);
            _environment.MessageService.WriteMessage("AI审图完成。JSON: " + jsonPath + "；结果: " + resultPath);
            return result + "\r\n\r\nJSON路径: " + jsonPath + "\r\n结果路径: " + resultPath;
        }

        /// <summary>
        /// Returns the shared provider list itself, not a copy.
        /// </summary>
        public static IReadOnlyList<AiReviewProvider> GetAiProviders()
        {
            return AiReviewProviders;
        }

        /// <summary>
        /// Matches the trimmed name against DisplayName or Key, ignoring case. A blank name uses a
        /// fixed default name. When nothing matches, the first provider is returned, so the result
        /// is not null as long as the list is not empty.
        /// </summary>
        public static AiReviewProvider ResolveAiProvider(string providerName)
        {
            var key = string.IsNullOrWhiteSpace(providerName) ? "通义千问" : providerName.Trim();
            return AiReviewProviders.FirstOrDefault(item =>
                string.Equals(item.DisplayName, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? AiReviewProviders[0];
        }
    }
}
