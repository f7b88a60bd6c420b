/*
 * Draws an AutoCAD revision cloud in two native steps: the user first draws a rectangle or circle,
 * then a queued REVCLOUD command converts that shape, and the result is restyled and optionally
 * given a framed multileader label. A start call registers one pending request under a lock and
 * subscribes to the document's command and object-appended events. The handlers move the request
 * from the seed stage to the REVCLOUD stage and record candidate entity ids as they are appended.
 * When REVCLOUD ends, the request is detached and finalized outside the lock. Only one request can
 * be pending at a time; a new start first drops one that is over three minutes old or tied to
 * another document.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.Ui;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// Holds at most one in-flight cloud request plus the dialog options last confirmed, so the
    /// quick rectangle and circle starts reuse the last review settings.
    /// </summary>
    internal sealed class AutoCadSmartCloudService
    {
        /// <summary>
        /// Arc lengths are given in paper units and multiplied by the scale denominator; at 1:50
        /// the minimum and maximum become 250 and 750 drawing units.
        /// </summary>
        private const double MinPaperArcLength = 5.0;
        private const double MaxPaperArcLength = 15.0;
        private const double DefaultScaleDenominator = 50.0;
        /// <summary>
        /// Paper-unit text height and frame padding for the index label, scaled the same way: 5 and
        /// 2 at 1:50 give 250 and 100 drawing units.
        /// </summary>
        private const double IndexTextPaperHeight = 5.0;
        private const double IndexPaddingPaper = 2.0;
        /// <summary>
        /// Only ShapeCircle is tested for anywhere below, so every other shape value takes the
        /// rectangle path.
        /// </summary>
        private const int ShapeRectangle = 0;
        private const int ShapeCircle = 1;
        /// <summary>
        /// Guards _pendingRequest, which the start methods and the document event handlers all read
        /// and replace.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Starts as default options and is replaced only when the dialog returns OK, so cancelling
        /// the dialog keeps the previous settings.
        /// </summary>
        private SmartCloudDialogOptions _lastDialogOptions = new SmartCloudDialogOptions();
        private PendingCloudRequest _pendingRequest;
        /// <summary>
        /// Age after which CleanupStaleRequest discards a request that never reached its final
        /// REVCLOUD, so that a new start is not refused for good.
        /// </summary>
        private static readonly TimeSpan PendingRequestTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// The two phases of a request: waiting for the CIRCLE or RECTANG command to end, then
        /// waiting for the queued REVCLOUD to end.
        /// </summary>
        private enum NativeCloudStage
        {
            WaitingForSeedCommand = 0,
            WaitingForRevCloudCommand = 1
        }

        /// <summary>
        /// Snapshot of one cloud run: the target document, normalized review settings, the stage,
        /// and the entity ids and handles gathered along the way.
        /// </summary>
        private sealed class PendingCloudRequest
        {
            /// <summary>
            /// Kept so the static DetachHandlers can unsubscribe this service's instance handlers
            /// from the document.
            /// </summary>
            public AutoCadSmartCloudService Service { get; set; }

            public Document Document { get; set; }

            public int ShapeType { get; set; }

            public string SeedCommandName { get; set; }

            public NativeCloudStage Stage { get; set; }

            public DateTime CreatedAtUtc { get; set; }

            /// <summary>
            /// Largest handle in the current space before the seed command ran; a seed found by
            /// scanning must have a strictly larger handle.
            /// </summary>
            public long StartEntityHandleValue { get; set; }

            /// <summary>
            /// Lower bound for the fallback search for the converted cloud, taken from the seed's
            /// handle or, if that handle does not parse, from the start handle.
            /// </summary>
            public long SeedEntityHandleValue { get; set; }

            public string SeedEntityHandle { get; set; } = string.Empty;

            public ObjectId LastSeedEntityId { get; set; }

            public ObjectId LastRevCloudEntityId { get; set; }

            public ObjectId FinalCloudEntityId { get; set; }

            public string AnnotationText { get; set; } = "批注文字";

            public string ReviewType { get; set; } = "审核";

            public string ReviewDateText { get; set; } = string.Empty;

            public string Reviewer { get; set; } = string.Empty;

            public double ScaleDenominator { get; set; } = DefaultScaleDenominator;

            public string CloudLayerName { get; set; } = SmartCloudDialogOptions.ResolveCloudLayerName("审核");

            public string AnnotationLayerName { get; set; } = SmartCloudDialogOptions.ResolveAnnotationLayerName("审核");

            public short ColorIndex { get; set; } = SmartCloudDialogOptions.ResolveColorIndex("审核");
        }

        /// <summary>
        /// Shows the options dialog and starts a flow only on OK with a non-null result; the result
        /// is cloned so later edits to the dialog object cannot change the stored settings.
        /// </summary>
        public void StartInteractive()
        {
            using (var dialog = new SmartCloudDialog(_lastDialogOptions))
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || dialog.ResultOptions == null)
                {
                    return;
                }

                _lastDialogOptions = dialog.ResultOptions.Clone();
                BeginNativeCloudFlow(_lastDialogOptions);
            }
        }

        /// <summary>
        /// Starts a rectangle flow from a clone of the last options, so the shape override does not
        /// change what the dialog will show next time.
        /// </summary>
        public void StartRectangleCloud()
        {
            var options = _lastDialogOptions.Clone();
            options.ShapeType = ShapeRectangle;
            BeginNativeCloudFlow(options);
        }

        public void StartCircleCloud()
        {
            var options = _lastDialogOptions.Clone();
            options.ShapeType = ShapeCircle;
            BeginNativeCloudFlow(options);
        }

        /// <summary>
        /// Runs the start sequence: stale cleanup, registration, user message, then the seed
        /// command. The command is sent last so the event handlers are in place before it can raise
        /// events.
        /// </summary>
        private void BeginNativeCloudFlow(SmartCloudDialogOptions options)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var editor = document?.Editor;
            if (document == null || editor == null)
            {
                return;
            }

            // Must run before registration, or a request left over from another document or an
            // expired run would cause RegisterPendingRequest to refuse this one.
            CleanupStaleRequest(document);

            // A null options object is treated as defaults, and the clone keeps later changes to
            // the caller's object out of the request.
            var requestOptions = (options ?? new SmartCloudDialogOptions()).Clone();
            if (!RegisterPendingRequest(document, requestOptions))
            {
                editor.WriteMessage("\n智慧云线当前已有未完成的绘制流程，请先完成或取消后再试。");
                return;
            }

            // The trailing space acts as Enter to the command line. The underscore and dot prefix
            // select the global, undefined-proof command name, which NormalizeCommandName strips
            // again when the command ends.
            string seedCommand = requestOptions.ShapeType == ShapeCircle
                ? "_.CIRCLE "
                : "_.RECTANG ";

            string startMessage = requestOptions.ShapeType == ShapeCircle
                ? "\n已启动圆形云线绘制，请先画圆，后台会自动转换为 CAD 原生云线。"
                : "\n已启动矩形云线绘制，请先画矩形，后台会自动转换为 CAD 原生云线。";

            editor.WriteMessage(startMessage);
            // Sent asynchronously with echo off; the flow continues only through the CommandEnded
            // handler once the user finishes drawing.
            document.SendStringToExecute(seedCommand, true, false, false);
        }

        /// <summary>
        /// Creates the pending request and subscribes the four handlers, or returns false if a
        /// request already exists. Check and assignment share one lock, so two starts cannot both
        /// succeed.
        /// </summary>
        private bool RegisterPendingRequest(Document document, SmartCloudDialogOptions options)
        {
            lock (_syncRoot)
            {
                if (_pendingRequest != null)
                {
                    return false;
                }

                // Blank text fields fall back to defaults, a blank date becomes today's date in
                // yyyy-MM-dd form, and the scale is clamped so 0 or a negative value becomes 1.
                _pendingRequest = new PendingCloudRequest
                {
                    Service = this,
                    Document = document,
                    ShapeType = options.ShapeType,
                    SeedCommandName = options.ShapeType == ShapeCircle ? "CIRCLE" : "RECTANG",
                    Stage = NativeCloudStage.WaitingForSeedCommand,
                    CreatedAtUtc = DateTime.UtcNow,
                    StartEntityHandleValue = GetCurrentSpaceMaxHandleValue(document),
                    AnnotationText = string.IsNullOrWhiteSpace(options.AnnotationText)
                        ? "批注文字"
                        : options.AnnotationText.Trim(),
                    ReviewType = string.IsNullOrWhiteSpace(options.ReviewType)
                        ? "审核"
                        : options.ReviewType.Trim(),
                    ReviewDateText = string.IsNullOrWhiteSpace(options.ReviewDateText)
                        ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : options.ReviewDateText.Trim(),
                    Reviewer = (options.Reviewer ?? string.Empty).Trim(),
                    ScaleDenominator = Math.Max(1.0, options.ScaleDenominator),
                    CloudLayerName = SmartCloudDialogOptions.ResolveCloudLayerName(options.ReviewType),
                    AnnotationLayerName = SmartCloudDialogOptions.ResolveAnnotationLayerName(options.ReviewType),
                    ColorIndex = SmartCloudDialogOptions.ResolveColorIndex(options.ReviewType)
                };

                // Subscribed once per request and removed in DetachHandlers; every path that
                // clears _pendingRequest goes through ResetPendingRequest or DetachHandlers so
                // that no handler is left attached.
                document.CommandEnded += HandleCommandEnded;
                document.CommandCancelled += HandleCommandCancelled;
                document.CommandFailed += HandleCommandFailed;
                document.Database.ObjectAppended += HandleObjectAppended;
                return true;
            }
        }

        /// <summary>
        /// Records candidate ids while commands are drawing. In the seed stage the last appended
        /// entity of the right type wins; in the REVCLOUD stage the last appended polyline with at
        /// least one bulged segment wins.
        /// </summary>
        private void HandleObjectAppended(object sender, ObjectEventArgs e)
        {
            var entity = e?.DBObject as Entity;
            if (entity == null)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_pendingRequest == null)
                {
                    return;
                }

                // A circle flow accepts circles, polylines and ellipses here and a rectangle flow
                // accepts only polylines, so unrelated appended objects are ignored.
                if (_pendingRequest.Stage == NativeCloudStage.WaitingForSeedCommand)
                {
                    if (!IsSupportedSeedEntity(entity, _pendingRequest.ShapeType))
                    {
                        return;
                    }

                    _pendingRequest.LastSeedEntityId = entity.ObjectId;
                    return;
                }

                if (_pendingRequest.Stage == NativeCloudStage.WaitingForRevCloudCommand)
                {
                    var polyline = entity as Polyline;
                    if (polyline == null)
                    {
                        return;
                    }

                    if (!IsLikelyRevCloudPolyline(polyline))
                    {
                        return;
                    }

                    _pendingRequest.LastRevCloudEntityId = entity.ObjectId;
                }
            }
        }

        /// <summary>
        /// Advances the request when the expected command ends. State changes happen under the
        /// lock, while editor messages, the queued REVCLOUD and finalization run after it is
        /// released.
        /// </summary>
        private void HandleCommandEnded(object sender, CommandEventArgs e)
        {
            PendingCloudRequest completedRequest = null;
            PendingCloudRequest seedFlowRequest = null;
            string seedFlowMessage = null;
            var document = sender as Document;

            lock (_syncRoot)
            {
                // Events from other documents are ignored; sender is compared by reference with
                // the document the request was registered for.
                if (_pendingRequest == null || _pendingRequest.Document != document)
                {
                    return;
                }

                string commandName = NormalizeCommandName(e);
                if (_pendingRequest.Stage == NativeCloudStage.WaitingForSeedCommand)
                {
                    if (!IsExpectedSeedCommand(_pendingRequest, commandName))
                    {
                        return;
                    }

                    // If no seed was seen during appending, scans the current space for the
                    // supported entity with the largest handle above the start handle.
                    if (_pendingRequest.LastSeedEntityId == ObjectId.Null)
                    {
                        _pendingRequest.LastSeedEntityId = ResolveSeedEntityFromCurrentSpace(
                            _pendingRequest.Document,
                            _pendingRequest.ShapeType,
                            _pendingRequest.StartEntityHandleValue);
                    }

                    // Without a seed there is nothing to convert, so the request is dropped and
                    // its handlers removed.
                    if (_pendingRequest.LastSeedEntityId == ObjectId.Null)
                    {
                        seedFlowMessage = "\n智慧云线未识别到新绘制的基础图元，流程已取消。";
                        ResetPendingRequest();
                    }
                    else
                    {
                        // The handle string feeds the LISP handent lookup. Its parsed value, for
                        // example hex 2A3 as 675, becomes the lower bound for later cloud
                        // searches.
                        _pendingRequest.SeedEntityHandle = SafeGetHandle(_pendingRequest.LastSeedEntityId);
                        _pendingRequest.SeedEntityHandleValue = TryParseHandleValue(_pendingRequest.SeedEntityHandle, out long handleValue)
                            ? handleValue
                            : _pendingRequest.StartEntityHandleValue;
                        _pendingRequest.Stage = NativeCloudStage.WaitingForRevCloudCommand;
                        seedFlowRequest = _pendingRequest;
                    }
                }
                else if (_pendingRequest.Stage == NativeCloudStage.WaitingForRevCloudCommand
                         && string.Equals(commandName, "REVCLOUD", StringComparison.OrdinalIgnoreCase))
                {
                    completedRequest = _pendingRequest;
                    // Handlers are detached before finalization so that the entities and commands
                    // created while finalizing do not re-enter this flow.
                    DetachHandlers(_pendingRequest);
                    _pendingRequest = null;
                }
            }

            if (!string.IsNullOrWhiteSpace(seedFlowMessage))
            {
                document?.Editor?.WriteMessage(seedFlowMessage);
            }

            if (seedFlowRequest != null)
            {
                // The seed handle and scale are copied out under the lock but sent after it is
                // released, and the request already sits in the REVCLOUD stage.
                QueueNativeRevCloudConversion(
                    seedFlowRequest.Document,
                    seedFlowRequest.SeedEntityHandle,
                    seedFlowRequest.ScaleDenominator);
            }

            if (completedRequest != null)
            {
                FinalizeCloudStable(completedRequest);
            }
        }

        /// <summary>
        /// Any cancelled command in the tracked document, including the seed command or REVCLOUD,
        /// ends the whole flow.
        /// </summary>
        private void HandleCommandCancelled(object sender, CommandEventArgs e)
        {
            CancelPendingRequest(sender as Document);
        }

        private void HandleCommandFailed(object sender, CommandEventArgs e)
        {
            CancelPendingRequest(sender as Document);
        }

        /// <summary>
        /// Drops the request only if it belongs to the given document; a null document matches only
        /// a request whose document is also null.
        /// </summary>
        private void CancelPendingRequest(Document document)
        {
            lock (_syncRoot)
            {
                if (_pendingRequest == null || _pendingRequest.Document != document)
                {
                    return;
                }

                ResetPendingRequest();
            }
        }

        /// <summary>
        /// Called at each start: keeps the existing request only if it is younger than the timeout
        /// and belongs to the current document, and otherwise detaches and clears it.
        /// </summary>
        private void CleanupStaleRequest(Document currentDocument)
        {
            lock (_syncRoot)
            {
                if (_pendingRequest == null)
                {
                    return;
                }

                bool isExpired = DateTime.UtcNow - _pendingRequest.CreatedAtUtc > PendingRequestTimeout;
                bool isDifferentDocument = _pendingRequest.Document == null || _pendingRequest.Document != currentDocument;
                if (!isExpired && !isDifferentDocument)
                {
                    return;
                }

                ResetPendingRequest();
            }
        }

        /// <summary>
        /// Must be called while holding _syncRoot; every caller here does so.
        /// </summary>
        private void ResetPendingRequest()
        {
            if (_pendingRequest == null)
            {
                return;
            }

            DetachHandlers(_pendingRequest);
            _pendingRequest = null;
        }

        private static void FinalizeCloud(PendingCloudRequest request)
        {
            if (request?.Document?.Editor == null)
            {
                return;
            }

            ObjectId cloudId = request.LastRevCloudEntityId != ObjectId.Null
                ? request.LastRevCloudEntityId
                : ResolveRevCloudEntityFromCurrentSpace(
                    request.Document,
                    request.SeedEntityHandleValue);
            if (cloudId == ObjectId.Null)
            {
                cloudId = request.LastSeedEntityId;
            }
            if (cloudId == ObjectId.Null)
            {
                request.Document.Editor.WriteMessage("\n智慧云线转换失败：未识别到转换后的云线对象。");
                return;
            }

            try
            {
                using (request.Document.LockDocument())
                using (var transaction = request.Document.Database.TransactionManager.StartTransaction())
                {
                    var entity = transaction.GetObject(cloudId, OpenMode.ForWrite, false) as Entity;
                    if (entity == null || entity.IsErased)
                    {
                        request.Document.Editor.WriteMessage("\n智慧云线转换失败：转换后的云线对象已失效。");
                        transaction.Abort();
                        return;
                    }

                    entity.ColorIndex = 1;
                    transaction.Commit();
                }

                request.Document.Editor.WriteMessage("\n智慧云线已转换为 AutoCAD 原生 REVCLOUD 云线。");
            }
            catch
            {
                request.Document.Editor.WriteMessage("\n智慧云线转换失败：写入转换结果时发生异常。");
            }
        }

        /// <summary>
        /// Runs after REVCLOUD ends. It picks the converted cloud, erases the separate seed if
        /// there is one, applies layer, colour and lineweight in a single transaction, and only
        /// after commit offers the index label. Any exception is reported as a conversion failure.
        /// </summary>
        private static void FinalizeCloudStable(PendingCloudRequest request)
        {
            if (request?.Document?.Editor == null)
            {
                return;
            }

            try
            {
                // The document is locked explicitly because this runs from an event handler rather
                // than from a command with its own document lock.
                using (request.Document.LockDocument())
                using (var transaction = request.Document.Database.TransactionManager.StartTransaction())
                {
                    var entity = ResolveFinalCloudEntity(transaction, request);
                    if (entity == null || entity.IsErased)
                    {
                        request.Document.Editor.WriteMessage("\n智慧云线转换失败：未识别到转换后的云线对象。");
                        transaction.Abort();
                        return;
                    }

                    // Skipped when the cloud is the seed entity itself, so a shape converted in
                    // place is not erased.
                    EraseSeedEntityIfNeeded(transaction, request.LastSeedEntityId, entity.ObjectId);
                    ApplyCloudStyle(transaction, request.Document.Database, entity, request);
                    request.FinalCloudEntityId = entity.ObjectId;
                    transaction.Commit();
                }

                // Runs after the cloud transaction has committed, so declining or failing the
                // label leaves the styled cloud in place.
                TryCreateIndexAnnotation(request);
                request.Document.Editor.WriteMessage("\n智慧云线已转换为 AutoCAD 原生 REVCLOUD 云线。");
            }
            catch
            {
                request.Document.Editor.WriteMessage("\n智慧云线转换失败：写入转换结果时发生异常。");
            }
        }

        /// <summary>
        /// Asks for a label position; Enter or cancel gives a non-OK status and skips the label.
        /// Otherwise it creates the annotation layer if needed, adds a framed multileader pointing
        /// at the cloud, and groups the leader with the cloud.
        /// </summary>
        private static void TryCreateIndexAnnotation(PendingCloudRequest request)
        {
            if (request?.Document?.Editor == null || request.FinalCloudEntityId == ObjectId.Null)
            {
                return;
            }

            var editor = request.Document.Editor;
            var pointRes = editor.GetPoint("\n请指定智慧云线索引框位置，回车跳过:");
            if (pointRes.Status != PromptStatus.OK)
            {
                return;
            }

            try
            {
                using (request.Document.LockDocument())
                using (var transaction = request.Document.Database.TransactionManager.StartTransaction())
                {
                    // The cloud is reopened by id because the entity from the finalize transaction
                    // cannot be used after that transaction ended.
                    var cloudEntity = transaction.GetObject(request.FinalCloudEntityId, OpenMode.ForRead, false) as Entity;
                    if (cloudEntity == null || cloudEntity.IsErased)
                    {
                        transaction.Abort();
                        return;
                    }

                    var currentSpace = transaction.GetObject(request.Document.Database.CurrentSpaceId, OpenMode.ForWrite, false) as BlockTableRecord;
                    if (currentSpace == null)
                    {
                        transaction.Abort();
                        return;
                    }

                    EnsureLayer(transaction, request.Document.Database, request.AnnotationLayerName, request.ColorIndex);
                    var annotationIds = CreateAnnotationEntities(currentSpace, transaction, cloudEntity, pointRes.Value, request.FinalCloudEntityId, request);
                    CreateCloudGroup(transaction, request.Document.Database, annotationIds);
                    transaction.Commit();
                }
            }
            catch
            {
                editor.WriteMessage("\n智慧云线索引框生成失败，云线本体已保留。");
            }
        }

        /// <summary>
        /// Builds and appends one multileader whose text frame is centred on the picked point and
        /// whose leader runs from the cloud's edge. Returns the cloud id followed by the leader id
        /// for grouping.
        /// </summary>
        private static ObjectIdCollection CreateAnnotationEntities(
            BlockTableRecord space,
            Transaction transaction,
            Entity cloudEntity,
            Point3d indexCenter,
            ObjectId cloudId,
            PendingCloudRequest request)
        {
            var ids = new ObjectIdCollection();
            ids.Add(cloudId);

            Extents3d extents;
            try
            {
                // GeometricExtents can throw for some entities; the fallback is a zero-size box at
                // the picked point, which puts the anchor on that point.
                extents = cloudEntity.GeometricExtents;
            }
            catch
            {
                extents = new Extents3d(indexCenter, indexCenter);
            }

            double scaleDenominator = Math.Max(1.0, request?.ScaleDenominator ?? DefaultScaleDenominator);
            // Sizes are in drawing units. At 1:50 with a 4-character first line and a 12-character
            // second line: text 250, padding 100, width max(600, 12*250*0.95+200) = 3050, height
            // max(400, 250*2*1.25+200) = 825.
            double textHeight = Math.Max(1.0, IndexTextPaperHeight * scaleDenominator);
            double paddingPaper = Math.Max(1.0, IndexPaddingPaper * scaleDenominator);
            string primaryText = string.IsNullOrWhiteSpace(request?.AnnotationText)
                ? "批注文字"
                : request.AnnotationText.Trim();
            string secondaryText = BuildSecondaryAnnotationText(request);
            string combinedText = string.IsNullOrWhiteSpace(secondaryText)
                ? primaryText
                : primaryText + "\\P" + secondaryText;
            int lineCount = string.IsNullOrWhiteSpace(secondaryText) ? 1 : 2;
            int maxChars = Math.Max(primaryText.Length, secondaryText.Length);
            double frameWidth = Math.Max(12.0 * scaleDenominator, (maxChars * textHeight * 0.95) + (paddingPaper * 2.0));
            double frameHeight = Math.Max(8.0 * scaleDenominator, (textHeight * lineCount * 1.25) + (paddingPaper * 2.0));

            Point3d cloudAnchor = ResolveCloudAnchor(extents, indexCenter);
            // Side test against the cloud's horizontal centre. The leader's last vertex is put
            // half a frame width right of the picked point when the point is at or right of that
            // centre, and left of it otherwise.
            bool indexOnRight = indexCenter.X >= (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
            var indexAnchor = new Point3d(indexCenter.X + (indexOnRight ? frameWidth / 2.0 : -frameWidth / 2.0), indexCenter.Y, 0.0);

            var mtext = new MText
            {
                Contents = combinedText,
                TextHeight = textHeight,
                Attachment = AttachmentPoint.MiddleCenter,
                Width = Math.Max(1.0, frameWidth - (paddingPaper * 2.0)),
                Location = new Point3d(indexCenter.X, indexCenter.Y, 0.0)
            };

            var mleader = new MLeader
            {
                Layer = request.AnnotationLayerName,
                ContentType = ContentType.MTextContent,
                MText = mtext,
                TextLocation = new Point3d(indexCenter.X, indexCenter.Y, 0.0),
                TextHeight = textHeight,
                EnableFrameText = true,
                EnableLanding = true,
                EnableDogleg = false,
                LandingGap = 0.0,
                ArrowSize = 0.0
            };

            // Layer and colors are set after SetDatabaseDefaults so that the defaults do not override them.
            mleader.SetDatabaseDefaults();
            // The layer and colours are set again after SetDatabaseDefaults, which would otherwise
            // reset them to the drawing's current values.
            mleader.Layer = request.AnnotationLayerName;
            mleader.ColorIndex = (int)request.ColorIndex;
            mleader.LeaderLineColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, request.ColorIndex);
            mleader.TextColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, request.ColorIndex);

            // One leader with one line from the cloud anchor to the frame side; the leader must be
            // added before its line and vertices.
            int leaderIndex = mleader.AddLeader();
            int leaderLineIndex = mleader.AddLeaderLine(leaderIndex);
            mleader.AddFirstVertex(leaderLineIndex, cloudAnchor);
            mleader.AddLastVertex(leaderLineIndex, indexAnchor);

            // The new object becomes database-resident here; its ObjectId is valid only after
            // AppendEntity.
            space.AppendEntity(mleader);
            transaction.AddNewlyCreatedDBObject(mleader, true);
            ids.Add(mleader.ObjectId);
            return ids;
        }

        /// <summary>
        /// Joins date and reviewer with two spaces when both are present, returns whichever one is
        /// present otherwise, and returns an empty string when both are blank, which makes the
        /// label a single line.
        /// </summary>
        private static string BuildSecondaryAnnotationText(PendingCloudRequest request)
        {
            if (request == null)
            {
                return string.Empty;
            }

            string reviewDate = string.IsNullOrWhiteSpace(request.ReviewDateText) ? string.Empty : request.ReviewDateText.Trim();
            string reviewer = string.IsNullOrWhiteSpace(request.Reviewer) ? string.Empty : request.Reviewer.Trim();
            if (!string.IsNullOrWhiteSpace(reviewDate) && !string.IsNullOrWhiteSpace(reviewer))
            {
                return reviewDate + "  " + reviewer;
            }

            return reviewDate + reviewer;
        }

        /// <summary>
        /// Picks the point on the cloud's bounding box facing the label. With box (0,0)-(100,50)
        /// and label at (200,30), dx 150 beats dy 5, giving (100,30); with the label at (60,200),
        /// dy 175 beats dx 10, giving (60,50).
        /// </summary>
        private static Point3d ResolveCloudAnchor(Extents3d extents, Point3d indexCenter)
        {
            double cloudCenterX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
            double cloudCenterY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
            double anchorX = indexCenter.X < cloudCenterX ? extents.MinPoint.X : extents.MaxPoint.X;
            // The Y value is clamped into the box so the anchor stays on the left or right edge
            // even when the label is above or below.
            double anchorY = Math.Max(extents.MinPoint.Y, Math.Min(extents.MaxPoint.Y, indexCenter.Y));

            if (Math.Abs(indexCenter.Y - cloudCenterY) > Math.Abs(indexCenter.X - cloudCenterX))
            {
                anchorX = Math.Max(extents.MinPoint.X, Math.Min(extents.MaxPoint.X, indexCenter.X));
                anchorY = indexCenter.Y < cloudCenterY ? extents.MinPoint.Y : extents.MaxPoint.Y;
            }

            return new Point3d(anchorX, anchorY, 0.0);
        }

        /// <summary>
        /// Creates the layer with the given colour only if it is missing; an existing layer keeps
        /// its own colour. The table is upgraded to write only when a record must be added.
        /// </summary>
        private static void EnsureLayer(Transaction transaction, Database database, string layerName, short colorIndex)
        {
            var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead, false) as LayerTable;
            if (layerTable == null || layerTable.Has(layerName))
            {
                return;
            }

            layerTable.UpgradeOpen();
            var record = new LayerTableRecord
            {
                Name = layerName,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
            };
            layerTable.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Groups the cloud and its leader under a unique timestamped key so they select together.
        /// Any failure is swallowed, so missing grouping never undoes the committed annotation.
        /// </summary>
        private static void CreateCloudGroup(Transaction transaction, Database database, ObjectIdCollection ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            try
            {
                var groupDictionary = transaction.GetObject(database.GroupDictionaryId, OpenMode.ForWrite, false) as DBDictionary;
                if (groupDictionary == null)
                {
                    return;
                }

                string name = "BRIBEVO_CLOUD_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                var group = new Group("智慧云线", true);
                // The group must be added to the dictionary and transaction before Append, which
                // needs a database-resident group.
                groupDictionary.SetAt(name, group);
                transaction.AddNewlyCreatedDBObject(group, true);
                group.Append(ids);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the cloud to the review-type layer with its colour and by-layer lineweight.
        /// Polylines also get a zero constant width, so REVCLOUD's own width does not carry over.
        /// </summary>
        private static void ApplyCloudStyle(Transaction transaction, Database database, Entity entity, PendingCloudRequest request)
        {
            if (entity == null || entity.IsErased)
            {
                return;
            }

            EnsureLayer(transaction, database, request.CloudLayerName, request.ColorIndex);
            entity.Layer = request.CloudLayerName;
            entity.ColorIndex = request.ColorIndex;
            entity.LineWeight = LineWeight.ByLayer;

            var polyline = entity as Polyline;
            if (polyline == null)
            {
                return;
            }

            polyline.ConstantWidth = 0.0;
        }

        /// <summary>
        /// Converts the seed through LISP, since REVCLOUD's object option needs an entity
        /// selection. handent resolves the handle, and if it no longer resolves, a message is
        /// printed instead of running the command.
        /// </summary>
        private static void QueueNativeRevCloudConversion(Document document, string seedHandle, double scaleDenominator)
        {
            if (document == null || string.IsNullOrWhiteSpace(seedHandle))
            {
                return;
            }

            // Escapes backslashes and quotes so the handle cannot end the LISP string literal
            // early.
            string escapedHandle = EscapeLispString(seedHandle);
            string arcLengthText = FormatLispNumber(GetArcLength(scaleDenominator, MinPaperArcLength));
            string maxArcLengthText = FormatLispNumber(GetArcLength(scaleDenominator, MaxPaperArcLength));
            // The arguments pass the minimum and maximum arc lengths, Normal style and the seed
            // object, then answer REVCLOUD's last prompt with No; at 1:50 the numbers are 250 and
            // 750.
            string command = string.Format(
                CultureInfo.InvariantCulture,
                "(vl-load-com) (if (setq bribevoCloudObj (handent \"{2}\")) (progn (command \"_.REVCLOUD\" \"_Arc\" {0} {1} \"_Style\" \"_Normal\" \"_Object\" bribevoCloudObj \"_No\") (princ)) (prompt \"\\n智慧云线源对象已失效，转换取消。\")) ",
                arcLengthText,
                maxArcLengthText,
                escapedHandle);

            // The newline submits the LISP expression; its REVCLOUD later raises CommandEnded and
            // completes the flow.
            document.SendStringToExecute(command + "\n", true, false, false);
        }

        /// <summary>
        /// Scales below 1 are clamped: a scale of 0 with a 5-unit paper arc gives 5, not 0.
        /// </summary>
        private static double GetArcLength(double scaleDenominator, double paperArcLength)
        {
            return Math.Max(1.0, scaleDenominator) * paperArcLength;
        }

        /// <summary>
        /// Up to three decimals with a dot separator whatever the user's culture, so 12.5 becomes
        /// 12.5 and 250.0 becomes 250 in the LISP text.
        /// </summary>
        private static string FormatLispNumber(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool IsSupportedSeedEntity(Entity entity, int shapeType)
        {
            if (entity == null)
            {
                return false;
            }

            if (shapeType == ShapeCircle)
            {
                return entity is Circle || entity is Polyline || entity is Ellipse;
            }

            return entity is Polyline;
        }

        /// <summary>
        /// A polyline counts as a revision cloud only if it is not erased, has at least three
        /// vertices and has at least one segment whose bulge exceeds 1e-6; a plain rectangle fails
        /// the test.
        /// </summary>
        private static bool IsLikelyRevCloudPolyline(Polyline polyline)
        {
            if (polyline == null || polyline.IsErased || polyline.NumberOfVertices < 3)
            {
                return false;
            }

            for (int index = 0; index < polyline.NumberOfVertices; index++)
            {
                if (Math.Abs(polyline.GetBulgeAt(index)) > 0.000001)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fallback seed finder: returns the supported entity with the largest handle strictly
        /// above minimumHandleValue, or Null if none exists or reading fails.
        /// </summary>
        private static ObjectId ResolveSeedEntityFromCurrentSpace(Document document, int shapeType, long minimumHandleValue)
        {
            if (document?.Database == null)
            {
                return ObjectId.Null;
            }

            try
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var currentSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false) as BlockTableRecord;
                    if (currentSpace == null)
                    {
                        return ObjectId.Null;
                    }

                    ObjectId bestId = ObjectId.Null;
                    long bestHandle = minimumHandleValue;
                    foreach (ObjectId id in currentSpace)
                    {
                        var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                        if (entity == null || entity.IsErased || !IsSupportedSeedEntity(entity, shapeType))
                        {
                            continue;
                        }

                        // Handles that do not parse get long.MinValue, which can never beat the
                        // starting best value, so such entities are skipped.
                        if (!TryParseHandleValue(entity.ObjectId.Handle.ToString(), out long handleValue))
                        {
                            handleValue = long.MinValue;
                        }

                        if (handleValue > bestHandle)
                        {
                            bestHandle = handleValue;
                            bestId = entity.ObjectId;
                        }
                    }

                    return bestId;
                }
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Same scan as the seed finder, but for the newest bulged polyline above the seed's
        /// handle; the erased check happens inside IsLikelyRevCloudPolyline.
        /// </summary>
        private static ObjectId ResolveRevCloudEntityFromCurrentSpace(Document document, long minimumHandleValue)
        {
            if (document?.Database == null)
            {
                return ObjectId.Null;
            }

            try
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var currentSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false) as BlockTableRecord;
                    if (currentSpace == null)
                    {
                        return ObjectId.Null;
                    }

                    ObjectId bestId = ObjectId.Null;
                    long bestHandle = minimumHandleValue;
                    foreach (ObjectId id in currentSpace)
                    {
                        var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
                        var polyline = entity as Polyline;
                        if (!IsLikelyRevCloudPolyline(polyline))
                        {
                            continue;
                        }

                        if (!TryParseHandleValue(entity.ObjectId.Handle.ToString(), out long handleValue))
                        {
                            handleValue = long.MinValue;
                        }

                        if (handleValue > bestHandle)
                        {
                            bestHandle = handleValue;
                            bestId = entity.ObjectId;
                        }
                    }

                    return bestId;
                }
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Returns the largest parsable handle in the current space, or long.MinValue when the
        /// space is empty or unreadable, so that any later entity counts as new.
        /// </summary>
        private static long GetCurrentSpaceMaxHandleValue(Document document)
        {
            if (document?.Database == null)
            {
                return long.MinValue;
            }

            try
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var currentSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false) as BlockTableRecord;
                    if (currentSpace == null)
                    {
                        return long.MinValue;
                    }

                    long maxHandle = long.MinValue;
                    foreach (ObjectId id in currentSpace)
                    {
                        long handleValue;
                        if (!TryParseHandleValue(id.Handle.ToString(), out handleValue))
                        {
                            continue;
                        }

                        if (handleValue > maxHandle)
                        {
                            maxHandle = handleValue;
                        }
                    }

                    return maxHandle;
                }
            }
            catch
            {
                return long.MinValue;
            }
        }

        private static string EscapeLispString(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Handles are hexadecimal strings, so "2A3" parses as 675; null is read as an empty
        /// string, which fails to parse.
        /// </summary>
        private static bool TryParseHandleValue(string handle, out long value)
        {
            return long.TryParse(handle ?? string.Empty, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns an empty string for a null id or when reading the handle throws; an empty handle
        /// later stops QueueNativeRevCloudConversion.
        /// </summary>
        private static string SafeGetHandle(ObjectId objectId)
        {
            try
            {
                return objectId.IsNull ? string.Empty : objectId.Handle.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A circle flow accepts only CIRCLE. A rectangle flow accepts RECTANG or RECTANGLE, since
        /// either global name can be reported.
        /// </summary>
        private static bool IsExpectedSeedCommand(PendingCloudRequest request, string commandName)
        {
            if (request == null)
            {
                return false;
            }

            if (request.ShapeType == ShapeCircle)
            {
                return string.Equals(commandName, "CIRCLE", StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(commandName, "RECTANG", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(commandName, "RECTANGLE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries three sources in order: the last bulged polyline appended during REVCLOUD, then
        /// the seed id itself (which passes only if it now carries bulges, as when converted in
        /// place), then a scan above the seed handle. Each one must pass the revision-cloud test.
        /// </summary>
        private static Entity ResolveFinalCloudEntity(Transaction transaction, PendingCloudRequest request)
        {
            if (transaction == null || request == null)
            {
                return null;
            }

            Entity cloudEntity = TryOpenValidCloudEntity(transaction, request.LastRevCloudEntityId);
            if (cloudEntity != null)
            {
                return cloudEntity;
            }

            cloudEntity = TryOpenValidCloudEntity(transaction, request.LastSeedEntityId);
            if (cloudEntity != null)
            {
                return cloudEntity;
            }

            ObjectId fallbackId = ResolveRevCloudEntityFromCurrentSpace(
                request.Document,
                request.SeedEntityHandleValue);
            return TryOpenValidCloudEntity(transaction, fallbackId);
        }

        /// <summary>
        /// Opens the entity for write because the caller restyles it in the same transaction; an id
        /// that fails to open, an erased entity or a non-cloud shape yields null.
        /// </summary>
        private static Entity TryOpenValidCloudEntity(Transaction transaction, ObjectId objectId)
        {
            if (transaction == null || objectId == ObjectId.Null)
            {
                return null;
            }

            Entity entity;
            try
            {
                entity = transaction.GetObject(objectId, OpenMode.ForWrite, false) as Entity;
            }
            catch
            {
                return null;
            }

            if (entity == null || entity.IsErased)
            {
                return null;
            }

            var polyline = entity as Polyline;
            return IsLikelyRevCloudPolyline(polyline) ? entity : null;
        }

        /// <summary>
        /// Erases the drawn seed shape once a separate cloud exists; an equal id means the cloud
        /// replaced the seed in place, and an id that fails to open is skipped.
        /// </summary>
        private static void EraseSeedEntityIfNeeded(Transaction transaction, ObjectId seedId, ObjectId cloudId)
        {
            if (transaction == null || seedId == ObjectId.Null || seedId == cloudId)
            {
                return;
            }

            Entity seedEntity;
            try
            {
                seedEntity = transaction.GetObject(seedId, OpenMode.ForWrite, false) as Entity;
            }
            catch
            {
                return;
            }

            if (seedEntity != null && !seedEntity.IsErased)
            {
                seedEntity.Erase();
            }
        }

        /// <summary>
        /// Static so it can detach from the request's own document and service; exceptions from a
        /// closing document or database are ignored.
        /// </summary>
        private static void DetachHandlers(PendingCloudRequest request)
        {
            if (request?.Document == null)
            {
                return;
            }

            try
            {
                request.Document.CommandEnded -= request.Service.HandleCommandEnded;
                request.Document.CommandCancelled -= request.Service.HandleCommandCancelled;
                request.Document.CommandFailed -= request.Service.HandleCommandFailed;
                request.Document.Database.ObjectAppended -= request.Service.HandleObjectAppended;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reduces names like "_.RECTANG" or " rectang" to "RECTANG" so the comparisons above are
        /// simple equality checks.
        /// </summary>
        private static string NormalizeCommandName(CommandEventArgs e)
        {
            return (e?.GlobalCommandName ?? string.Empty)
                .Trim()
                .TrimStart('_', '.')
                .ToUpperInvariant();
        }
    }
}
