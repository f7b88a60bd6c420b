/*
 * Drives a two-step drawing flow that turns a freshly drawn circle or rectangle into a revision
 * cloud, then styles it and optionally adds a framed multileader label. A start method records one
 * pending request, subscribes to the active document's command and object-appended events, and
 * sends a CIRCLE or RECTANG command. When that command ends, the new seed entity is found and a
 * LISP expression queues REVCLOUD over it by handle. When REVCLOUD ends, the handlers are detached
 * and the cloud is found, recoloured and layered, the seed is erased, and the user may pick a
 * label point. `_pendingRequest` is shared state guarded by `_syncRoot`, and only one request may
 * exist at a time.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// Keeps at most one in-flight request plus the last dialog options, and is driven by document
    /// events after one of the three public start methods queues the first command.
    /// </summary>
    internal sealed class GcadCadSmartCloudService
    {
        /// <summary>
        /// A request older than this is dropped by CleanupStaleRequest the next time a flow starts,
        /// so an abandoned flow cannot block new ones forever.
        /// </summary>
        private static readonly TimeSpan PendingRequestTimeout = TimeSpan.FromMinutes(3);
        /// <summary>
        /// Paper-space arc lengths, multiplied by the scale denominator to get drawing units; at
        /// 1:50 the REVCLOUD arcs range from 250 to 750.
        /// </summary>
        private const double MinPaperArcLength = 5;
        private const double MaxPaperArcLength = 15;
        /// <summary>
        /// Used when the request has no scale; RegisterPendingRequest also clamps any scale below 1
        /// up to 1.
        /// </summary>
        private const double DefaultScaleDenominator = 50;
        /// <summary>
        /// Label text height and frame padding in paper units; at 1:50 these become 250 and 100
        /// drawing units.
        /// </summary>
        private const double IndexTextPaperHeight = 5;
        private const double IndexPaddingPaper = 2;
        /// <summary>
        /// Shape codes compared against SmartCloudDialogOptions.ShapeType; any value other than 1
        /// is handled as a rectangle.
        /// </summary>
        private const int ShapeTypeRectangle = 0;
        private const int ShapeTypeCircle = 1;

        /// <summary>
        /// The flow first waits for the seed drawing command to end, then for REVCLOUD to end;
        /// HandleObjectAppended and HandleCommandEnded branch on this value.
        /// </summary>
        private enum NativeCloudStage
        {
            WaitingForSeedCommand = 0,
            WaitingForRevCloudCommand = 1
        }

        /// <summary>
        /// Snapshot of one flow, copied and trimmed from the dialog options at registration, then
        /// filled in with entity ids and handles as the events arrive.
        /// </summary>
        private sealed class PendingCloudRequest
        {
            public GcadCadSmartCloudService Service { get; set; }
            public Document Document { get; set; }
            public int ShapeType { get; set; }
            public string SeedCommandName { get; set; }
            public NativeCloudStage Stage { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public string AnnotationText { get; set; } = "批注文字";
            public string ReviewType { get; set; } = "审核";
            public string ReviewDateText { get; set; } = string.Empty;
            public string Reviewer { get; set; } = string.Empty;
            /// <summary>
            /// These initial values are overwritten by RegisterPendingRequest; they only matter for
            /// a request built some other way.
            /// </summary>
            public double ScaleDenominator { get; set; } = DefaultScaleDenominator;
            public string CloudLayerName { get; set; } = SmartCloudDialogOptions.ResolveCloudLayerName("审核");
            public string AnnotationLayerName { get; set; } = SmartCloudDialogOptions.ResolveAnnotationLayerName("审核");
            public short ColorIndex { get; set; } = SmartCloudDialogOptions.ResolveColorIndex("审核");
            /// <summary>
            /// Highest hex handle value in the current space before drawing starts; the fallback
            /// scans only accept entities with a larger handle, so only objects added after the
            /// flow began qualify.
            /// </summary>
            public long StartEntityHandleValue { get; set; }
            /// <summary>
            /// Seed handle as a number, or the start value if parsing fails; the cloud scan accepts
            /// only bulged polylines with handles above this, such as ones created after the seed.
            /// </summary>
            public long SeedEntityHandleValue { get; set; }
            /// <summary>
            /// Set by HandleObjectAppended when a matching seed or bulged polyline is appended; a
            /// later append overwrites the earlier id, so the last one wins.
            /// </summary>
            public ObjectId LastSeedEntityId { get; set; } = ObjectId.Null;
            public ObjectId LastRevCloudEntityId { get; set; } = ObjectId.Null;
            public string SeedEntityHandle { get; set; } = string.Empty;
            /// <summary>
            /// Set only after the cloud has been styled and committed; TryCreateIndexAnnotation
            /// does nothing while it is still null.
            /// </summary>
            public ObjectId FinalCloudEntityId { get; set; } = ObjectId.Null;
        }

        /// <summary>
        /// Guards `_pendingRequest` across the start methods and the event handlers; every read and
        /// write of that field below happens inside this lock.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Remembered between calls so the shape-specific start methods reuse the last dialog
        /// choices; always replaced with a clone, never shared with the dialog.
        /// </summary>
        private SmartCloudDialogOptions _lastDialogOptions = new SmartCloudDialogOptions();
        /// <summary>
        /// Null when idle; a non-null value means handlers are attached to its document and blocks
        /// a new flow.
        /// </summary>
        private PendingCloudRequest _pendingRequest;

        /// <summary>
        /// Shows the dialog seeded with the previous options; on Cancel or a null result nothing
        /// changes and no flow starts.
        /// </summary>
        public void StartInteractive()
        {
            using (var dialog = new SmartCloudDialog(_lastDialogOptions))
            {
                if (dialog.ShowDialog() != DialogResult.OK || dialog.ResultOptions == null)
                {
                    return;
                }

                // Cloning detaches the stored options from the dialog's result object before they
                // are reused on later runs.
                _lastDialogOptions = dialog.ResultOptions.Clone();
                BeginNativeCloudFlow(_lastDialogOptions);
            }
        }

        /// <summary>
        /// Reuses the last dialog options but forces the shape, so label text, scale and review
        /// type carry over from the last dialog run.
        /// </summary>
        public void StartRectangleCloud()
        {
            var options = _lastDialogOptions.Clone();
            options.ShapeType = ShapeTypeRectangle;
            BeginNativeCloudFlow(options);
        }

        public void StartCircleCloud()
        {
            var options = _lastDialogOptions.Clone();
            options.ShapeType = ShapeTypeCircle;
            BeginNativeCloudFlow(options);
        }

        /// <summary>
        /// Needs an active document with an editor; registers the request first and only then sends
        /// the seed command, so the handlers are attached before the command can end.
        /// </summary>
        private void BeginNativeCloudFlow(SmartCloudDialogOptions options)
        {
            Document document = GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor editor = document?.Editor;
            if (document == null || editor == null)
            {
                return;
            }

            // Clears a request that has timed out or belongs to another document, so it does not
            // make RegisterPendingRequest refuse the new flow.
            CleanupStaleRequest(document);

            // A null argument falls back to default options; the clone keeps the caller's object
            // unchanged.
            SmartCloudDialogOptions resolvedOptions = (options ?? new SmartCloudDialogOptions()).Clone();
            if (!RegisterPendingRequest(document, resolvedOptions))
            {
                editor.WriteMessage("\n智慧云线当前已有未完成的绘制流程，请先完成或取消后再试。");
                return;
            }

            // A leading underscore asks for the global command name and a dot for the built-in
            // command; the trailing space acts as Enter to start it.
            string seedCommand = resolvedOptions.ShapeType == ShapeTypeCircle
                ? "_.CIRCLE "
                : "_.RECTANG ";
            string message = resolvedOptions.ShapeType == ShapeTypeCircle
                ? "\n已启动圆形云线绘制，请先画圆，后台会自动转换为 CAD 原生云线。"
                : "\n已启动矩形云线绘制，请先画矩形，后台会自动转换为 CAD 原生云线。";

            editor.WriteMessage(message);
            // Echo is off, so the command string itself is not printed to the command line.
            document.SendStringToExecute(seedCommand, true, false, false);
        }

        /// <summary>
        /// Returns false without side effects when a request already exists; otherwise it builds
        /// the request and subscribes four handlers that DetachHandlers later removes.
        /// </summary>
        private bool RegisterPendingRequest(Document document, SmartCloudDialogOptions options)
        {
            lock (_syncRoot)
            {
                // A flow that is still pending must finish, fail or be cancelled before another
                // starts; the caller prints the message in that case.
                if (_pendingRequest != null)
                {
                    return false;
                }

                // Blank text and review type fall back to fixed defaults, a blank date becomes
                // today's local date as yyyy-MM-dd, and a scale below 1 becomes 1.
                _pendingRequest = new PendingCloudRequest
                {
                    Service = this,
                    Document = document,
                    ShapeType = options.ShapeType,
                    SeedCommandName = options.ShapeType == ShapeTypeCircle ? "CIRCLE" : "RECTANG",
                    Stage = NativeCloudStage.WaitingForSeedCommand,
                    CreatedAtUtc = DateTime.UtcNow,
                    StartEntityHandleValue = GetCurrentSpaceMaxHandleValue(document),
                    AnnotationText = string.IsNullOrWhiteSpace(options.AnnotationText) ? "批注文字" : options.AnnotationText.Trim(),
                    ReviewType = string.IsNullOrWhiteSpace(options.ReviewType) ? "审核" : options.ReviewType.Trim(),
                    ReviewDateText = string.IsNullOrWhiteSpace(options.ReviewDateText) ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : options.ReviewDateText.Trim(),
                    Reviewer = (options.Reviewer ?? string.Empty).Trim(),
                    ScaleDenominator = Math.Max(1, options.ScaleDenominator),
                    CloudLayerName = SmartCloudDialogOptions.ResolveCloudLayerName(options.ReviewType),
                    AnnotationLayerName = SmartCloudDialogOptions.ResolveAnnotationLayerName(options.ReviewType),
                    ColorIndex = SmartCloudDialogOptions.ResolveColorIndex(options.ReviewType)
                };

                // Subscribed on this document only; the handlers also compare the sender with the
                // request's document before acting.
                document.CommandEnded += HandleCommandEnded;
                document.CommandCancelled += HandleCommandCancelled;
                document.CommandFailed += HandleCommandFailed;
                document.Database.ObjectAppended += HandleObjectAppended;
                return true;
            }
        }

        /// <summary>
        /// Runs for every object added to the database while a request is pending; it only records
        /// ids, and the command-ended handler decides what to do with them.
        /// </summary>
        private void HandleObjectAppended(object sender, ObjectEventArgs e)
        {
            DBObject dbObject = e?.DBObject;
            Entity entity = dbObject as Entity;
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

                // During the seed stage, entities of the wrong kind are ignored; for a circle
                // request a circle, polyline or ellipse counts, for a rectangle only a polyline.
                if (_pendingRequest.Stage == NativeCloudStage.WaitingForSeedCommand)
                {
                    if (IsSupportedSeedEntity(entity, _pendingRequest.ShapeType))
                    {
                        _pendingRequest.LastSeedEntityId = dbObject.ObjectId;
                    }

                    return;
                }

                // During the REVCLOUD stage only polylines with a non-zero bulge are recorded, so
                // straight-sided helper polylines are not taken for the cloud.
                if (_pendingRequest.Stage == NativeCloudStage.WaitingForRevCloudCommand)
                {
                    Polyline polyline = entity as Polyline;
                    if (polyline != null && IsLikelyRevCloudPolyline(polyline))
                    {
                        _pendingRequest.LastRevCloudEntityId = dbObject.ObjectId;
                    }
                }
            }
        }

        /// <summary>
        /// Advances the state machine; the state is changed under the lock, while messages, queued
        /// commands and the final database work run after the lock is released.
        /// </summary>
        private void HandleCommandEnded(object sender, CommandEventArgs e)
        {
            PendingCloudRequest completedRequest = null;
            PendingCloudRequest nativeConversionRequest = null;
            string message = null;
            Document document = sender as Document;

            lock (_syncRoot)
            {
                // Commands ending in other documents, or with no pending request, are ignored.
                if (_pendingRequest == null || !ReferenceEquals(_pendingRequest.Document, document))
                {
                    return;
                }

                // For example a GlobalCommandName of "_.rectang" becomes "RECTANG".
                string commandName = NormalizeCommandName(e);

                if (_pendingRequest.Stage == NativeCloudStage.WaitingForSeedCommand)
                {
                    // Other commands ending during the seed stage leave the request untouched.
                    if (!IsExpectedSeedCommand(_pendingRequest, commandName))
                    {
                        return;
                    }

                    // If no append event was caught, the current space is scanned for the newest
                    // matching entity created after the flow started.
                    if (_pendingRequest.LastSeedEntityId == ObjectId.Null)
                    {
                        _pendingRequest.LastSeedEntityId = ResolveSeedEntityFromCurrentSpace(_pendingRequest.Document, _pendingRequest.ShapeType, _pendingRequest.StartEntityHandleValue);
                    }

                    // With no seed found, the request is reset here and the message is printed
                    // once the lock is released.
                    if (_pendingRequest.LastSeedEntityId == ObjectId.Null)
                    {
                        message = "\n智慧云线未识别到新绘制的基础图元，流程已取消。";
                        ResetPendingRequest();
                    }
                    else
                    {
                        // The handle string is what the LISP expression passes to handent;
                        // SafeGetHandle returns an empty string on failure, and the conversion
                        // step then sends nothing.
                        _pendingRequest.SeedEntityHandle = SafeGetHandle(_pendingRequest.LastSeedEntityId);
                        // Handles are hex, so a handle "2A" gives 42; on a parse failure the start
                        // value is kept as the lower bound for the cloud search.
                        _pendingRequest.SeedEntityHandleValue = TryParseHandleValue(_pendingRequest.SeedEntityHandle, out long handleValue)
                            ? handleValue
                            : _pendingRequest.StartEntityHandleValue;
                        // The stage changes before the REVCLOUD command is queued, so polylines
                        // appended by that command are recorded as cloud candidates.
                        _pendingRequest.Stage = NativeCloudStage.WaitingForRevCloudCommand;
                        nativeConversionRequest = _pendingRequest;
                    }
                }
                else if (_pendingRequest.Stage == NativeCloudStage.WaitingForRevCloudCommand && string.Equals(commandName, "REVCLOUD", StringComparison.OrdinalIgnoreCase))
                {
                    completedRequest = _pendingRequest;
                    // Handlers are detached and the field cleared before finalizing, so the
                    // database changes below do not re-enter this state machine.
                    DetachHandlers(_pendingRequest);
                    _pendingRequest = null;
                }
            }

            // The editor is reached through the event sender, which may be null; the
            // null-conditional calls then skip the message.
            if (!string.IsNullOrWhiteSpace(message))
            {
                document?.Editor?.WriteMessage(message);
            }

            if (nativeConversionRequest != null)
            {
                // Runs outside the lock because it sends a command string to the document. The arc
                // lengths come from the request's ScaleDenominator, so the arcs match the label scale.
                QueueNativeRevCloudConversion(nativeConversionRequest.Document, nativeConversionRequest.SeedEntityHandle, nativeConversionRequest.ScaleDenominator);
            }

            // Runs outside the lock because it locks the document, writes to the database and may
            // prompt the user for a point.
            if (completedRequest != null)
            {
                FinalizeCloudStable(completedRequest);
            }
        }

        /// <summary>
        /// Any cancelled or failed command in the request's document ends the flow; the command
        /// name is not checked.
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
        /// Resets only when the event's document is the request's document, so events from other
        /// open drawings leave the flow alive.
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
        /// Called before a new flow is registered; it compares against the document that is active
        /// now.
        /// </summary>
        private void CleanupStaleRequest(Document currentDocument)
        {
            lock (_syncRoot)
            {
                if (_pendingRequest == null)
                {
                    return;
                }

                // For example a request created four minutes ago exceeds the three-minute limit
                // and is dropped.
                bool expired = DateTime.UtcNow - _pendingRequest.CreatedAtUtc > PendingRequestTimeout;
                // A null document also counts as changed, since its handlers cannot be matched to
                // the active drawing.
                bool documentChanged = _pendingRequest.Document == null || !ReferenceEquals(_pendingRequest.Document, currentDocument);
                if (expired || documentChanged)
                {
                    ResetPendingRequest();
                }
            }
        }

        /// <summary>
        /// Must be called while holding `_syncRoot`; every caller here does, and it is a no-op when
        /// nothing is pending.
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
                : ResolveRevCloudEntityFromCurrentSpace(request.Document, request.SeedEntityHandleValue);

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
                using (Transaction transaction = request.Document.Database.TransactionManager.StartTransaction())
                {
                    Entity cloudEntity = transaction.GetObject(cloudId, OpenMode.ForWrite, false) as Entity;
                    if (cloudEntity == null || cloudEntity.IsErased)
                    {
                        request.Document.Editor.WriteMessage("\n智慧云线转换失败：转换后的云线对象已失效。");
                        transaction.Abort();
                        return;
                    }

                    cloudEntity.ColorIndex = 1;
                    transaction.Commit();
                }

                request.Document.Editor.WriteMessage("\n智慧云线已转换为 浩辰 原生 REVCLOUD 云线。");
            }
            catch
            {
                request.Document.Editor.WriteMessage("\n智慧云线转换失败：写入转换结果时发生异常。");
            }
        }

        /// <summary>
        /// Opens the cloud for write inside a locked document, removes the seed, styles the cloud
        /// and commits, then offers the label; any exception prints a failure message and the
        /// transaction is disposed uncommitted.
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
                using (Transaction transaction = request.Document.Database.TransactionManager.StartTransaction())
                {
                    // Picks the cloud in order: recorded REVCLOUD id, the seed id if it now has
                    // bulges, then a scan for the newest bulged polyline above the seed handle.
                    Entity cloudEntity = ResolveFinalCloudEntity(transaction, request);
                    if (cloudEntity == null || cloudEntity.IsErased)
                    {
                        request.Document.Editor.WriteMessage("\n智慧云线转换失败：未识别到转换后的云线对象。");
                        transaction.Abort();
                        return;
                    }

                    // Skipped when the seed and the cloud are the same object, so an object
                    // converted in place is not erased.
                    EraseSeedEntityIfNeeded(transaction, request.LastSeedEntityId, cloudEntity.ObjectId);
                    ApplyCloudStyle(transaction, request.Document.Database, cloudEntity, request);
                    // Stored before commit so the label step, which runs in its own transaction,
                    // can reopen the cloud.
                    request.FinalCloudEntityId = cloudEntity.ObjectId;
                    transaction.Commit();
                }

                // The cloud transaction is already committed here, so a failure or skip in
                // labelling leaves the styled cloud in place.
                TryCreateIndexAnnotation(request);
                request.Document.Editor.WriteMessage("\n智慧云线已转换为 浩辰 原生 REVCLOUD 云线。");
            }
            catch
            {
                request.Document.Editor.WriteMessage("\n智慧云线转换失败：写入转换结果时发生异常。");
            }
        }

        /// <summary>
        /// Asks for a label point; Enter or Esc gives a status other than OK and the label is
        /// skipped with no message.
        /// </summary>
        private static void TryCreateIndexAnnotation(PendingCloudRequest request)
        {
            if (request?.Document?.Editor == null || request.FinalCloudEntityId == ObjectId.Null)
            {
                return;
            }

            Editor editor = request.Document.Editor;
            // The prompt runs before the document is locked and the transaction opened.
            PromptPointResult promptResult = editor.GetPoint("\n请指定智慧云线索引框位置，回车跳过:");
            if (promptResult.Status != PromptStatus.OK)
            {
                return;
            }

            try
            {
                using (request.Document.LockDocument())
                using (Transaction transaction = request.Document.Database.TransactionManager.StartTransaction())
                {
                    Entity cloudEntity = transaction.GetObject(request.FinalCloudEntityId, OpenMode.ForRead, false) as Entity;
                    if (cloudEntity == null || cloudEntity.IsErased)
                    {
                        transaction.Abort();
                        return;
                    }

                    BlockTableRecord space = transaction.GetObject(request.Document.Database.CurrentSpaceId, OpenMode.ForWrite, false) as BlockTableRecord;
                    if (space == null)
                    {
                        transaction.Abort();
                        return;
                    }

                    // Creates the annotation layer with the request colour only if it is missing;
                    // an existing layer keeps its own colour.
                    EnsureLayer(transaction, request.Document.Database, request.AnnotationLayerName, request.ColorIndex);
                    ObjectIdCollection annotationIds = CreateAnnotationEntities(space, transaction, cloudEntity, promptResult.Value, request.FinalCloudEntityId, request);
                    // Groups the cloud and the leader together; group errors are swallowed there,
                    // so the leader is still committed.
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
        /// Builds one framed multileader whose text box sits at the picked point and whose line
        /// starts on the cloud's bounding box; returns the cloud id and the leader id for grouping.
        /// </summary>
        private static ObjectIdCollection CreateAnnotationEntities(BlockTableRecord space, Transaction transaction, Entity cloudEntity, Point3d indexCenter, ObjectId cloudId, PendingCloudRequest request)
        {
            ObjectIdCollection result = new ObjectIdCollection();
            // The cloud id is put first so the group made from this collection holds the cloud as
            // well as the label.
            result.Add(cloudId);

            // GeometricExtents can throw for some entities; then a zero-size box at the picked
            // point is used, and the anchor becomes that point.
            Extents3d cloudExtents;
            try
            {
                cloudExtents = cloudEntity.GeometricExtents;
            }
            catch
            {
                cloudExtents = new Extents3d(indexCenter, indexCenter);
            }

            // At scale 50 the text height is 250 and the padding 100; the Max(1, ...) calls keep
            // both positive.
            double scaleDenominator = Math.Max(1, request?.ScaleDenominator ?? DefaultScaleDenominator);
            double indexHeight = Math.Max(1, IndexTextPaperHeight * scaleDenominator);
            double padding = Math.Max(1, IndexPaddingPaper * scaleDenominator);
            string reviewText = string.IsNullOrWhiteSpace(request?.AnnotationText) ? "批注文字" : request.AnnotationText.Trim();
            string secondaryText = BuildSecondaryAnnotationText(request);
            // "\\P" is the MText paragraph break, so the date and reviewer line appears under the
            // annotation text.
            string combinedText = string.IsNullOrWhiteSpace(secondaryText)
                ? reviewText
                : reviewText + "\\P" + secondaryText;
            // Width is estimated from the longer line in characters: at 1:50 the four-character
            // default text gives 4 × 250 × 0.95 + 2 × 100 = 1150, above the floor of 50 × 12 =
            // 600.
            int maxChars = Math.Max(reviewText.Length, secondaryText.Length);
            double indexWidth = Math.Max(scaleDenominator * 12, maxChars * indexHeight * 0.95 + padding * 2);
            Point3d boxAnchor = ResolveCloudAnchor(cloudExtents, indexCenter);
            // A point level with or right of the cloud's horizontal centre counts as right side,
            // and the leader end is pushed half the box width further right; otherwise it moves
            // left.
            bool isRightSide = indexCenter.X >= (cloudExtents.MinPoint.X + cloudExtents.MaxPoint.X) / 2.0;
            // The leader's last vertex lies half a box width beyond the picked point, away from
            // the cloud, while the text stays at the picked point.
            Point3d boxCenter = new Point3d(indexCenter.X + (isRightSide ? indexWidth / 2.0 : -indexWidth / 2.0), indexCenter.Y, 0);

            var text = new MText
            {
                Contents = combinedText,
                TextHeight = indexHeight,
                Attachment = AttachmentPoint.MiddleCenter,
                Width = Math.Max(1, indexWidth - padding * 2),
                Location = new Point3d(indexCenter.X, indexCenter.Y, 0)
            };

            // Framed text with no arrowhead and no landing gap; the leader line connects the cloud
            // edge to the label.
            var leader = new MLeader
            {
                Layer = request.AnnotationLayerName,
                ContentType = ContentType.MTextContent,
                MText = text,
                TextLocation = new Point3d(indexCenter.X, indexCenter.Y, 0),
                TextHeight = indexHeight,
                EnableFrameText = true,
                EnableLanding = true,
                EnableDogleg = false,
                LandingGap = 0,
                ArrowSize = 0
            };
            // SetDatabaseDefaults resets properties such as layer and colour to the database's
            // current values, so the layer and colours are set again after it.
            leader.SetDatabaseDefaults();
            leader.Layer = request.AnnotationLayerName;
            leader.ColorIndex = request.ColorIndex;
            leader.LeaderLineColor = GrxCAD.Colors.Color.FromColorIndex(GrxCAD.Colors.ColorMethod.ByAci, request.ColorIndex);
            leader.TextColor = GrxCAD.Colors.Color.FromColorIndex(GrxCAD.Colors.ColorMethod.ByAci, request.ColorIndex);

            // One leader with one line of two vertices: the anchor on the cloud box, then the
            // offset end point near the label.
            int leaderIndex = leader.AddLeader();
            int lineIndex = leader.AddLeaderLine(leaderIndex);
            leader.AddFirstVertex(lineIndex, boxAnchor);
            leader.AddLastVertex(lineIndex, boxCenter);

            space.AppendEntity(leader);
            transaction.AddNewlyCreatedDBObject(leader, true);
            result.Add(leader.ObjectId);

            return result;
        }

        /// <summary>
        /// Returns a point on the edge of the extents facing the picked point; horizontal distance
        /// from the centre decides unless the vertical distance is larger.
        /// </summary>
        private static Point3d ResolveCloudAnchor(Extents3d extents, Point3d indexCenter)
        {
            double centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
            double centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
            // For extents (0,0)-(100,50) and a pick at (200,30), the horizontal case wins and
            // gives (100,30), the right edge at the picked height.
            double anchorX = indexCenter.X < centerX ? extents.MinPoint.X : extents.MaxPoint.X;
            // Clamping keeps the anchor on the box edge even when the pick lies above or below the
            // box.
            double anchorY = Math.Max(extents.MinPoint.Y, Math.Min(extents.MaxPoint.Y, indexCenter.Y));

            // For the same box and a pick at (60,200), the vertical gap 175 exceeds the horizontal
            // gap 10, so the anchor becomes (60,50) on the top edge.
            if (Math.Abs(indexCenter.Y - centerY) > Math.Abs(indexCenter.X - centerX))
            {
                anchorX = Math.Max(extents.MinPoint.X, Math.Min(extents.MaxPoint.X, indexCenter.X));
                anchorY = indexCenter.Y < centerY ? extents.MinPoint.Y : extents.MaxPoint.Y;
            }

            return new Point3d(anchorX, anchorY, 0);
        }

        /// <summary>
        /// Adds the layer only when absent; the table is opened for read first and upgraded to
        /// write only in that case.
        /// </summary>
        private static void EnsureLayer(Transaction transaction, Database database, string layerName, short colorIndex)
        {
            var layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead, false) as LayerTable;
            if (layerTable == null || layerTable.Has(layerName))
            {
                return;
            }

            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord
            {
                Name = layerName,
                Color = GrxCAD.Colors.Color.FromColorIndex(GrxCAD.Colors.ColorMethod.ByAci, colorIndex)
            };
            layerTable.Add(layer);
            transaction.AddNewlyCreatedDBObject(layer, true);
        }

        /// <summary>
        /// Adds the ids to a new selectable group named with a millisecond timestamp; an empty or
        /// null collection, a missing dictionary or any exception leaves the drawing without a
        /// group.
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

                string groupName = "BRIBEVO_CLOUD_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                var group = new Group("智慧云线", true);
                groupDictionary.SetAt(groupName, group);
                transaction.AddNewlyCreatedDBObject(group, true);
                group.Append(ids);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Joins date and reviewer with two spaces when both exist; with one it returns that one
        /// alone, with neither an empty string.
        /// </summary>
        private static string BuildSecondaryAnnotationText(PendingCloudRequest request)
        {
            if (request == null)
            {
                return string.Empty;
            }

            string datePart = string.IsNullOrWhiteSpace(request.ReviewDateText) ? string.Empty : request.ReviewDateText.Trim();
            string reviewer = string.IsNullOrWhiteSpace(request.Reviewer) ? string.Empty : request.Reviewer.Trim();

            if (!string.IsNullOrWhiteSpace(datePart) && !string.IsNullOrWhiteSpace(reviewer))
            {
                return datePart + "  " + reviewer;
            }

            return datePart + reviewer;
        }

        /// <summary>
        /// Moves the cloud to the review-type layer, creating it if needed, and sets its colour and
        /// a by-layer lineweight.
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

            Polyline polyline = entity as Polyline;
            if (polyline == null)
            {
                return;
            }

            // Zero width is applied only to polylines; other entity types keep their width
            // settings.
            polyline.ConstantWidth = 0;
        }

        /// <summary>
        /// Sends a LISP expression that looks up the seed by handle and runs REVCLOUD on it with
        /// arc lengths scaled for the drawing; if handent finds nothing it prints a message
        /// instead.
        /// </summary>
        private static void QueueNativeRevCloudConversion(Document document, string seedHandle, double scaleDenominator)
        {
            if (document == null || string.IsNullOrWhiteSpace(seedHandle))
            {
                return;
            }

            // Backslashes and double quotes are escaped so the handle stays inside the LISP string
            // literal.
            string escapedHandle = EscapeLispString(seedHandle);
            string minArcLength = FormatLispNumber(GetArcLength(scaleDenominator, MinPaperArcLength));
            string maxArcLength = FormatLispNumber(GetArcLength(scaleDenominator, MaxPaperArcLength));
            // At scale 50 the arc arguments are written as 250 and 750.
            string lispExpression =
                "(vl-load-com) " +
                "(if (setq bribevoCloudObj (handent \"" + escapedHandle + "\")) " +
                $"(progn (command \"_.REVCLOUD\" \"_Arc\" {minArcLength} {maxArcLength} \"_Style\" \"_Normal\" \"_Object\" bribevoCloudObj \"_No\") (princ)) " +
                "(prompt \"\\n智慧云线源对象已失效，转换取消。\")) ";

            // The trailing newline submits the expression; it is queued, so REVCLOUD runs after
            // this event handler returns.
            document.SendStringToExecute(lispExpression + "\n", true, false, false);
        }

        /// <summary>
        /// The scale is clamped to at least 1, so a scale of 0 still yields the plain paper length,
        /// such as 5 and 15.
        /// </summary>
        private static double GetArcLength(double scaleDenominator, double paperArcLength)
        {
            return Math.Max(1, scaleDenominator) * paperArcLength;
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator is a dot, with up to three decimals:
        /// 12.5 stays "12.5" and 250 becomes "250".
        /// </summary>
        private static string FormatLispNumber(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Circle requests also accept polylines and ellipses; rectangle requests accept only
        /// polylines.
        /// </summary>
        private static bool IsSupportedSeedEntity(Entity entity, int shapeType)
        {
            if (entity == null)
            {
                return false;
            }

            if (shapeType == ShapeTypeCircle)
            {
                return entity is Circle || entity is Polyline || entity is Ellipse;
            }

            return entity is Polyline;
        }

        /// <summary>
        /// Treats a polyline as a cloud when it has at least three vertices and one bulge whose
        /// magnitude exceeds 1e-6; a straight-sided rectangle has only zero bulges and is rejected.
        /// </summary>
        private static bool IsLikelyRevCloudPolyline(Polyline polyline)
        {
            if (polyline == null || polyline.IsErased || polyline.NumberOfVertices < 3)
            {
                return false;
            }

            for (int index = 0; index < polyline.NumberOfVertices; index++)
            {
                if (Math.Abs(polyline.GetBulgeAt(index)) > 1e-6)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the current space for the supported entity with the highest handle above the given
        /// minimum; returns null on no match or on any exception.
        /// </summary>
        private static ObjectId ResolveSeedEntityFromCurrentSpace(Document document, int shapeType, long minimumHandleValue)
        {
            if (document?.Database == null)
            {
                return ObjectId.Null;
            }

            try
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false) as BlockTableRecord;
                    if (space == null)
                    {
                        return ObjectId.Null;
                    }

                    ObjectId bestMatch = ObjectId.Null;
                    // Starting from the minimum means an entity must be strictly newer than the
                    // flow's start to be chosen.
                    long bestHandleValue = minimumHandleValue;

                    foreach (ObjectId objectId in space)
                    {
                        Entity entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
                        if (entity == null || entity.IsErased || !IsSupportedSeedEntity(entity, shapeType))
                        {
                            continue;
                        }

                        // A handle that fails to parse becomes long.MinValue, which can never beat
                        // the current best.
                        long handleValue = TryParseHandleValue(entity.ObjectId.Handle.ToString(), out long parsedHandle)
                            ? parsedHandle
                            : long.MinValue;
                        if (handleValue > bestHandleValue)
                        {
                            bestHandleValue = handleValue;
                            bestMatch = entity.ObjectId;
                        }
                    }

                    return bestMatch;
                }
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Same newest-handle scan as the seed search, but only bulged polylines qualify; the
        /// minimum is usually the seed's handle value.
        /// </summary>
        private static ObjectId ResolveRevCloudEntityFromCurrentSpace(Document document, long minimumHandleValue)
        {
            if (document?.Database == null)
            {
                return ObjectId.Null;
            }

            try
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false) as BlockTableRecord;
                    if (space == null)
                    {
                        return ObjectId.Null;
                    }

                    ObjectId bestMatch = ObjectId.Null;
                    // Entities that are not polylines come back null from the cast and are
                    // rejected by IsLikelyRevCloudPolyline.
                    long bestHandleValue = minimumHandleValue;

                    foreach (ObjectId objectId in space)
                    {
                        var polyline = transaction.GetObject(objectId, OpenMode.ForRead, false) as Polyline;
                        if (!IsLikelyRevCloudPolyline(polyline))
                        {
                            continue;
                        }

                        long handleValue = TryParseHandleValue(polyline.ObjectId.Handle.ToString(), out long parsedHandle)
                            ? parsedHandle
                            : long.MinValue;
                        if (handleValue > bestHandleValue)
                        {
                            bestHandleValue = handleValue;
                            bestMatch = polyline.ObjectId;
                        }
                    }

                    return bestMatch;
                }
            }
            catch
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Reads only ids, not objects; an empty space, a missing database or an exception gives
        /// long.MinValue, so any later entity exceeds it.
        /// </summary>
        private static long GetCurrentSpaceMaxHandleValue(Document document)
        {
            if (document?.Database == null)
            {
                return long.MinValue;
            }

            try
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead, false) as BlockTableRecord;
                    if (space == null)
                    {
                        return long.MinValue;
                    }

                    long result = long.MinValue;
                    foreach (ObjectId objectId in space)
                    {
                        if (TryParseHandleValue(objectId.Handle.ToString(), out long handleValue) && handleValue > result)
                        {
                            result = handleValue;
                        }
                    }

                    return result;
                }
            }
            catch
            {
                return long.MinValue;
            }
        }

        /// <summary>
        /// Doubles backslashes first, then escapes quotes, so the added escape characters are not
        /// escaped a second time.
        /// </summary>
        private static string EscapeLispString(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Handles are hexadecimal text, so they are parsed with HexNumber; null is treated as
        /// empty and fails.
        /// </summary>
        private static bool TryParseHandleValue(string handle, out long value)
        {
            return long.TryParse(handle ?? string.Empty, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A null id gives an empty string, and so does a handle lookup that throws.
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
        /// Circle flows accept only CIRCLE; rectangle flows accept either RECTANG or RECTANGLE as
        /// the ending command name.
        /// </summary>
        private static bool IsExpectedSeedCommand(PendingCloudRequest request, string commandName)
        {
            if (request == null)
            {
                return false;
            }

            if (request.ShapeType == ShapeTypeCircle)
            {
                return string.Equals(commandName, "CIRCLE", StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(commandName, "RECTANG", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(commandName, "RECTANGLE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an entity opened for write, or null when none of the three candidates is a live
        /// bulged polyline.
        /// </summary>
        private static Entity ResolveFinalCloudEntity(Transaction transaction, PendingCloudRequest request)
        {
            if (transaction == null || request == null)
            {
                return null;
            }

            // The id recorded by HandleObjectAppended during the REVCLOUD stage is tried first.
            Entity cloudEntity = TryOpenValidCloudEntity(transaction, request.LastRevCloudEntityId);
            if (cloudEntity != null)
            {
                return cloudEntity;
            }

            // The seed passes only if it now has bulges, which covers a seed converted in place.
            cloudEntity = TryOpenValidCloudEntity(transaction, request.LastSeedEntityId);
            if (cloudEntity != null)
            {
                return cloudEntity;
            }

            // The scan runs in its own transaction; the id it finds is then opened in the caller's
            // transaction.
            ObjectId fallbackId = ResolveRevCloudEntityFromCurrentSpace(request.Document, request.SeedEntityHandleValue);
            return TryOpenValidCloudEntity(transaction, fallbackId);
        }

        /// <summary>
        /// Opens for write so the caller can restyle the entity; open failures, erased entities and
        /// non-cloud shapes all give null.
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

            Polyline polyline = entity as Polyline;
            if (polyline != null && IsLikelyRevCloudPolyline(polyline))
            {
                return entity;
            }

            return null;
        }

        /// <summary>
        /// Erases the original circle or rectangle once a separate cloud exists.
        /// </summary>
        private static void EraseSeedEntityIfNeeded(Transaction transaction, ObjectId seedId, ObjectId cloudId)
        {
            // Equal ids mean the cloud is the seed itself, so erasing it would remove the result.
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
        /// Static, so it unsubscribes the handlers of the service stored in the request; exceptions
        /// are ignored so cleanup never throws.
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
        /// Removes spaces and any leading underscores and dots and uppercases the rest, so
        /// "_.revcloud" compares equal to REVCLOUD.
        /// </summary>
        private static string NormalizeCommandName(CommandEventArgs e)
        {
            return (e?.GlobalCommandName ?? string.Empty).Trim().TrimStart('_', '.').ToUpperInvariant();
        }
    }
}
