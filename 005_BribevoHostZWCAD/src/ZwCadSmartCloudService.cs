/*
 * Runs a revision-cloud workflow in ZWCAD in two stages: it sends a CIRCLE or RECTANG command so
 * the user draws a seed shape, and it then sends an AutoLISP REVCLOUD call that turns that seed
 * into a native cloud. One pending request object holds the chosen options and the tracked entity
 * ids. Document and database event handlers move that request through its stages. The start
 * methods and the handlers share the request under a single lock, and the handlers stay attached
 * only while a request exists. After REVCLOUD ends, the cloud is styled, the leftover seed is
 * erased, and the user may place a framed leader annotation that is grouped with the cloud.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Bribevo.Core.Ui;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// Allows at most one drawing flow at a time across all documents. The public start methods
    /// only queue commands, and the rest of the flow happens in event callbacks that ZWCAD raises
    /// as those commands end.
    /// </summary>
    internal sealed class ZwCadSmartCloudService
    {
        /// <summary>
        /// The stage decides which appended entities are recorded and which ended command moves the
        /// flow forward. Stages advance only from seed to REVCLOUD, and a request is discarded
        /// rather than moved back.
        /// </summary>
        private enum NativeCloudStage
        {
            WaitingForSeedCommand,
            WaitingForRevCloudCommand
        }

        /// <summary>
        /// Holds a snapshot of the options and the ids the flow tracks. RegisterPendingRequest
        /// overwrites every initializer default with normalized values. Service is stored so that
        /// the static DetachHandlers can remove this instance's handlers.
        /// </summary>
        private sealed class PendingCloudRequest
        {
            public ZwCadSmartCloudService Service { get; set; }
            public Document Document { get; set; }
            public int ShapeType { get; set; }
            public string SeedCommandName { get; set; }
            public NativeCloudStage Stage { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            /// <summary>
            /// Largest handle in the current space before the seed command runs, or long.MinValue
            /// if it could not be read. The fallback seed scan accepts only entities above it.
            /// </summary>
            public long StartEntityHandleValue { get; set; }
            /// <summary>
            /// Handle of the seed as a number, used as the lower bound when scanning for a cloud
            /// that the event handler missed.
            /// </summary>
            public long SeedEntityHandleValue { get; set; }
            /// <summary>
            /// Each of these ids stays ObjectId.Null until found. The two Last ids are overwritten
            /// by every later matching append, so the most recent match wins.
            /// </summary>
            public ObjectId LastSeedEntityId { get; set; }
            public ObjectId LastRevCloudEntityId { get; set; }
            public ObjectId FinalCloudEntityId { get; set; }
            public string SeedEntityHandle { get; set; } = string.Empty;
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
        /// The timeout is checked only when a new flow starts, in CleanupStaleRequest. No timer
        /// ends an abandoned request on its own.
        /// </summary>
        private static readonly TimeSpan PendingRequestTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Arc lengths are given in paper units and multiplied by the scale denominator. At the
        /// default scale of 50, REVCLOUD gets a minimum of 250 and a maximum of 750 drawing units.
        /// </summary>
        private const double MinPaperArcLength = 5.0;
        private const double MaxPaperArcLength = 15.0;
        private const double DefaultScaleDenominator = 50.0;
        /// <summary>
        /// Index text is 5 paper units high with 2 units of padding. At scale 50 that gives a
        /// height of 250 and padding of 100.
        /// </summary>
        private const double IndexTextPaperHeight = 5.0;
        private const double IndexPaddingPaper = 2.0;

        /// <summary>
        /// Guards _pendingRequest, because it is read and replaced both by the start methods and by
        /// ZWCAD event callbacks.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Remembers the last confirmed dialog settings so that the quick rectangle and circle
        /// commands reuse them without showing the dialog.
        /// </summary>
        private SmartCloudDialogOptions _lastDialogOptions = new SmartCloudDialogOptions();
        /// <summary>
        /// Null when idle. While it is non-null, the four event handlers are attached to its
        /// document and database.
        /// </summary>
        private PendingCloudRequest _pendingRequest;

        /// <summary>
        /// Nothing starts if the dialog is dismissed or returns no options. Otherwise the confirmed
        /// options are kept and used.
        /// </summary>
        public void StartInteractive()
        {
            using (var dialog = new SmartCloudDialog(_lastDialogOptions))
            {
                if (dialog.ShowDialog() != DialogResult.OK || dialog.ResultOptions == null)
                {
                    return;
                }

                // Remembered before the flow starts, so the settings persist even if registration
                // is later refused.
                _lastDialogOptions = dialog.ResultOptions.Clone();
                BeginNativeCloudFlow(_lastDialogOptions);
            }
        }

        /// <summary>
        /// Uses the remembered settings with only the shape forced. The same applies to
        /// StartCircleCloud below.
        /// </summary>
        public void StartRectangleCloud()
        {
            var options = _lastDialogOptions.Clone();
            options.ShapeType = SmartCloudDialogOptions.ShapeTypeRectangle;
            BeginNativeCloudFlow(options);
        }

        public void StartCircleCloud()
        {
            var options = _lastDialogOptions.Clone();
            options.ShapeType = SmartCloudDialogOptions.ShapeTypeCircle;
            BeginNativeCloudFlow(options);
        }

        /// <summary>
        /// Sets up the request and queues the seed command. From here on the flow continues in
        /// HandleCommandEnded and HandleObjectAppended.
        /// </summary>
        private void BeginNativeCloudFlow(SmartCloudDialogOptions options)
        {
            var document = ZwSoft.ZwCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            var editor = document?.Editor;
            if (document == null || editor == null)
            {
                return;
            }

            // Cleanup runs first so that a timed-out request, or one tied to a different document,
            // does not block this new one.
            CleanupStaleRequest(document);

            var resolvedOptions = (options ?? new SmartCloudDialogOptions()).Clone();
            // Registration fails only when a request is still pending after cleanup. In that case
            // the user is told and nothing is sent.
            if (!RegisterPendingRequest(document, resolvedOptions))
            {
                editor.WriteMessage("\n智慧云线当前已有未完成的绘制流程，请先完成或取消后再试。");
                return;
            }

            // Any shape type other than circle falls back to the rectangle command.
            var command = resolvedOptions.ShapeType == SmartCloudDialogOptions.ShapeTypeCircle
                ? "_.CIRCLE "
                : "_.RECTANG ";

            var startMessage = resolvedOptions.ShapeType == SmartCloudDialogOptions.ShapeTypeCircle
                ? "\n已启动圆形云线绘制，请先画圆，后台会自动转换为 CAD 原生云线。"
                : "\n已启动矩形云线绘制，请先画矩形，后台会自动转换为 CAD 原生云线。";

            editor.WriteMessage(startMessage);
            // The trailing space in the command string acts as Enter. The call only queues the
            // command, and handlers are attached before this so the seed's append is observed.
            document.SendStringToExecute(command, true, false, false);
        }

        /// <summary>
        /// Returns false without changing anything if a request already exists. Otherwise it stores
        /// a normalized request and attaches all four handlers, all while holding the lock.
        /// </summary>
        private bool RegisterPendingRequest(Document document, SmartCloudDialogOptions options)
        {
            lock (_syncRoot)
            {
                if (_pendingRequest != null)
                {
                    return false;
                }

                // Blank text falls back to defaults, a blank date becomes today as yyyy-MM-dd, and
                // the scale is kept at 1 or above, so 0 or -10 becomes 1. Layers and colour are
                // resolved from the review type exactly as it appears in the options.
                _pendingRequest = new PendingCloudRequest
                {
                    Service = this,
                    Document = document,
                    ShapeType = options.ShapeType,
                    SeedCommandName = options.ShapeType == SmartCloudDialogOptions.ShapeTypeCircle ? "CIRCLE" : "RECTANG",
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

                // Each subscription here has a matching removal in DetachHandlers. Any path that
                // clears _pendingRequest must go through DetachHandlers, or stale handlers would
                // stay attached.
                document.CommandEnded += HandleCommandEnded;
                document.CommandCancelled += HandleCommandCancelled;
                document.CommandFailed += HandleCommandFailed;
                document.Database.ObjectAppended += HandleObjectAppended;
                return true;
            }
        }

        /// <summary>
        /// Records the newest fitting entity for the current stage. It does not advance the stage;
        /// only HandleCommandEnded does that.
        /// </summary>
        private void HandleObjectAppended(object sender, ObjectEventArgs e)
        {
            if (e?.DBObject is not Entity entity)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_pendingRequest == null)
                {
                    return;
                }

                if (_pendingRequest.Stage == NativeCloudStage.WaitingForSeedCommand)
                {
                    // For a circle flow, polylines and ellipses also count as seeds, not just
                    // circles. For a rectangle flow, only polylines count.
                    if (IsSupportedSeedEntity(entity, _pendingRequest.ShapeType))
                    {
                        _pendingRequest.LastSeedEntityId = entity.ObjectId;
                        return;
                    }
                }
                else if (_pendingRequest.Stage == NativeCloudStage.WaitingForRevCloudCommand)
                {
                    // During the REVCLOUD stage, only polylines with at least one arc segment are
                    // taken as the resulting cloud.
                    if (entity is Polyline polyline && IsLikelyRevCloudPolyline(polyline))
                    {
                        _pendingRequest.LastRevCloudEntityId = entity.ObjectId;
                    }
                }
            }
        }

        /// <summary>
        /// Decisions are made under the lock, and messages, the queued LISP call and finalization
        /// run after it is released. Finalization prompts the user for a point, and that should not
        /// happen while the lock is held.
        /// </summary>
        private void HandleCommandEnded(object sender, CommandEventArgs e)
        {
            PendingCloudRequest finalizedRequest = null;
            PendingCloudRequest startedConversionRequest = null;
            string failureMessage = null;
            var document = sender as Document;
            lock (_syncRoot)
            {
                // Commands ending in other documents are ignored.
                if (_pendingRequest == null || !ReferenceEquals(_pendingRequest.Document, document))
                {
                    return;
                }

                var commandName = NormalizeCommandName(e);
                if (_pendingRequest.Stage == NativeCloudStage.WaitingForSeedCommand)
                {
                    // Other commands that end during the seed stage leave the request untouched,
                    // so the flow keeps waiting for the drawing command.
                    if (!IsExpectedSeedCommand(_pendingRequest, commandName))
                    {
                        return;
                    }

                    // Falls back to scanning the current space when no append event was recorded,
                    // taking the newest supported entity above the starting handle.
                    if (_pendingRequest.LastSeedEntityId == ObjectId.Null)
                    {
                        _pendingRequest.LastSeedEntityId = ResolveSeedEntityFromCurrentSpace(
                            _pendingRequest.Document,
                            _pendingRequest.ShapeType,
                            _pendingRequest.StartEntityHandleValue);
                    }

                    if (_pendingRequest.LastSeedEntityId == ObjectId.Null)
                    {
                        failureMessage = "\n智慧云线未识别到新绘制的基础图元，流程已取消。";
                        // Clears the request while still holding the lock. The failure message is
                        // written after the lock is released.
                        ResetPendingRequest();
                    }
                    else
                    {
                        // The handle string feeds the LISP handent call. If the handle cannot be
                        // parsed, the starting handle value becomes the lower bound for the later
                        // cloud scan.
                        _pendingRequest.SeedEntityHandle = SafeGetHandle(_pendingRequest.LastSeedEntityId);
                        _pendingRequest.SeedEntityHandleValue = TryParseHandleValue(
                            _pendingRequest.SeedEntityHandle,
                            out var seedHandleValue)
                            ? seedHandleValue
                            : _pendingRequest.StartEntityHandleValue;
                        // The stage moves forward before the conversion is queued, so polylines
                        // appended by REVCLOUD are recorded as cloud candidates.
                        _pendingRequest.Stage = NativeCloudStage.WaitingForRevCloudCommand;
                        startedConversionRequest = _pendingRequest;
                    }
                }
                else if (_pendingRequest.Stage == NativeCloudStage.WaitingForRevCloudCommand
                    && string.Equals(commandName, "REVCLOUD", StringComparison.OrdinalIgnoreCase))
                {
                    // Handlers are detached and the request cleared before finalization. The
                    // leader added later is therefore not tracked, and a new flow can start right
                    // away.
                    finalizedRequest = _pendingRequest;
                    DetachHandlers(_pendingRequest);
                    _pendingRequest = null;
                }
            }

            if (!string.IsNullOrWhiteSpace(failureMessage))
            {
                document?.Editor?.WriteMessage(failureMessage);
            }

            if (startedConversionRequest != null)
            {
                // Queued only after the lock is released. REVCLOUD runs later as a separate
                // command, and its end returns to this handler in the second stage.
                QueueNativeRevCloudConversion(
                    startedConversionRequest.Document,
                    startedConversionRequest.SeedEntityHandle,
                    startedConversionRequest.ScaleDenominator);
            }

            if (finalizedRequest != null)
            {
                FinalizeCloudStable(finalizedRequest);
            }
        }

        /// <summary>
        /// A cancel or failure of any command in the request's document ends the flow, even one
        /// unrelated to the cloud.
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
        /// Requests from other documents are left alone.
        /// </summary>
        private void CancelPendingRequest(Document document)
        {
            lock (_syncRoot)
            {
                if (_pendingRequest == null || !ReferenceEquals(_pendingRequest.Document, document))
                {
                    return;
                }

                ResetPendingRequest();
            }
        }

        /// <summary>
        /// A request older than the timeout, or one tied to another document, is dropped. For
        /// example, a request created 4 minutes ago exceeds the 3-minute limit and is reset.
        /// </summary>
        private void CleanupStaleRequest(Document currentDocument)
        {
            lock (_syncRoot)
            {
                if (_pendingRequest == null)
                {
                    return;
                }

                var timedOut = DateTime.UtcNow - _pendingRequest.CreatedAtUtc > PendingRequestTimeout;
                var documentChanged = _pendingRequest.Document == null
                    || !ReferenceEquals(_pendingRequest.Document, currentDocument);
                if (timedOut || documentChanged)
                {
                    ResetPendingRequest();
                }
            }
        }

        /// <summary>
        /// Only called while _syncRoot is held. It is a no-op when no request exists.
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

            var resultEntityId = request.LastRevCloudEntityId != ObjectId.Null
                ? request.LastRevCloudEntityId
                : ResolveRevCloudEntityFromCurrentSpace(
                    request.Document,
                    request.SeedEntityHandleValue);

            if (resultEntityId == ObjectId.Null)
            {
                resultEntityId = request.LastSeedEntityId;
            }

            if (resultEntityId == ObjectId.Null)
            {
                request.Document.Editor.WriteMessage("\n智慧云线转换失败：未识别到转换后的云线对象。");
                return;
            }

            try
            {
                using (request.Document.LockDocument())
                using (var transaction = request.Document.Database.TransactionManager.StartTransaction())
                {
                    if (transaction.GetObject(resultEntityId, OpenMode.ForWrite, false) is not Entity entity
                        || entity.IsErased)
                    {
                        request.Document.Editor.WriteMessage("\n智慧云线转换失败：转换后的云线对象已失效。");
                        transaction.Abort();
                        return;
                    }

                    entity.ColorIndex = 1;
                    transaction.Commit();
                }

                request.Document.Editor.WriteMessage("\n智慧云线已转换为 ZWCAD 原生 REVCLOUD 云线。");
            }
            catch
            {
                request.Document.Editor.WriteMessage("\n智慧云线转换失败：写入转换结果时发生异常。");
            }
        }

        /// <summary>
        /// Runs one transaction under a document lock: find the cloud, erase the seed if it is a
        /// separate object, apply style, and record the id. Any exception skips Commit, so
        /// disposing the transaction rolls all of it back.
        /// </summary>
        private static void FinalizeCloudStable(PendingCloudRequest request)
        {
            if (request?.Document?.Editor == null)
            {
                return;
            }

            try
            {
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

                    // The seed is erased only when REVCLOUD produced a new object. If the seed
                    // itself became the cloud, the ids match and nothing is erased.
                    EraseSeedEntityIfNeeded(transaction, request.LastSeedEntityId, entity.ObjectId);
                    ApplyCloudStyle(transaction, request.Document.Database, entity, request);

                    request.FinalCloudEntityId = entity.ObjectId;
                    transaction.Commit();
                }

                // Runs after the commit, so a skipped or failed annotation leaves the styled cloud
                // in place.
                TryCreateIndexAnnotation(request);
                request.Document.Editor.WriteMessage("\n智慧云线已转换为 ZWCAD 原生 REVCLOUD 云线。");
            }
            catch
            {
                request.Document.Editor.WriteMessage("\n智慧云线转换失败：写入转换结果时发生异常。");
            }
        }

        /// <summary>
        /// Prompts for where the index frame goes. Enter, Escape or any other status other than OK
        /// skips the annotation entirely.
        /// </summary>
        private static void TryCreateIndexAnnotation(PendingCloudRequest request)
        {
            if (request?.Document?.Editor == null || request.FinalCloudEntityId == ObjectId.Null)
            {
                return;
            }

            var editor = request.Document.Editor;
            var pointResult = editor.GetPoint("\n请指定智慧云线索引框位置，回车跳过:");
            if (pointResult.Status != PromptStatus.OK)
            {
                return;
            }

            try
            {
                using (request.Document.LockDocument())
                using (var transaction = request.Document.Database.TransactionManager.StartTransaction())
                {
                    // The cloud is reopened in this new transaction to read its extents. If it was
                    // erased in the meantime, nothing is created.
                    if (transaction.GetObject(request.FinalCloudEntityId, OpenMode.ForRead, false) is not Entity cloudEntity
                        || cloudEntity.IsErased)
                    {
                        transaction.Abort();
                        return;
                    }

                    var currentSpace = transaction.GetObject(
                        request.Document.Database.CurrentSpaceId,
                        OpenMode.ForWrite,
                        false) as BlockTableRecord;
                    if (currentSpace == null)
                    {
                        transaction.Abort();
                        return;
                    }

                    // The annotation layer must exist before the leader is assigned to it.
                    EnsureLayer(transaction, request.Document.Database, request.AnnotationLayerName, request.ColorIndex);
                    var entityIds = CreateAnnotationEntities(
                        currentSpace,
                        transaction,
                        cloudEntity,
                        pointResult.Value,
                        request.FinalCloudEntityId,
                        request);
                    // Groups the cloud with the new leader, so both move and select together.
                    CreateCloudGroup(transaction, request.Document.Database, entityIds);
                    transaction.Commit();
                }
            }
            catch
            {
                editor.WriteMessage("\n智慧云线索引框生成失败，云线本体已保留。");
            }
        }

        /// <summary>
        /// Builds a framed MLeader near the picked point and returns the cloud id followed by the
        /// leader id. For example, at scale 50 with 12 characters in the longest line, the box
        /// width is max(600, 12 × 250 × 0.95 + 200) = 3050, and the MText width is 2850.
        /// </summary>
        private static ObjectIdCollection CreateAnnotationEntities(
            BlockTableRecord space,
            Transaction transaction,
            Entity cloudEntity,
            Point3d indexCenter,
            ObjectId cloudId,
            PendingCloudRequest request)
        {
            var ids = new ObjectIdCollection { cloudId };

            Extents3d extents;
            try
            {
                // GeometricExtents can throw for some entities. The fallback is an empty box at
                // the picked point, which makes the anchor that same point.
                extents = cloudEntity.GeometricExtents;
            }
            catch
            {
                extents = new Extents3d(indexCenter, indexCenter);
            }

            var scaleDenominator = Math.Max(1.0, request?.ScaleDenominator ?? DefaultScaleDenominator);
            var textHeight = Math.Max(1.0, IndexTextPaperHeight * scaleDenominator);
            var padding = Math.Max(1.0, IndexPaddingPaper * scaleDenominator);
            var primaryText = string.IsNullOrWhiteSpace(request?.AnnotationText) ? "批注文字" : request.AnnotationText.Trim();
            var secondaryText = BuildSecondaryAnnotationText(request);
            // \P is the MText paragraph break, so the date and reviewer appear on a second line
            // under the main text.
            var mTextContent = string.IsNullOrWhiteSpace(secondaryText)
                ? primaryText
                : primaryText + "\\P" + secondaryText;
            var lineCount = string.IsNullOrWhiteSpace(secondaryText) ? 1 : 2;
            // The width estimate uses character counts multiplied by text height. It is an
            // approximation, not a measured text width.
            var maxVisibleLength = Math.Max(primaryText.Length, secondaryText.Length);
            var boxWidth = Math.Max(12.0 * scaleDenominator, maxVisibleLength * textHeight * 0.95 + padding * 2.0);
            Math.Max(8.0 * scaleDenominator, textHeight * lineCount * 1.25 + padding * 2.0);
            var attachPoint = ResolveCloudAnchor(extents, indexCenter);
            // Compares the pick with the cloud's centre line. With a pick at X = 1000 and a box
            // width of 3050, a pick to the right puts the text point at 2525, and a pick to the
            // left puts it at -525.
            var useRightSide = indexCenter.X >= (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
            var textPoint = new Point3d(
                indexCenter.X + (useRightSide ? boxWidth / 2.0 : -boxWidth / 2.0),
                indexCenter.Y,
                0.0);

            // Centred on the picked point, with the padding removed from the box width.
            var mText = new MText
            {
                Contents = mTextContent,
                TextHeight = textHeight,
                Attachment = AttachmentPoint.MiddleCenter,
                Width = Math.Max(1.0, boxWidth - padding * 2.0),
                Location = new Point3d(indexCenter.X, indexCenter.Y, 0.0)
            };

            // The frame is drawn around the text, there is no dogleg, and the arrow size is zero,
            // so only a plain line joins the frame to the cloud edge.
            var leader = new MLeader
            {
                Layer = request.AnnotationLayerName,
                ContentType = ContentType.MTextContent,
                MText = mText,
                TextLocation = new Point3d(indexCenter.X, indexCenter.Y, 0.0),
                TextHeight = textHeight,
                EnableFrameText = true,
                EnableLanding = true,
                EnableDogleg = false,
                LandingGap = 0.0,
                ArrowSize = 0.0
            };
            // SetDatabaseDefaults applies the database's current layer and colour. The request's
            // layer and colours are set again afterwards so that they take effect.
            leader.SetDatabaseDefaults();
            leader.Layer = request.AnnotationLayerName;
            leader.ColorIndex = request.ColorIndex;
            leader.LeaderLineColor = Color.FromColorIndex(ColorMethod.ByAci, request.ColorIndex);
            leader.TextColor = Color.FromColorIndex(ColorMethod.ByAci, request.ColorIndex);

            // One leader with one line: the first vertex sits on the cloud edge from
            // ResolveCloudAnchor, and the last vertex at the offset text point.
            var leaderIndex = leader.AddLeader();
            var leaderLineIndex = leader.AddLeaderLine(leaderIndex);
            leader.AddFirstVertex(leaderLineIndex, attachPoint);
            leader.AddLastVertex(leaderLineIndex, textPoint);
            // The leader must be appended and registered with the transaction before its ObjectId
            // is added to the group list.
            space.AppendEntity(leader);
            transaction.AddNewlyCreatedDBObject(leader, true);
            ids.Add(leader.ObjectId);
            return ids;
        }

        /// <summary>
        /// Picks the point on the cloud's bounding box that faces the pick. With extents
        /// (0,0)-(100,50), a pick at (200,30) is mostly horizontal and gives (100,30). A pick at
        /// (60,200) is mostly vertical and gives (60,50).
        /// </summary>
        private static Point3d ResolveCloudAnchor(Extents3d extents, Point3d indexCenter)
        {
            var centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
            var centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
            var x = indexCenter.X < centerX ? extents.MinPoint.X : extents.MaxPoint.X;
            var y = Math.Max(extents.MinPoint.Y, Math.Min(extents.MaxPoint.Y, indexCenter.Y));

            if (Math.Abs(indexCenter.Y - centerY) > Math.Abs(indexCenter.X - centerX))
            {
                x = Math.Max(extents.MinPoint.X, Math.Min(extents.MaxPoint.X, indexCenter.X));
                y = indexCenter.Y < centerY ? extents.MinPoint.Y : extents.MaxPoint.Y;
            }

            return new Point3d(x, y, 0.0);
        }

        /// <summary>
        /// Creates the layer only if it is missing. An existing layer keeps its own colour. The
        /// table is opened for read and upgraded only when a new record must be added.
        /// </summary>
        private static void EnsureLayer(Transaction transaction, Database database, string layerName, short colorIndex)
        {
            if (transaction.GetObject(database.LayerTableId, OpenMode.ForRead, false) is not LayerTable layerTable)
            {
                return;
            }

            if (layerTable.Has(layerName))
            {
                return;
            }

            layerTable.UpgradeOpen();
            var layerRecord = new LayerTableRecord
            {
                Name = layerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex)
            };
            layerTable.Add(layerRecord);
            transaction.AddNewlyCreatedDBObject(layerRecord, true);
        }

        /// <summary>
        /// Adds an anonymous-named group to the group dictionary under a key built from local time
        /// to the millisecond. The group is registered with the transaction before ids are
        /// appended.
        /// </summary>
        private static void CreateCloudGroup(Transaction transaction, Database database, ObjectIdCollection ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            try
            {
                var groupDictionary = transaction.GetObject(
                    database.GroupDictionaryId,
                    OpenMode.ForWrite,
                    false) as DBDictionary;
                if (groupDictionary == null)
                {
                    return;
                }

                var groupName = "BRIBEVO_CLOUD_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                var group = new Group("智慧云线", true);
                groupDictionary.SetAt(groupName, group);
                transaction.AddNewlyCreatedDBObject(group, true);
                group.Append(ids);
            }
            catch
            {
                // Grouping is optional; annotation entities are still usable without it.
            }
        }

        /// <summary>
        /// Joins date and reviewer with two spaces when both are present, returns whichever one is
        /// present otherwise, and returns an empty string when neither is, which gives a one-line
        /// annotation.
        /// </summary>
        private static string BuildSecondaryAnnotationText(PendingCloudRequest request)
        {
            if (request == null)
            {
                return string.Empty;
            }

            var date = string.IsNullOrWhiteSpace(request.ReviewDateText) ? string.Empty : request.ReviewDateText.Trim();
            var reviewer = string.IsNullOrWhiteSpace(request.Reviewer) ? string.Empty : request.Reviewer.Trim();
            if (!string.IsNullOrWhiteSpace(date) && !string.IsNullOrWhiteSpace(reviewer))
            {
                return date + "  " + reviewer;
            }

            return date + reviewer;
        }

        /// <summary>
        /// The layer is ensured before it is assigned. Colour is set explicitly, lineweight is set
        /// to follow the layer, and any polyline width is cleared to zero.
        /// </summary>
        private static void ApplyCloudStyle(
            Transaction transaction,
            Database database,
            Entity entity,
            PendingCloudRequest request)
        {
            if (entity == null || entity.IsErased)
            {
                return;
            }

            EnsureLayer(transaction, database, request.CloudLayerName, request.ColorIndex);
            entity.Layer = request.CloudLayerName;
            entity.ColorIndex = request.ColorIndex;
            entity.LineWeight = LineWeight.ByLayer;

            if (entity is Polyline polyline)
            {
                polyline.ConstantWidth = 0.0;
            }
        }

        /// <summary>
        /// Builds an AutoLISP expression that resolves the seed by handle and runs REVCLOUD with
        /// the arc lengths, normal style and object option, answering the last prompt with No. If
        /// handent returns nil, it prints a message instead.
        /// </summary>
        private static void QueueNativeRevCloudConversion(
            Document document,
            string seedHandle,
            double scaleDenominator)
        {
            if (document == null || string.IsNullOrWhiteSpace(seedHandle))
            {
                return;
            }

            // Backslashes and double quotes are escaped so the handle stays a valid LISP string
            // literal.
            var escapedHandle = EscapeLispString(seedHandle);
            var minArcLengthText = FormatLispNumber(GetArcLength(scaleDenominator, MinPaperArcLength));
            // At scale 50 these become "250" and "750".
            var maxArcLengthText = FormatLispNumber(GetArcLength(scaleDenominator, MaxPaperArcLength));
            var conversionLisp =
                "(vl-load-com) "
                + $"(if (setq bribevoCloudObj (handent \"{escapedHandle}\")) "
                + "(progn "
                + $"(command \"_.REVCLOUD\" \"_Arc\" {minArcLengthText} {maxArcLengthText} \"_Style\" \"_Normal\" \"_Object\" bribevoCloudObj \"_No\") "
                + "(princ)) "
                + "(prompt \"\\n智慧云线源对象已失效，转换取消。\")) ";

            // The newline submits the expression, and ZWCAD evaluates it after the current command
            // finishes.
            document.SendStringToExecute(conversionLisp + "\n", true, false, false);
        }

        /// <summary>
        /// The scale is kept at 1 or above, so a denominator of 0.5 gives the plain paper length: 1
        /// × 5 = 5.
        /// </summary>
        private static double GetArcLength(double scaleDenominator, double paperArcLength)
        {
            return Math.Max(1.0, scaleDenominator) * paperArcLength;
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal separator that LISP expects, whatever the
        /// locale. Up to three decimals are kept, so 12.34567 becomes "12.346" and 250 becomes
        /// "250".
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

            if (shapeType == SmartCloudDialogOptions.ShapeTypeCircle)
            {
                return entity is Circle || entity is Polyline || entity is Ellipse;
            }

            return entity is Polyline;
        }

        /// <summary>
        /// Treats a polyline with at least 3 vertices and any bulge above 1e-6 as a cloud. A
        /// straight-sided rectangle from RECTANG has all zero bulges and fails this test.
        /// </summary>
        private static bool IsLikelyRevCloudPolyline(Polyline polyline)
        {
            if (polyline == null || polyline.IsErased || polyline.NumberOfVertices < 3)
            {
                return false;
            }

            for (var i = 0; i < polyline.NumberOfVertices; i++)
            {
                if (Math.Abs(polyline.GetBulgeAt(i)) > 0.000001)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the supported entity with the largest handle above minimumHandleValue, treating
        /// it as the newest. If the starting handle is long.MinValue, any supported entity
        /// qualifies. It returns Null when nothing qualifies or on any error.
        /// </summary>
        private static ObjectId ResolveSeedEntityFromCurrentSpace(
            Document document,
            int shapeType,
            long minimumHandleValue)
        {
            if (document?.Database == null)
            {
                return ObjectId.Null;
            }

            try
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false)
                        as BlockTableRecord;
                    if (space == null)
                    {
                        return ObjectId.Null;
                    }

                    ObjectId seedEntityId = ObjectId.Null;
                    var bestHandleValue = minimumHandleValue;

                    foreach (ObjectId objectId in space)
                    {
                        if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not Entity entity
                            || entity.IsErased
                            || !IsSupportedSeedEntity(entity, shapeType))
                        {
                            continue;
                        }

                        // An unparsable handle becomes long.MinValue, which can never beat the
                        // current best.
                        var handleValue = TryParseHandleValue(entity.ObjectId.Handle.ToString(), out var parsedHandleValue)
                            ? parsedHandleValue
                            : long.MinValue;
                        if (handleValue <= bestHandleValue)
                        {
                            continue;
                        }

                        bestHandleValue = handleValue;
                        seedEntityId = entity.ObjectId;
                    }

                    return seedEntityId;
                }
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Same scan as the seed lookup, but it keeps only polylines with arcs. For non-polylines,
        /// the as-cast yields null, and IsLikelyRevCloudPolyline rejects that null.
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
                    var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false)
                        as BlockTableRecord;
                    if (space == null)
                    {
                        return ObjectId.Null;
                    }

                    ObjectId cloudEntityId = ObjectId.Null;
                    var bestHandleValue = minimumHandleValue;

                    foreach (ObjectId objectId in space)
                    {
                        var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                        if (!IsLikelyRevCloudPolyline(entity as Polyline))
                        {
                            continue;
                        }

                        var handleValue = TryParseHandleValue(entity.ObjectId.Handle.ToString(), out var parsedHandleValue)
                            ? parsedHandleValue
                            : long.MinValue;
                        if (handleValue <= bestHandleValue)
                        {
                            continue;
                        }

                        bestHandleValue = handleValue;
                        cloudEntityId = entity.ObjectId;
                    }

                    return cloudEntityId;
                }
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Gives the largest hex handle in the current space. If the space is empty, unreadable or
        /// an error occurs, the result is long.MinValue, and later scans then have no lower bound.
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
                    var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false)
                        as BlockTableRecord;
                    if (space == null)
                    {
                        return long.MinValue;
                    }

                    var maxHandleValue = long.MinValue;
                    foreach (ObjectId objectId in space)
                    {
                        if (!TryParseHandleValue(objectId.Handle.ToString(), out var handleValue))
                        {
                            continue;
                        }

                        if (handleValue > maxHandleValue)
                        {
                            maxHandleValue = handleValue;
                        }
                    }

                    return maxHandleValue;
                }
            }
            catch
            {
                return long.MinValue;
            }
        }

        /// <summary>
        /// Escapes backslashes before quotes, so an added escape is never doubled. For example, a"b
        /// becomes a\"b.
        /// </summary>
        private static string EscapeLispString(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }

        /// <summary>
        /// Handles are parsed as hexadecimal text, so "1F4" gives 500. Null or empty input returns
        /// false and sets the value to 0.
        /// </summary>
        private static bool TryParseHandleValue(string handle, out long value)
        {
            return long.TryParse(
                handle ?? string.Empty,
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Returns an empty string for a null id or when reading the handle throws. That empty
        /// string makes QueueNativeRevCloudConversion return without sending anything.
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
        /// A circle flow accepts only CIRCLE. Any other flow accepts RECTANG or RECTANGLE.
        /// </summary>
        private static bool IsExpectedSeedCommand(PendingCloudRequest request, string commandName)
        {
            if (request == null)
            {
                return false;
            }

            if (request.ShapeType == SmartCloudDialogOptions.ShapeTypeCircle)
            {
                return string.Equals(commandName, "CIRCLE", StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(commandName, "RECTANG", StringComparison.OrdinalIgnoreCase)
                || string.Equals(commandName, "RECTANGLE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries candidates in order: the polyline recorded during REVCLOUD, then the seed itself
        /// if it now has arcs, then a scan for arc polylines above the seed handle. Every candidate
        /// is opened for write in the caller's transaction.
        /// </summary>
        private static Entity ResolveFinalCloudEntity(Transaction transaction, PendingCloudRequest request)
        {
            if (transaction == null || request == null)
            {
                return null;
            }

            var candidateEntity = TryOpenValidCloudEntity(transaction, request.LastRevCloudEntityId);
            if (candidateEntity != null)
            {
                return candidateEntity;
            }

            candidateEntity = TryOpenValidCloudEntity(transaction, request.LastSeedEntityId);
            if (candidateEntity != null)
            {
                return candidateEntity;
            }

            var resolvedCloudId = ResolveRevCloudEntityFromCurrentSpace(
                request.Document,
                request.SeedEntityHandleValue);
            return TryOpenValidCloudEntity(transaction, resolvedCloudId);
        }

        /// <summary>
        /// Returns null for a Null id, an id that fails to open, an erased entity, or anything that
        /// is not an arc-bearing polyline.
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

            return entity is Polyline polyline && IsLikelyRevCloudPolyline(polyline)
                ? entity
                : null;
        }

        /// <summary>
        /// Erases the original seed only when it is a different, still-live object from the final
        /// cloud. Open failures are swallowed, so erasing never aborts finalization.
        /// </summary>
        private static void EraseSeedEntityIfNeeded(
            Transaction transaction,
            ObjectId seedId,
            ObjectId cloudId)
        {
            if (transaction == null
                || seedId == ObjectId.Null
                || seedId == cloudId)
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

            if (seedEntity == null || seedEntity.IsErased)
            {
                return;
            }

            seedEntity.Erase();
        }

        /// <summary>
        /// Static, so the handlers are reached through request.Service. Removing them from the
        /// request's own document and database matches the subscriptions made in
        /// RegisterPendingRequest.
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
                // Ignore event detach failures during command completion.
            }
        }

        /// <summary>
        /// Strips any mix of leading underscores and dots and uppercases the rest, so "_.rectang"
        /// becomes "RECTANG" and a null argument becomes an empty string.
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
