using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using Bribevo.Core.Ui;
// The one title-block service of the three hosts: the AutoCAD and GstarCAD projects compile
// this file with their define, which picks the host API and the host's own type names.
#if AUTOCAD
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using ZwCadHostEnvironment = Bribevo.Host.AutoCAD.AutoCadHostEnvironment;
using ZwCadTitleBlockDialog = Bribevo.Host.AutoCAD.AutoCadTitleBlockDialog;
#elif GSTARCAD
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using Document = GrxCAD.ApplicationServices.Document;
using Polyline = GrxCAD.DatabaseServices.Polyline;
using ZwCadHostEnvironment = Bribevo.Host.GstarCAD.GcadCadHostEnvironment;
using ZwCadTitleBlockDialog = Bribevo.Host.GstarCAD.GcadCadTitleBlockDialog;
#else
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using Document = ZwSoft.ZwCAD.ApplicationServices.Document;
using Polyline = ZwSoft.ZwCAD.DatabaseServices.Polyline;
#endif
using WinForms = System.Windows.Forms;

#if AUTOCAD
namespace Bribevo.Host.AutoCAD
#elif GSTARCAD
namespace Bribevo.Host.GstarCAD
#else
namespace Bribevo.Host.ZWCAD
#endif
{
#if AUTOCAD
    internal sealed class AutoCadTitleBlockService
#elif GSTARCAD
    internal sealed class GcadCadTitleBlockService
#else
    internal sealed class ZwCadTitleBlockService
#endif
    {
        private static ZwCadTitleBlockDialog _dialog;
        private readonly ZwCadHostEnvironment _environment;
        private const double FrameScaleToleranceRatio = 0.04;
        private static readonly double[] CommonRecognitionScales = { 1d, 2d, 5d, 10d, 20d, 25d, 30d, 40d, 50d, 60d, 75d, 80d, 100d, 120d, 125d, 150d, 200d, 250d, 300d, 400d, 500d, 600d, 800d, 1000d, 1200d, 1500d, 2000d };
        private const double RecognitionScaleSnapToleranceRatio = 0.08d;
        private const double SameFrameToleranceRatio = 0.02;
        private const double NestedFrameCenterToleranceRatio = 0.12;
        private const double NestedFrameAreaGainRatio = 0.02;
        private const string FrameMetadataAppName = "BRIBEVO_TITLEBLOCK_FRAME";
        private const string DefaultFrameLayerName = "奕辰建筑图框";
        private const string FillLayerName = "BRIBEVO_图签填充";
        private const short FrameLayerColorIndex = 1;
        private const short FillLayerColorIndex = 2;
        private const double MarkerTextHeightAtScale100 = 1000d;
        private const double MarkerOffsetXAtScale100 = 250d;
        private const double MarkerGapAboveFrameAtScale100 = 180d;
        private const double MarkerPortraitRightGapAtScale100 = 180d;
        private FrameGeometry _extractionReferenceFrame;
        private RelativeRegion _singleNameExtractionRegion;
        private RelativeRegion _drawingNameExtractionRegion;
        private RelativeRegion _drawingNoExtractionRegion;
        private TextSampleSelection _drawingNoSampleSelection;
        private ContentFillSelection _contentFillSelection;
        private SourceBlockSelection _sourceBlockSelection;
        private TextSampleSelection _catalogTextSampleSelection;
        private TextSampleSelection _catalogNumberSampleSelection;
        private DirectoryRegionSelection _catalogSingleRegionSelection;
        private DirectoryRegionSelection _catalogDrawingNameRegionSelection;
        private DirectoryRegionSelection _catalogDrawingNoRegionSelection;
        private DirectoryCellSelection _catalogDrawingNameCellSelection;
        private DirectoryCellSelection _catalogDrawingNoCellSelection;
        private string _recognitionReferenceText = string.Empty;
        private string _singleNameExtractionPreview = string.Empty;
        private string _drawingNameExtractionPreview = string.Empty;
        private string _drawingNoExtractionPreview = string.Empty;

#if AUTOCAD
        public AutoCadTitleBlockService(ZwCadHostEnvironment environment)
#elif GSTARCAD
        public GcadCadTitleBlockService(ZwCadHostEnvironment environment)
#else
        public ZwCadTitleBlockService(ZwCadHostEnvironment environment)
#endif
        {
            // A null environment falls back to a default host environment, so members used on
            // _environment are never null references here.
            _environment = environment ?? new ZwCadHostEnvironment();
        }

        public void ShowPanel()
        {
            // One dialog is shared across service instances through the static field. It is
            // recreated only after it has been closed and disposed.
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new ZwCadTitleBlockDialog(this);
            }

            _dialog.RefreshSummary();

            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            // Showing a minimised form does not restore it, so the window state is reset before
            // the form is brought to the front.
            if (_dialog.WindowState == WinForms.FormWindowState.Minimized)
            {
                _dialog.WindowState = WinForms.FormWindowState.Normal;
            }

            _dialog.BringToFront();
            _dialog.Focus();
        }

        public string BuildEntrySummary()
        {
            string extractionSummary = new TitleBlockExtractionSyncService().BuildSummary();
            return string.Join(Environment.NewLine, new[]
            {
                "智慧图签主入口与主要链路已接通。",
                "图签识别、智能提取、智能填充、一键目录均已接入当前宿主链路。",
                "当前摘要仅用于状态展示，实际绘图与图层写入由宿主服务执行。",
                extractionSummary
            });
        }

        public int RecognizeFrames()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var settingsService = new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            SmartPrintSettings settings = settingsService.LoadOrCreateDefault();
            string frameLayerName = ResolveFrameLayerName(settings);
            _environment.LayerService.EnsureLayer(new CadLayerDefinition(frameLayerName, FrameLayerColorIndex));

            int createdCount = 0;
            // The layer is ensured before the document is locked and the transaction started.
            // Frame polylines assigned to it inside the transaction need it to exist.
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    List<FrameGeometry> existingFrames = CollectExistingFrames(modelSpace, transaction, frameLayerName);
                    List<FrameCandidate> candidates = CollectCandidates(modelSpace, transaction, frameLayerName, existingFrames);
                    // Committing even when there are no candidates ends the read-only transaction
                    // normally instead of letting it abort on dispose.
                    if (candidates.Count == 0)
                    {
                        transaction.Commit();
                        _environment.MessageService.WriteMessage("未识别到可生成的图框。");
                        return 0;
                    }

                    foreach (FrameCandidate candidate in candidates)
                    {
                        AppendRecognizedFrame(modelSpace, transaction, frameLayerName, candidate);
                        existingFrames.Add(candidate.Frame);
                        createdCount++;
                    }

                    transaction.Commit();
                }
            }

            _environment.MessageService.WriteMessage("智慧图签识别完成，新增图框 " + createdCount + " 个。");
            return createdCount;
        }

        public int ExtractTitleBlockData()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var settingsService = new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            SmartPrintSettings settings = settingsService.LoadOrCreateDefault();
            string frameLayerName = ResolveFrameLayerName(settings);
            FrameGeometry referenceFrame = PromptReferenceFrame(document, frameLayerName);
            if (referenceFrame == null)
            {
                _environment.MessageService.WriteMessage("请选择插件生成的图框矩形作为参考图框。");
                return 0;
            }

            RectRegion singleRegion = PromptRectRegion(document.Editor, "请选择“单体名称”区域");
            if (singleRegion == null)
            {
                return 0;
            }

            RectRegion drawingNameRegion = PromptRectRegion(document.Editor, "请选择“图名”区域");
            if (drawingNameRegion == null)
            {
                return 0;
            }

            RectRegion drawingNoRegion = PromptRectRegion(document.Editor, "请选择“图号”区域");
            if (drawingNoRegion == null)
            {
                return 0;
            }

            RelativeRegion singleRelative = RelativeRegion.FromAbsolute(referenceFrame, singleRegion);
            RelativeRegion drawingNameRelative = RelativeRegion.FromAbsolute(referenceFrame, drawingNameRegion);
            RelativeRegion drawingNoRelative = RelativeRegion.FromAbsolute(referenceFrame, drawingNoRegion);

            var records = new List<SmartPrintRecord>();
            string savePath;
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    List<FrameGeometry> frames = CollectFramesByReference(modelSpace, transaction, frameLayerName, referenceFrame);
                    List<TextItem> textItems = CollectTextItems(modelSpace, transaction);

                    foreach (FrameGeometry frame in frames)
                    {
                        records.Add(new SmartPrintRecord
                        {
                            FrameHandle = frame.Handle,
                            FrameLayer = frame.Layer,
                            TemplateKey = BuildTemplateKey(frame),
                            MinPoint = new CadPoint(frame.MinX, frame.MinY),
                            MaxPoint = new CadPoint(frame.MaxX, frame.MaxY),
                            SingleName = ExtractText(frame, singleRelative, textItems),
                            DrawingName = ExtractText(frame, drawingNameRelative, textItems),
                            DrawingNo = ExtractText(frame, drawingNoRelative, textItems)
                        });
                    }

                    transaction.Commit();
                }
            }

            // Records are saved after the transaction commits, so a save failure cannot roll back
            // drawing changes. The reference handle is stored alongside the records.
            savePath = new TitleBlockExtractionStoreService().SaveRecords(records, referenceFrame.Handle);
            _environment.MessageService.WriteMessage("智能提取完成，共保存 " + records.Count + " 个图框，位置: " + savePath);
            return records.Count;
        }

        public int FillDrawingNumbers()
        {
            IReadOnlyList<SmartPrintRecord> extractedRecords = new TitleBlockExtractionStoreService().LoadRecords();
            if (extractedRecords.Count == 0)
            {
                _environment.MessageService.WriteMessage("未找到智慧图签提取库，请先执行智能提取。");
                return 0;
            }

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var settingsService = new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            SmartPrintSettings settings = settingsService.LoadOrCreateDefault();
            string frameLayerName = ResolveFrameLayerName(settings);
            FrameGeometry referenceFrame = PromptReferenceFrame(document, frameLayerName);
            if (referenceFrame == null)
            {
                _environment.MessageService.WriteMessage("请选择插件生成的图框矩形作为参考图框。");
                return 0;
            }

            RectRegion drawingNoRegion = PromptRectRegion(document.Editor, "请选择“图号回填”区域");
            if (drawingNoRegion == null)
            {
                return 0;
            }

            RectRegion drawingNameRegion = PromptRectRegion(document.Editor, "请选择“图名回填”区域");
            if (drawingNameRegion == null)
            {
                return 0;
            }

            RectRegion singleNameRegion = PromptRectRegion(document.Editor, "请选择“单体名称回填”区域");
            if (singleNameRegion == null)
            {
                return 0;
            }

            RelativeRegion drawingNoRelative = RelativeRegion.FromAbsolute(referenceFrame, drawingNoRegion);
            RelativeRegion drawingNameRelative = RelativeRegion.FromAbsolute(referenceFrame, drawingNameRegion);
            RelativeRegion singleNameRelative = RelativeRegion.FromAbsolute(referenceFrame, singleNameRegion);
            double textHeight = PromptForDouble(document.Editor, "请输入回填字高<350>", 350d);
            int filledCount = 0;
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    _environment.LayerService.EnsureLayer(new CadLayerDefinition(FillLayerName, FillLayerColorIndex));
                    List<FrameGeometry> frames = CollectFramesByReference(modelSpace, transaction, frameLayerName, referenceFrame);
                    IReadOnlyList<SmartPrintRecord> orderedFrames = new SmartPrintRuleService().Sort(
                        frames.Select(ToRecord).ToList(),
                        SmartPrintOrderMode.ByFrameName);
                    IReadOnlyList<SmartPrintRecord> orderedExtraction = new SmartPrintRuleService().Sort(extractedRecords, SmartPrintOrderMode.ByFrameName);
                    // Cleanup runs for all three regions before any new text is appended, so text
                    // added in this pass is never erased by a later cleanup call.
                    CleanupFillTexts(modelSpace, transaction, frames, drawingNoRelative);
                    CleanupFillTexts(modelSpace, transaction, frames, drawingNameRelative);
                    CleanupFillTexts(modelSpace, transaction, frames, singleNameRelative);

                    // Frames and extracted records are paired by position after both are sorted by
                    // frame name, not by matching handles. If the frame set changes after
                    // extraction, values can move to different sheets. Frames beyond the extracted
                    // count, or with blank fields, get numbered placeholders. Example: the third
                    // frame gets "03".
                    for (int index = 0; index < orderedFrames.Count; index++)
                    {
                        SmartPrintRecord currentFrame = orderedFrames[index];
                        SmartPrintRecord extracted = index < orderedExtraction.Count ? orderedExtraction[index] : null;
                        string drawingNo = extracted != null && !string.IsNullOrWhiteSpace(extracted.DrawingNo) ? extracted.DrawingNo.Trim() : (index + 1).ToString("D2", CultureInfo.InvariantCulture);
                        string drawingName = extracted != null && !string.IsNullOrWhiteSpace(extracted.DrawingName) ? extracted.DrawingName.Trim() : "图纸" + (index + 1).ToString("D2", CultureInfo.InvariantCulture);
                        string singleName = extracted != null && !string.IsNullOrWhiteSpace(extracted.SingleName) ? extracted.SingleName.Trim() : "单体" + (index + 1).ToString("D2", CultureInfo.InvariantCulture);
                        // orderedFrames are records built from frames, so this lookup normally
                        // succeeds. The null check only guards against a handle mismatch.
                        FrameGeometry frame = frames.FirstOrDefault(item => string.Equals(item.Handle, currentFrame.FrameHandle, StringComparison.OrdinalIgnoreCase));
                        if (frame == null)
                        {
                            continue;
                        }

                        RectRegion drawingNoArea = drawingNoRelative.ToAbsolute(frame);
                        RectRegion drawingNameArea = drawingNameRelative.ToAbsolute(frame);
                        RectRegion singleNameArea = singleNameRelative.ToAbsolute(frame);
                        AppendCenteredText(modelSpace, transaction, drawingNo, drawingNoArea.Center, textHeight, FillLayerName, FillLayerColorIndex);
                        AppendCenteredText(modelSpace, transaction, drawingName, drawingNameArea.Center, textHeight, FillLayerName, FillLayerColorIndex);
                        AppendCenteredText(modelSpace, transaction, singleName, singleNameArea.Center, textHeight, FillLayerName, FillLayerColorIndex);
                        filledCount++;
                    }

                    transaction.Commit();
                }
            }

            _environment.MessageService.WriteMessage("智能填充完成，共回填图号/图名/单体名称 " + filledCount + " 个。");
            return filledCount;
        }

        public int OutputDirectoryCatalog()
        {
            return OutputOrderedCatalog(SmartPrintOrderMode.ByFrameName);
        }

        private int OutputOrderedCatalog(SmartPrintOrderMode orderMode)
        {
            IReadOnlyList<SmartPrintRecord> records = new TitleBlockExtractionStoreService().LoadRecords();
            if (records.Count == 0)
            {
                _environment.MessageService.WriteMessage("未找到智慧图签提取库，请先执行智能提取。");
                return 0;
            }

            CadPoint insertPoint = _environment.DraftingService.PromptForPoint("请选择目录插入点");
            if (insertPoint == null)
            {
                return 0;
            }

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            double textHeight = PromptForDouble(document.Editor, "请输入目录字高<350>", 350d);
            IReadOnlyList<SmartPrintRecord> orderedRecords = new SmartPrintRuleService().Sort(records, orderMode);
            int outputCount = 0;
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    _environment.LayerService.EnsureLayer(new CadLayerDefinition(FillLayerName, FillLayerColorIndex));
                    AppendText(modelSpace, transaction, "序号  图号  图名  单体名称", new Point3d(insertPoint.X, insertPoint.Y, 0d), textHeight, FillLayerName, FillLayerColorIndex);

                    for (int index = 0; index < orderedRecords.Count; index++)
                    {
                        SmartPrintRecord record = orderedRecords[index];
                        string line = string.Format(CultureInfo.InvariantCulture, "{0:D2}  {1}  {2}  {3}", index + 1, SafeText(record.DrawingNo), SafeText(record.DrawingName), SafeText(record.SingleName));
                        // Lines step down 1.8 text heights each, starting one step below the
                        // header. Example: at height 350, row 1 sits 630 below the insertion point
                        // and row 2 sits 1260 below it.
                        Point3d position = new Point3d(insertPoint.X, insertPoint.Y - (index + 1) * textHeight * 1.8, 0d);
                        AppendText(modelSpace, transaction, line, position, textHeight, FillLayerName, FillLayerColorIndex);
                        outputCount++;
                    }

                    transaction.Commit();
                }
            }

            _environment.MessageService.WriteMessage("一键目录输出完成，共输出 " + outputCount + " 条。");
            return outputCount;
        }

        public int PickRecognitionReference()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            RectRegion region = PromptRectRegion(document.Editor, "请选择识别参照范围");
            if (region == null)
            {
                return 0;
            }

            _recognitionReferenceText = string.Format(CultureInfo.InvariantCulture, "识别参照 X[{0:0},{1:0}] Y[{2:0},{3:0}]", region.MinX, region.MaxX, region.MinY, region.MaxY);
            return 1;
        }

        public int PickExtractionFrame()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var settingsService = new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            SmartPrintSettings settings = settingsService.LoadOrCreateDefault();
            _extractionReferenceFrame = PromptReferenceFrame(document, ResolveFrameLayerName(settings));
            return _extractionReferenceFrame == null ? 0 : 1;
        }

        public int PickSingleName()
        {
            return PickExtractionField("单体名称", region => _singleNameExtractionRegion = region, value => _singleNameExtractionPreview = value);
        }

        public int PickDrawingName()
        {
            return PickExtractionField("图名", region => _drawingNameExtractionRegion = region, value => _drawingNameExtractionPreview = value);
        }

        public int PickDrawingNo()
        {
            return PickExtractionField("图号", region => _drawingNoExtractionRegion = region, value => _drawingNoExtractionPreview = value);
        }

        public int ConfirmExtraction()
        {
            // All four picks must exist. The preview fields are not required, because an empty
            // preview is a valid result.
            if (_extractionReferenceFrame == null || _singleNameExtractionRegion == null || _drawingNameExtractionRegion == null || _drawingNoExtractionRegion == null)
            {
                _environment.MessageService.WriteMessage("请先完成参考图框、单体名称、图名、图号四步拾取。");
                return 0;
            }

            int count = SaveExtractionRecords(_extractionReferenceFrame, _singleNameExtractionRegion, _drawingNameExtractionRegion, _drawingNoExtractionRegion);
            // The session is kept when nothing was saved, so the user can adjust picks and confirm
            // again without redoing them.
            if (count > 0)
            {
                ResetExtractionSession();
            }

            return count;
        }

        public int PickDrawingNoSample()
        {
            _drawingNoSampleSelection = CaptureTextSampleSelection();
            return _drawingNoSampleSelection == null ? 0 : 1;
        }

        public int FillDrawingNumbers(int orderIndex, int startNumber)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            IReadOnlyList<SmartPrintRecord> extractedRecords = new TitleBlockExtractionStoreService().LoadRecords();
            if (extractedRecords.Count == 0)
            {
                _environment.MessageService.WriteMessage("未找到智慧图签提取库，请先执行智能提取。");
                return 0;
            }

            var settingsService = new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            SmartPrintSettings settings = settingsService.LoadOrCreateDefault();
            FrameGeometry referenceFrame = PromptReferenceFrame(document, ResolveFrameLayerName(settings));
            if (referenceFrame == null)
            {
                return 0;
            }

            RectRegion drawingNoRegion = PromptRectRegion(document.Editor, "请选择图号回填区域");
            if (drawingNoRegion == null)
            {
                return 0;
            }

            RelativeRegion drawingNoRelative = RelativeRegion.FromAbsolute(referenceFrame, drawingNoRegion);
            SmartPrintOrderMode orderMode = MapOrderMode(orderIndex);
            int filledCount = 0;
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    _environment.LayerService.EnsureLayer(new CadLayerDefinition(FillLayerName, FillLayerColorIndex));
                    List<FrameGeometry> frames = CollectFramesByReference(modelSpace, transaction, ResolveFrameLayerName(settings), referenceFrame);
                    IReadOnlyList<SmartPrintRecord> orderedFrames = new SmartPrintRuleService().Sort(
                        frames.Select(ToRecord).ToList(),
                        orderMode);
                    CleanupFillTexts(modelSpace, transaction, frames, drawingNoRelative);

                    for (int index = 0; index < orderedFrames.Count; index++)
                    {
                        // Numbers count up from startNumber in the chosen order, formatted with at
                        // least two digits. Example: start 7 gives 07, 08 and so on; 100 stays
                        // 100.
                        int number = startNumber + index;
                        SmartPrintRecord frameRecord = orderedFrames[index];
                        FrameGeometry frame = frames.FirstOrDefault(item => string.Equals(item.Handle, frameRecord.FrameHandle, StringComparison.OrdinalIgnoreCase));
                        if (frame == null)
                        {
                            continue;
                        }

                        RectRegion area = drawingNoRelative.ToAbsolute(frame);
                        AppendSampleText(modelSpace, transaction, number.ToString("D2", CultureInfo.InvariantCulture), area.Center, area, _drawingNoSampleSelection, FillLayerName, FillLayerColorIndex);
                        filledCount++;
                    }

                    transaction.Commit();
                }
            }

            _environment.MessageService.WriteMessage("智能图号填充完成，共填充 " + filledCount + " 张图纸。");
            return filledCount;
        }

        public int PickFillRegion()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var settingsService = new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            SmartPrintSettings settings = settingsService.LoadOrCreateDefault();
            FrameGeometry referenceFrame = PromptReferenceFrame(document, ResolveFrameLayerName(settings));
            if (referenceFrame == null)
            {
                return 0;
            }

            RectRegion fillRegion = PromptRectRegion(document.Editor, "请选择内容填充区域");
            if (fillRegion == null)
            {
                return 0;
            }

            RelativeRegion fillRelative = RelativeRegion.FromAbsolute(referenceFrame, fillRegion);
            _contentFillSelection = new ContentFillSelection
            {
                ReferenceFrame = referenceFrame,
                Region = fillRelative,
                Summary = string.Format(CultureInfo.InvariantCulture, "参照图框 {0:0}x{1:0}，区域 U[{2:0.###},{3:0.###}] V[{4:0.###},{5:0.###}]", referenceFrame.Width, referenceFrame.Height, fillRelative.MinU, fillRelative.MaxU, fillRelative.MinV, fillRelative.MaxV)
            };
            return 1;
        }

        public int PickFillBlock()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var entityOptions = new PromptEntityOptions("\n请选择要批量填充的块参照: ");
            entityOptions.SetRejectMessage("\n只能选择块参照。");
            entityOptions.AddAllowedClass(typeof(BlockReference), false);
            PromptEntityResult result = document.Editor.GetEntity(entityOptions);
            if (result.Status != PromptStatus.OK)
            {
                return 0;
            }

            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var blockReference = transaction.GetObject(result.ObjectId, OpenMode.ForRead, false) as BlockReference;
                    if (blockReference == null)
                    {
                        return 0;
                    }

                    _sourceBlockSelection = new SourceBlockSelection
                    {
                        Handle = blockReference.Handle.ToString(),
                        BlockName = GetBlockName(blockReference, transaction)
                    };
                    transaction.Commit();
                }
            }

            return 1;
        }

        public int FillCustomText(int orderIndex, string content)
        {
            if (_contentFillSelection == null)
            {
                _environment.MessageService.WriteMessage("请先点击“填充区域”，框选内容填充范围。");
                return 0;
            }

            // The lambda reads _contentFillSelection at call time. The null check above is what
            // keeps its Region usable inside FillFrames.
            int count = FillFrames(_contentFillSelection, MapOrderMode(orderIndex), (modelSpace, transaction, frame) =>
            {
                RectRegion region = _contentFillSelection.Region.ToAbsolute(frame);
                // Custom text reuses the drawing-number sample for style and height. With no
                // sample, the height comes from the region.
                AppendSampleText(modelSpace, transaction, content, region.Center, region, _drawingNoSampleSelection, FillLayerName, FillLayerColorIndex);
            });

            _environment.MessageService.WriteMessage("自定义文字填充完成，共填充 " + count + " 张图纸。");
            return count;
        }

        public int FillCustomBlock(int orderIndex)
        {
            if (_contentFillSelection == null)
            {
                _environment.MessageService.WriteMessage("请先点击“填充区域”，框选内容填充范围。");
                return 0;
            }

            if (_sourceBlockSelection == null || string.IsNullOrWhiteSpace(_sourceBlockSelection.Handle))
            {
                _environment.MessageService.WriteMessage("请先点击“选择块”，点选要复制填充的块。");
                return 0;
            }

            int count = FillFrames(_contentFillSelection, MapOrderMode(orderIndex), (modelSpace, transaction, frame) =>
            {
                InsertBlockIntoFrame(modelSpace, transaction, frame, _contentFillSelection.Region, _sourceBlockSelection);
            });

            _environment.MessageService.WriteMessage("插块填充完成，共填充 " + count + " 张图纸。");
            return count;
        }

        public int PickCatalogTextSample()
        {
            _catalogTextSampleSelection = CaptureTextSampleSelection();
            return _catalogTextSampleSelection == null ? 0 : 1;
        }

        public int PickCatalogNumberSample()
        {
            _catalogNumberSampleSelection = CaptureTextSampleSelection();
            return _catalogNumberSampleSelection == null ? 0 : 1;
        }

        public int PickCatalogSingleRegion()
        {
            _catalogSingleRegionSelection = CaptureDirectoryRegion("目录单体名称列");
            return _catalogSingleRegionSelection == null ? 0 : 1;
        }

        public int PickCatalogDrawingNameRegion()
        {
            _catalogDrawingNameRegionSelection = CaptureDirectoryRegion("目录图名列");
            return _catalogDrawingNameRegionSelection == null ? 0 : 1;
        }

        public int PickCatalogDrawingNameCell()
        {
            _catalogDrawingNameCellSelection = CaptureDirectoryCell("目录图名单格");
            return _catalogDrawingNameCellSelection == null ? 0 : 1;
        }

        public int PickCatalogDrawingNoRegion()
        {
            _catalogDrawingNoRegionSelection = CaptureDirectoryRegion("目录图号列");
            return _catalogDrawingNoRegionSelection == null ? 0 : 1;
        }

        public int PickCatalogDrawingNoCell()
        {
            _catalogDrawingNoCellSelection = CaptureDirectoryCell("目录图号单格");
            return _catalogDrawingNoCellSelection == null ? 0 : 1;
        }

        public int OutputDirectoryCatalog(int orderIndex)
        {
            return OutputOrderedCatalog(MapOrderMode(orderIndex));
        }

        public TitleBlockDialogState GetDialogState()
        {
            return new TitleBlockDialogState
            {
                RecognitionReferenceText = _recognitionReferenceText,
                FrameText = _extractionReferenceFrame == null ? string.Empty : string.Format(CultureInfo.InvariantCulture, "已选择参考图框 {0:0}x{1:0}", _extractionReferenceFrame.Width, _extractionReferenceFrame.Height),
                SingleNameText = _singleNameExtractionPreview,
                DrawingNameText = _drawingNameExtractionPreview,
                DrawingNoText = _drawingNoExtractionPreview,
                DrawingNoSampleText = _drawingNoSampleSelection?.Summary,
                FillRegionText = _contentFillSelection?.Summary,
                FillBlockText = _sourceBlockSelection == null ? string.Empty : _sourceBlockSelection.BlockName + " [句柄:" + _sourceBlockSelection.Handle + "]",
                CatalogTextSampleText = _catalogTextSampleSelection?.Summary,
                CatalogNumberSampleText = _catalogNumberSampleSelection?.Summary,
                CatalogSingleRegionText = _catalogSingleRegionSelection?.Summary,
                CatalogDrawingNameRegionText = _catalogDrawingNameRegionSelection?.Summary,
                CatalogDrawingNameCellText = _catalogDrawingNameCellSelection?.Summary,
                CatalogDrawingNoRegionText = _catalogDrawingNoRegionSelection?.Summary,
                CatalogDrawingNoCellText = _catalogDrawingNoCellSelection?.Summary
            };
        }

        private int PickExtractionField(string fieldName, Action<RelativeRegion> setRegion, Action<string> setPreview)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || _extractionReferenceFrame == null)
            {
                _environment.MessageService.WriteMessage("请先选择参考图框。");
                return 0;
            }

            RectRegion absoluteRegion = PromptRectRegion(document.Editor, "请选择" + fieldName + "区域");
            if (absoluteRegion == null)
            {
                return 0;
            }

            RelativeRegion relativeRegion = RelativeRegion.FromAbsolute(_extractionReferenceFrame, absoluteRegion);
            string preview = string.Empty;
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    List<TextItem> textItems = CollectTextItems(modelSpace, transaction);
                    preview = ExtractText(_extractionReferenceFrame, relativeRegion, textItems);
                    transaction.Commit();
                }
            }

            // Region and preview are stored only after a successful read. A cancelled pick leaves
            // the previous values in place.
            setRegion(relativeRegion);
            setPreview(preview);
            return 1;
        }

        private int SaveExtractionRecords(FrameGeometry referenceFrame, RelativeRegion singleRelative, RelativeRegion drawingNameRelative, RelativeRegion drawingNoRelative)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || referenceFrame == null)
            {
                return 0;
            }

            var settingsService = new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            SmartPrintSettings settings = settingsService.LoadOrCreateDefault();
            string frameLayerName = ResolveFrameLayerName(settings);
            var records = new List<SmartPrintRecord>();
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    List<FrameGeometry> frames = CollectFramesByReference(modelSpace, transaction, frameLayerName, referenceFrame);
                    List<TextItem> textItems = CollectTextItems(modelSpace, transaction);
                    foreach (FrameGeometry frame in frames)
                    {
                        records.Add(new SmartPrintRecord
                        {
                            FrameHandle = frame.Handle,
                            FrameLayer = frame.Layer,
                            TemplateKey = BuildTemplateKey(frame),
                            MinPoint = new CadPoint(frame.MinX, frame.MinY),
                            MaxPoint = new CadPoint(frame.MaxX, frame.MaxY),
                            SingleName = ExtractText(frame, singleRelative, textItems),
                            DrawingName = ExtractText(frame, drawingNameRelative, textItems),
                            DrawingNo = ExtractText(frame, drawingNoRelative, textItems)
                        });
                    }

                    transaction.Commit();
                }
            }

            string savePath = new TitleBlockExtractionStoreService().SaveRecords(records, referenceFrame.Handle);
            _environment.MessageService.WriteMessage("智能提取完成，共保存 " + records.Count + " 个图框，位置: " + savePath);
            return records.Count;
        }

        private int FillFrames(ContentFillSelection selection, SmartPrintOrderMode orderMode, Action<BlockTableRecord, Transaction, FrameGeometry> fillAction)
        {
            if (selection == null || selection.ReferenceFrame == null || selection.Region == null)
            {
                return 0;
            }

            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return 0;
            }

            var settingsService = new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            SmartPrintSettings settings = settingsService.LoadOrCreateDefault();
            string frameLayerName = ResolveFrameLayerName(settings);
            int filledCount = 0;
            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord modelSpace = GetModelSpace(transaction, document.Database);
                    if (modelSpace == null)
                    {
                        return 0;
                    }

                    _environment.LayerService.EnsureLayer(new CadLayerDefinition(FillLayerName, FillLayerColorIndex));
                    List<FrameGeometry> frames = CollectFramesByReference(modelSpace, transaction, frameLayerName, selection.ReferenceFrame);
                    IReadOnlyList<SmartPrintRecord> orderedFrames = new SmartPrintRuleService().Sort(
                        frames.Select(ToRecord).ToList(),
                        orderMode);
                    CleanupFillTexts(modelSpace, transaction, frames, selection.Region);

                    for (int index = 0; index < orderedFrames.Count; index++)
                    {
                        // Frames are matched to sorted records by handle, ignoring case, since
                        // handles are hexadecimal strings.
                        FrameGeometry frame = frames.FirstOrDefault(item => string.Equals(item.Handle, orderedFrames[index].FrameHandle, StringComparison.OrdinalIgnoreCase));
                        if (frame == null)
                        {
                            continue;
                        }

                        fillAction(modelSpace, transaction, frame);
                        filledCount++;
                    }

                    transaction.Commit();
                }
            }

            return filledCount;
        }

        private void ResetExtractionSession()
        {
            _extractionReferenceFrame = null;
            _singleNameExtractionRegion = null;
            _drawingNameExtractionRegion = null;
            _drawingNoExtractionRegion = null;
            _singleNameExtractionPreview = string.Empty;
            _drawingNameExtractionPreview = string.Empty;
            _drawingNoExtractionPreview = string.Empty;
        }

        private static SmartPrintOrderMode MapOrderMode(int orderIndex)
        {
            switch (orderIndex)
            {
                case 1:
                    return SmartPrintOrderMode.TopToBottomLeftToRight;
                case 2:
                    return SmartPrintOrderMode.BottomToTopRightToLeft;
                case 3:
                    return SmartPrintOrderMode.RightToLeftTopToBottom;
                default:
                    return SmartPrintOrderMode.ByFrameName;
            }
        }

        private TextSampleSelection CaptureTextSampleSelection()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return null;
            }

            var entityOptions = new PromptEntityOptions("\n请选择参照文字: ");
            entityOptions.SetRejectMessage("\n只能选择单行文字、多行文字或属性文字。");
            entityOptions.AddAllowedClass(typeof(DBText), false);
            entityOptions.AddAllowedClass(typeof(MText), false);
            entityOptions.AddAllowedClass(typeof(AttributeReference), false);

            PromptEntityResult result = document.Editor.GetEntity(entityOptions);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var entity = transaction.GetObject(result.ObjectId, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        return null;
                    }

                    var selection = new TextSampleSelection
                    {
                        TextHeight = GetEntityTextHeight(entity),
                        TextStyleName = GetEntityTextStyleName(entity, transaction)
                    };
                    selection.Summary = string.IsNullOrWhiteSpace(selection.TextStyleName)
                        ? "字高 " + selection.TextHeight.ToString("0.###", CultureInfo.InvariantCulture)
                        : selection.TextStyleName + " / 字高 " + selection.TextHeight.ToString("0.###", CultureInfo.InvariantCulture);
                    transaction.Commit();
                    return selection;
                }
            }
        }

        private DirectoryRegionSelection CaptureDirectoryRegion(string label)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return null;
            }

            RectRegion region = PromptRectRegion(document.Editor, "请选择" + label);
            if (region == null)
            {
                return null;
            }

            return new DirectoryRegionSelection
            {
                Region = region,
                Summary = string.Format(CultureInfo.InvariantCulture, "{0} X[{1:0.##},{2:0.##}] Y[{3:0.##},{4:0.##}]", label, region.MinX, region.MaxX, region.MinY, region.MaxY)
            };
        }

        private DirectoryCellSelection CaptureDirectoryCell(string label)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return null;
            }

            RectRegion region = PromptRectRegion(document.Editor, "请选择" + label);
            if (region == null)
            {
                return null;
            }

            return new DirectoryCellSelection
            {
                Region = region,
                Summary = string.Format(CultureInfo.InvariantCulture, "{0} X[{1:0.##},{2:0.##}] Y[{3:0.##},{4:0.##}]", label, region.MinX, region.MaxX, region.MinY, region.MaxY)
            };
        }

        private static void AppendSampleText(BlockTableRecord modelSpace, Transaction transaction, string text, Point3d position, RectRegion region, TextSampleSelection sample, string layerName, short colorIndex)
        {
            double height = region == null ? 0d : Math.Abs(region.MaxY - region.MinY);
            // The sample's height wins when it is positive. Otherwise the height is 65% of the
            // region height, but not less than 2.5. Example: a 400-unit-high region with no sample
            // gives 260.
            double fallbackHeight = sample != null && sample.TextHeight > 0.000001d ? sample.TextHeight : Math.Max(height * 0.65d, 2.5d);
            var databaseText = new DBText
            {
                TextString = text ?? string.Empty,
                Height = fallbackHeight
            };
            databaseText.Layer = layerName;
            databaseText.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            databaseText.HorizontalMode = TextHorizontalMode.TextCenter;
            databaseText.VerticalMode = TextVerticalMode.TextVerticalMid;
            databaseText.AlignmentPoint = position;
            if (sample != null && !string.IsNullOrWhiteSpace(sample.TextStyleName))
            {
                ObjectId styleId = ResolveTextStyleId(modelSpace.Database, transaction, sample.TextStyleName);
                if (!styleId.IsNull)
                {
                    databaseText.TextStyleId = styleId;
                }
            }

            modelSpace.AppendEntity(databaseText);
            transaction.AddNewlyCreatedDBObject(databaseText, true);
            // For centred text, AdjustAlignment must run after the text joins the database, so
            // that Position is recomputed from AlignmentPoint.
            databaseText.AdjustAlignment(modelSpace.Database);
        }

        private static double GetEntityTextHeight(Entity entity)
        {
            var text = entity as DBText;
            if (text != null)
            {
                return text.Height;
            }

            var multiLineText = entity as MText;
            if (multiLineText != null)
            {
                return multiLineText.TextHeight;
            }

            var attribute = entity as AttributeReference;
            return attribute == null ? 0d : attribute.Height;
        }

        private static string GetEntityTextStyleName(Entity entity, Transaction transaction)
        {
            ObjectId styleId = ObjectId.Null;
            var text = entity as DBText;
            if (text != null)
            {
                styleId = text.TextStyleId;
            }
            else
            {
                var multiLineText = entity as MText;
                if (multiLineText != null)
                {
                    styleId = multiLineText.TextStyleId;
                }
                else
                {
                    var attribute = entity as AttributeReference;
                    if (attribute != null)
                    {
                        styleId = attribute.TextStyleId;
                    }
                }
            }

            if (styleId.IsNull)
            {
                return string.Empty;
            }

            var textStyle = transaction.GetObject(styleId, OpenMode.ForRead, false) as TextStyleTableRecord;
            // The style name falls back to empty when the entity has no style or the style record
            // cannot be read. Callers then keep the default style.
            return textStyle == null ? string.Empty : textStyle.Name;
        }

        private static ObjectId ResolveTextStyleId(Database database, Transaction transaction, string styleName)
        {
            if (database == null || transaction == null || string.IsNullOrWhiteSpace(styleName))
            {
                return ObjectId.Null;
            }

            var textStyleTable = transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
            // An unknown style name returns Null, and the caller keeps the database's current text
            // style.
            if (textStyleTable == null || !textStyleTable.Has(styleName))
            {
                return ObjectId.Null;
            }

            return textStyleTable[styleName];
        }

        private static string GetBlockName(BlockReference blockReference, Transaction transaction)
        {
            if (blockReference == null)
            {
                return string.Empty;
            }

            try
            {
                // The dynamic block's base definition is preferred, so the name shown is not the
                // anonymous variant created by dynamic edits. Any failure falls back to the
                // reference's own definition.
                var dynamicRecord = transaction.GetObject(blockReference.DynamicBlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
                if (dynamicRecord != null && !string.IsNullOrWhiteSpace(dynamicRecord.Name))
                {
                    return dynamicRecord.Name;
                }
            }
            catch
            {
            }

            var record = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
            return record == null ? string.Empty : record.Name;
        }

        private static void InsertBlockIntoFrame(BlockTableRecord modelSpace, Transaction transaction, FrameGeometry frame, RelativeRegion relativeRegion, SourceBlockSelection sourceBlockSelection)
        {
            if (modelSpace == null || transaction == null || frame == null || relativeRegion == null || sourceBlockSelection == null)
            {
                return;
            }

            Database database = modelSpace.Database;
            if (database == null)
            {
                return;
            }

            Handle handle;
            try
            {
                // Handles are stored as hexadecimal strings. Parsing or lookup failures, such as
                // an erased or purged source block, make this frame a silent no-op instead of
                // aborting the whole fill.
                handle = new Handle(Convert.ToInt64(sourceBlockSelection.Handle, 16));
            }
            catch
            {
                return;
            }

            ObjectId objectId;
            try
            {
                objectId = database.GetObjectId(false, handle, 0);
            }
            catch
            {
                return;
            }

            var sourceBlock = transaction.GetObject(objectId, OpenMode.ForRead, false) as BlockReference;
            if (sourceBlock == null)
            {
                return;
            }

            RectRegion area = relativeRegion.ToAbsolute(frame);
            // The copy uses the source block's definition, layer, rotation, scale and colour. Its
            // insertion point is placed at the region centre, not the block's visual centre.
            // Attribute values are not copied.
            var inserted = new BlockReference(area.Center, sourceBlock.BlockTableRecord)
            {
                Layer = sourceBlock.Layer,
                Rotation = sourceBlock.Rotation,
                ScaleFactors = sourceBlock.ScaleFactors,
                Color = sourceBlock.Color
            };
            modelSpace.AppendEntity(inserted);
            transaction.AddNewlyCreatedDBObject(inserted, true);
        }

        private static string ResolveFrameLayerName(SmartPrintSettings settings)
        {
            // A blank or missing setting falls back to DefaultFrameLayerName. Every command must
            // resolve the layer the same way, or frames made by recognition will not be found by
            // extraction or filling.
            return string.IsNullOrWhiteSpace(settings?.FrameLayerName) ? DefaultFrameLayerName : settings.FrameLayerName;
        }

        private static BlockTableRecord GetModelSpace(Transaction transaction, Database database)
        {
            var blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (blockTable == null)
            {
                return null;
            }

            // Model space is opened for write because callers append entities through it.
            // Read-only callers hold the same write lock.
            return transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
        }

        private static List<FrameGeometry> CollectExistingFrames(BlockTableRecord modelSpace, Transaction transaction, string frameLayerName)
        {
            var frames = new List<FrameGeometry>();
            foreach (ObjectId objectId in modelSpace)
            {
                var polyline = transaction.GetObject(objectId, OpenMode.ForRead) as Polyline;
                if (polyline == null || !IsFramePolyline(polyline, frameLayerName))
                {
                    continue;
                }

                FrameGeometry frame = CreateFrameGeometry(polyline);
                if (frame != null)
                {
                    frames.Add(frame);
                }
            }

            return frames;
        }

        private static List<FrameCandidate> CollectCandidates(BlockTableRecord modelSpace, Transaction transaction, string frameLayerName, List<FrameGeometry> existingFrames)
        {
            var candidates = new List<FrameCandidate>();
            var sourceRectangles = new List<FrameGeometry>();
            foreach (ObjectId objectId in modelSpace)
            {
                var polyline = transaction.GetObject(objectId, OpenMode.ForRead) as Polyline;
                // IsCandidateRectangle rejects anything already on the frame layer. Generated
                // frames are therefore never read back as source geometry; they only take part
                // through existingFrames.
                if (!IsCandidateRectangle(polyline, frameLayerName))
                {
                    continue;
                }

                FrameGeometry frame = CreateFrameGeometry(polyline);
                // Rectangles under 100 drawing units on either side are ignored before matching.
                // This prunes small boxes such as title-block cells.
                if (frame == null || frame.Width < 100d || frame.Height < 100d)
                {
                    continue;
                }

                // Every rectangle that passes the size filter is recorded here before the
                // duplicate and match checks. This lets rectangles that match no standard sheet
                // still hide candidates nested inside them.
                sourceRectangles.Add(frame);
                // A rectangle already covered by a generated frame, or by a candidate taken
                // earlier in this pass, is skipped. Because of this, running recognition again
                // adds no duplicate frames.
                if (existingFrames.Any(item => IsSameFrame(item, frame)) || candidates.Any(item => IsSameFrame(item.Frame, frame)))
                {
                    continue;
                }

                MatchedFrame matched = TryMatchFrame(frame.Width, frame.Height);
                if (matched == null)
                {
                    continue;
                }

                candidates.Add(new FrameCandidate { Frame = frame, Matched = matched });
            }

            if (candidates.Count <= 1)
            {
                return candidates;
            }

            // A candidate is dropped if another candidate or any qualifying source rectangle
            // encloses it with noticeably more area. This keeps a sheet's inner border from being
            // tagged as its own frame inside the outer border. The IsSameFrame check stops the
            // candidate's own rectangle, or a coincident duplicate, from counting as its
            // container. Survivors are ordered largest area first, then from top to bottom, then
            // from left to right.
            return candidates
                .Where(candidate => !candidates.Any(other => other != candidate && ContainsNestedFrame(other.Frame, candidate.Frame)) &&
                                    !sourceRectangles.Any(other => !IsSameFrame(other, candidate.Frame) && ContainsNestedFrame(other, candidate.Frame)))
                .OrderByDescending(candidate => candidate.Frame.Width * candidate.Frame.Height)
                .ThenByDescending(candidate => candidate.Frame.Center.Y)
                .ThenBy(candidate => candidate.Frame.Center.X)
                .ToList();
        }

        private static void AppendRecognizedFrame(BlockTableRecord modelSpace, Transaction transaction, string frameLayerName, FrameCandidate candidate)
        {
            var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(candidate.Frame.MinX, candidate.Frame.MinY), 0d, 0d, 0d);
            polyline.AddVertexAt(1, new Point2d(candidate.Frame.MaxX, candidate.Frame.MinY), 0d, 0d, 0d);
            polyline.AddVertexAt(2, new Point2d(candidate.Frame.MaxX, candidate.Frame.MaxY), 0d, 0d, 0d);
            polyline.AddVertexAt(3, new Point2d(candidate.Frame.MinX, candidate.Frame.MaxY), 0d, 0d, 0d);
            polyline.Closed = true;
            polyline.Layer = frameLayerName;
            polyline.Color = Color.FromColorIndex(ColorMethod.ByAci, FrameLayerColorIndex);
            // The polyline must be appended and registered with the transaction before its
            // Database is set. WriteFrameMetadata returns early without one.
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
            WriteFrameMetadata(polyline, transaction, candidate);
            AppendRecognizedFrameMarker(modelSpace, transaction, candidate, frameLayerName);
        }

        private static void WriteFrameMetadata(Polyline polyline, Transaction transaction, FrameCandidate candidate)
        {
            if (polyline == null || transaction == null || candidate?.Matched == null)
            {
                return;
            }

            Database database = polyline.Database;
            if (database == null)
            {
                return;
            }

            EnsureRegApp(database, transaction, FrameMetadataAppName);
            // Assigning XData replaces any existing XData on the polyline. The application name
            // must be registered first, as EnsureRegApp does. The stored values are the frame name
            // and the unrounded scale denominator.
            polyline.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, FrameMetadataAppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, candidate.Matched.FrameName ?? string.Empty),
                new TypedValue((int)DxfCode.ExtendedDataReal, candidate.Matched.ScaleDenominator));
        }

        private static void EnsureRegApp(Database database, Transaction transaction, string appName)
        {
            var regAppTable = transaction.GetObject(database.RegAppTableId, OpenMode.ForRead) as RegAppTable;
            if (regAppTable == null || regAppTable.Has(appName))
            {
                return;
            }

            // The table is opened for read and upgraded only when the name is missing, so repeated
            // runs do not write to it.
            regAppTable.UpgradeOpen();
            var entity = new RegAppTableRecord
            {
                Name = appName
            };
            regAppTable.Add(entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
        }

        private static void AppendRecognizedFrameMarker(BlockTableRecord modelSpace, Transaction transaction, FrameCandidate candidate, string frameLayerName)
        {
            if (candidate == null || candidate.Frame == null || candidate.Matched == null)
            {
                return;
            }

            // Marker dimensions are defined at 1:100 and scaled linearly. Example: at 1:50 the
            // text is 500 high and sits 90 above the frame. The denominator is clamped to at least
            // 1, so the scale factor never reaches zero.
            double scaleFactor = Math.Max(candidate.Matched.ScaleDenominator, 1d) / 100d;
            double textHeight = MarkerTextHeightAtScale100 * scaleFactor;
            double offsetX = MarkerOffsetXAtScale100 * scaleFactor;
            double gapAboveFrame = MarkerGapAboveFrameAtScale100 * scaleFactor;
            double portraitRightGap = MarkerPortraitRightGapAtScale100 * scaleFactor;
            FrameGeometry frame = candidate.Frame;
            bool isPortrait = frame.Height > frame.Width;
            Point3d position;
            double rotationRadians = 0d;
            if (isPortrait)
            {
                // Portrait frames get the marker rotated a quarter turn clockwise along the right
                // edge, measured down from the top. Landscape frames get it above the top edge,
                // measured in from the left. Half the text height is added, so the gap is measured
                // from the edge to the text rather than to its baseline.
                position = new Point3d(frame.MaxX + portraitRightGap + (textHeight * 0.5d), frame.MaxY - offsetX, 0d);
                rotationRadians = -Math.PI * 0.5d;
            }
            else
            {
                position = new Point3d(frame.MinX + offsetX, frame.MaxY + gapAboveFrame + (textHeight * 0.5d), 0d);
            }

            string text = candidate.Matched.FrameName + " 1:" + candidate.Matched.ScaleDenominator.ToString("0", CultureInfo.InvariantCulture);
            AppendFrameMarkerText(
                modelSpace,
                transaction,
                text,
                position,
                textHeight,
                rotationRadians,
                frameLayerName,
                FrameLayerColorIndex);
        }

        /// <summary>
        /// Matches a rectangle to a standard sheet from DrawingFrameDefinition.All, whatever its
        /// orientation. For each definition, the short side is divided by the definition's short
        /// side and the long side by its long side. If both ratios agree within
        /// FrameScaleToleranceRatio (4%), their average is taken as the scale denominator. Example:
        /// a 59400 x 42000 rectangle against a 594 x 420 definition gives 100 and 100, so the match
        /// is 1:100. When several definitions pass, the one with the smallest relative disagreement
        /// wins.
        /// </summary>
        private static MatchedFrame TryMatchFrame(double width, double height)
        {
            double shortSide = Math.Min(width, height);
            double longSide = Math.Max(width, height);
            MatchedFrame best = null;
            double bestDelta = double.MaxValue;

            foreach (DrawingFrameDefinition definition in DrawingFrameDefinition.All)
            {
                double shortScale = shortSide / definition.ShortSideMm;
                double longScale = longSide / definition.LongSideMm;
                if (shortScale <= 0d || longScale <= 0d)
                {
                    continue;
                }

                // The disagreement is divided by the larger of the two scales, so it is a ratio no
                // greater than 1. A 4% limit therefore means the same thing at 1:1 and at 1:1000.
                double relativeDelta = Math.Abs(shortScale - longScale) / Math.Max(shortScale, longScale);
                if (relativeDelta > FrameScaleToleranceRatio)
                {
                    continue;
                }

                double averageScale = (shortScale + longScale) / 2d;
                // Averages outside 1 to 5000 are rejected even when the aspect ratio fits. This
                // keeps tiny boxes and drawing-wide rectangles from being read as sheets.
                if (averageScale < 1d || averageScale > 5000d)
                {
                    continue;
                }

                // Strict less-than means that on an exact tie the definition listed first in
                // DrawingFrameDefinition.All is kept.
                if (relativeDelta < bestDelta)
                {
                    bestDelta = relativeDelta;
                    best = new MatchedFrame
                    {
                        FrameName = definition.Name,
                        ScaleDenominator = averageScale
                    };
                }
            }

            return best;
        }

        private static bool TrySnapRecognitionScale(double scale, out double snappedScale)
        {
            snappedScale = 0d;
            if (scale <= 0d)
            {
                return false;
            }

            double bestScale = 0d;
            double bestDelta = double.MaxValue;
            foreach (double candidate in CommonRecognitionScales)
            {
                double delta = Math.Abs(scale - candidate) / Math.Max(candidate, 1d);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    bestScale = candidate;
                }
            }

            if (bestDelta > RecognitionScaleSnapToleranceRatio)
            {
                return false;
            }

            snappedScale = bestScale;
            return true;
        }

        private static FrameGeometry PromptReferenceFrame(Document document, string frameLayerName)
        {
            var entityOptions = new PromptEntityOptions("\n请选择插件图框矩形作为参考图框: ");
            entityOptions.SetRejectMessage("\n只能选择插件生成的图框矩形。");
            entityOptions.AddAllowedClass(typeof(Polyline), false);
            PromptEntityResult result = document.Editor.GetEntity(entityOptions);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            using (document.LockDocument())
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var polyline = transaction.GetObject(result.ObjectId, OpenMode.ForRead) as Polyline;
                    // Only closed four-vertex polylines on the frame layer are accepted as a
                    // reference. Returning null inside the using block disposes the transaction
                    // without committing it, which is harmless here because nothing was written.
                    if (polyline == null || !IsFramePolyline(polyline, frameLayerName))
                    {
                        return null;
                    }

                    FrameGeometry frame = CreateFrameGeometry(polyline);
                    transaction.Commit();
                    return frame;
                }
            }
        }

        private static List<FrameGeometry> CollectFramesByReference(BlockTableRecord modelSpace, Transaction transaction, string frameLayerName, FrameGeometry referenceFrame)
        {
            var frames = new List<FrameGeometry>();
            foreach (ObjectId objectId in modelSpace)
            {
                var polyline = transaction.GetObject(objectId, OpenMode.ForRead) as Polyline;
                if (polyline == null || !IsFramePolyline(polyline, frameLayerName))
                {
                    continue;
                }

                FrameGeometry frame = CreateFrameGeometry(polyline);
                if (frame == null || !IsSameSize(referenceFrame, frame))
                {
                    continue;
                }

                frames.Add(frame);
            }

            // Frames are returned from top to bottom, then from left to right, by centre. Callers
            // that re-sort by other modes look frames up by handle afterwards.
            return frames.OrderByDescending(item => item.Center.Y).ThenBy(item => item.Center.X).ToList();
        }

        private static List<TextItem> CollectTextItems(BlockTableRecord modelSpace, Transaction transaction)
        {
            var items = new List<TextItem>();
            foreach (ObjectId objectId in modelSpace)
            {
                var entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                CollectTextItemsFromEntity(items, entity, transaction, Matrix3d.Identity, 0);
            }

            return items;
        }

        /// <summary>
        /// Walks text, multiline text and block attributes into world coordinates. Nested blocks
        /// multiply their BlockTransform onto the parent transform. Recursion stops below depth 4,
        /// so text nested more than five block levels deep is never seen. Attributes are read from
        /// the reference itself, so their positions are used without the parent transform applied.
        /// </summary>
        private static void CollectTextItemsFromEntity(List<TextItem> items, Entity entity, Transaction transaction, Matrix3d transform, int depth)
        {
            if (entity == null || depth > 4)
            {
                return;
            }

            // Non-constant attribute definitions hold only default values; the attribute references
            // on the block reference carry the actual text.
            if (entity is AttributeDefinition attributeDefinition && !attributeDefinition.Constant)
            {
                return;
            }

            if (entity is DBText dbText)
            {
                items.Add(new TextItem(dbText.Position.TransformBy(transform), dbText.TextString));
                return;
            }

            if (entity is MText mText)
            {
                // Multiline text contents are normalised so that paragraph codes and line breaks
                // become single spaces. Other inline formatting codes stay in the text.
                items.Add(new TextItem(mText.Location.TransformBy(transform), NormalizeText(mText.Contents)));
                return;
            }

            if (!(entity is BlockReference blockReference))
            {
                return;
            }

            foreach (ObjectId attributeId in blockReference.AttributeCollection)
            {
                var attribute = transaction.GetObject(attributeId, OpenMode.ForRead, false) as AttributeReference;
                if (attribute != null)
                {
                    items.Add(new TextItem(attribute.Position.TransformBy(transform), attribute.TextString));
                }
            }

            var block = transaction.GetObject(blockReference.BlockTableRecord, OpenMode.ForRead, false) as BlockTableRecord;
            if (block == null)
            {
                return;
            }

            // The order matters. The child's block transform is applied first, then the
            // accumulated parent transform, so points travel from block space out to model space.
            Matrix3d nestedTransform = transform * blockReference.BlockTransform;
            foreach (ObjectId childId in block)
            {
                var child = transaction.GetObject(childId, OpenMode.ForRead, false) as Entity;
                CollectTextItemsFromEntity(items, child, transaction, nestedTransform, depth + 1);
            }
        }

        private static string ExtractText(FrameGeometry frame, RelativeRegion relativeRegion, List<TextItem> textItems)
        {
            RectRegion absoluteRegion = relativeRegion.ToAbsolute(frame);
            // Only the insertion point decides membership, not the text's extents. Text that
            // visibly overlaps the region but is inserted just outside it is missed. Matches are
            // joined from top to bottom, then from left to right.
            List<TextItem> matched = textItems
                .Where(item => absoluteRegion.Contains(item.Position) && !string.IsNullOrWhiteSpace(item.Text))
                .OrderByDescending(item => item.Position.Y)
                .ThenBy(item => item.Position.X)
                .ToList();
            if (matched.Count == 0)
            {
                return string.Empty;
            }

            return string.Join(" ", matched.Select(item => SafeText(item.Text)).Where(item => !string.IsNullOrWhiteSpace(item))).Trim();
        }

        private static void CleanupFillTexts(BlockTableRecord modelSpace, Transaction transaction, List<FrameGeometry> currentFrames, RelativeRegion relativeRegion)
        {
            // Old fill text is erased region by region before new text is added. Refilling the
            // same region does not stack duplicates. Text in other regions of the fill layer is
            // left in place.
            List<RectRegion> regions = currentFrames.Select(relativeRegion.ToAbsolute).ToList();
            foreach (ObjectId objectId in modelSpace)
            {
                var entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                // Only entities on the fill layer are touched. Text the user placed on other
                // layers inside the same region is never erased.
                if (entity == null || entity.IsErased || !string.Equals(entity.Layer, FillLayerName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Point3d position;
                if (entity is DBText text)
                {
                    // A zero AlignmentPoint is taken to mean left-justified text, whose Position
                    // is its anchor. Centred fill text, created by AppendCenteredText and
                    // AppendSampleText, is located by its alignment point.
                    position = text.AlignmentPoint == Point3d.Origin ? text.Position : text.AlignmentPoint;
                }
                else if (entity is MText mText)
                {
                    position = mText.Location;
                }
                else
                {
                    continue;
                }

                if (!regions.Any(region => region.Contains(position)))
                {
                    continue;
                }

                entity.UpgradeOpen();
                entity.Erase();
            }
        }

        private static void AppendCenteredText(BlockTableRecord modelSpace, Transaction transaction, string text, Point3d position, double textHeight, string layerName, short colorIndex)
        {
            var databaseText = new DBText
            {
                TextString = text ?? string.Empty,
                Height = textHeight
            };
            databaseText.Layer = layerName;
            databaseText.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            databaseText.HorizontalMode = TextHorizontalMode.TextCenter;
            databaseText.VerticalMode = TextVerticalMode.TextVerticalMid;
            databaseText.AlignmentPoint = position;
            modelSpace.AppendEntity(databaseText);
            transaction.AddNewlyCreatedDBObject(databaseText, true);
            // Same rule as in AppendSampleText: alignment is adjusted only after the text is in
            // the database.
            databaseText.AdjustAlignment(modelSpace.Database);
        }

        private static void AppendText(BlockTableRecord modelSpace, Transaction transaction, string text, Point3d position, double textHeight, string layerName, short colorIndex)
        {
            var databaseText = new DBText
            {
                TextString = text ?? string.Empty,
                Height = textHeight
            };
            databaseText.Layer = layerName;
            databaseText.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            databaseText.Position = position;
            // Left-justified text ignores AlignmentPoint. It is set equal to Position so that
            // CleanupFillTexts, which prefers a non-zero AlignmentPoint, still sees the real
            // anchor.
            databaseText.AlignmentPoint = position;
            modelSpace.AppendEntity(databaseText);
            transaction.AddNewlyCreatedDBObject(databaseText, true);
        }

        private static void AppendFrameMarkerText(BlockTableRecord modelSpace, Transaction transaction, string text, Point3d position, double textHeight, double rotationRadians, string layerName, short colorIndex)
        {
            var databaseText = new DBText
            {
                TextString = text ?? string.Empty,
                Height = textHeight
            };
            databaseText.Layer = layerName;
            databaseText.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            databaseText.Position = position;
            databaseText.Rotation = rotationRadians;
            modelSpace.AppendEntity(databaseText);
            transaction.AddNewlyCreatedDBObject(databaseText, true);
        }

        private static bool IsFramePolyline(Polyline polyline, string frameLayerName)
        {
            // Layer comparison ignores case, in line with how the CAD system treats layer names.
            return polyline != null && polyline.Closed && polyline.NumberOfVertices == 4 && string.Equals(polyline.Layer, frameLayerName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCandidateRectangle(Polyline polyline, string frameLayerName)
        {
            return polyline != null
                && polyline.Closed
                && polyline.NumberOfVertices == 4
                && !string.Equals(polyline.Layer, frameLayerName, StringComparison.OrdinalIgnoreCase)
                && IsOrthogonalRectangle(polyline);
        }

        private static bool IsOrthogonalRectangle(Polyline polyline)
        {
            if (polyline == null || !polyline.Closed || polyline.NumberOfVertices != 4)
            {
                return false;
            }

            bool hasHorizontal = false;
            bool hasVertical = false;
            for (int index = 0; index < 4; index++)
            {
                Point2d current = polyline.GetPoint2dAt(index);
                Point2d next = polyline.GetPoint2dAt((index + 1) % 4);
                double deltaX = Math.Abs(next.X - current.X);
                double deltaY = Math.Abs(next.Y - current.Y);
                // Each edge's tolerance is 0.1% of its longer component, with a floor of 1 unit.
                // Small drafting wobble still counts as axis-aligned. A diagonal edge, or a
                // zero-length one where both deltas fall within tolerance, fails the whole
                // polyline.
                double tolerance = Math.Max(Math.Max(deltaX, deltaY) * 0.001d, 1d);
                if (deltaX <= tolerance && deltaY > tolerance)
                {
                    hasVertical = true;
                    continue;
                }

                if (deltaY <= tolerance && deltaX > tolerance)
                {
                    hasHorizontal = true;
                    continue;
                }

                return false;
            }

            // Both orientations must be present. A degenerate shape whose four edges all run the
            // same way is not accepted as a rectangle.
            return hasHorizontal && hasVertical;
        }

        private static FrameGeometry CreateFrameGeometry(Polyline polyline)
        {
            Extents3d extents;
            try
            {
                extents = polyline.GeometricExtents;
            }
            catch
            {
                // Entities without valid extents, such as degenerate polylines, are skipped
                // instead of ending the scan.
                return null;
            }

            return new FrameGeometry
            {
                Handle = polyline.Handle.ToString(),
                Layer = polyline.Layer,
                MinX = extents.MinPoint.X,
                MinY = extents.MinPoint.Y,
                MaxX = extents.MaxPoint.X,
                MaxY = extents.MaxPoint.Y
            };
        }

        private static bool IsSameFrame(FrameGeometry left, FrameGeometry right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            // Size tolerance is 2% of the smaller of the two frames' sides, with a floor of 5
            // units. The centre tolerance is 5% of the left frame's shorter side, also floored at
            // 5. Example: two 84100 x 59400 frames count as the same when their widths differ by
            // at most about 1682, their heights by at most 1188, and their centres lie within 2970
            // of each other.
            double widthTolerance = Math.Max(Math.Min(left.Width, right.Width) * SameFrameToleranceRatio, 5d);
            double heightTolerance = Math.Max(Math.Min(left.Height, right.Height) * SameFrameToleranceRatio, 5d);
            double centerTolerance = Math.Max(Math.Min(left.Width, left.Height) * 0.05d, 5d);
            return Math.Abs(left.Width - right.Width) <= widthTolerance
                && Math.Abs(left.Height - right.Height) <= heightTolerance
                && left.Center.GetDistanceTo(right.Center) <= centerTolerance;
        }

        private static bool IsSameSize(FrameGeometry reference, FrameGeometry candidate)
        {
            if (reference == null || candidate == null)
            {
                return false;
            }

            // Unlike IsSameFrame, this ignores position, so every frame of the reference's size
            // anywhere in model space qualifies. Tolerances are 2% of the reference's own sides,
            // with a floor of 5 units.
            double widthTolerance = Math.Max(reference.Width * SameFrameToleranceRatio, 5d);
            double heightTolerance = Math.Max(reference.Height * SameFrameToleranceRatio, 5d);
            return Math.Abs(reference.Width - candidate.Width) <= widthTolerance
                && Math.Abs(reference.Height - candidate.Height) <= heightTolerance;
        }

        private static bool ContainsFrame(FrameGeometry outer, FrameGeometry inner)
        {
            if (outer == null || inner == null || ReferenceEquals(outer, inner))
            {
                return false;
            }

            // The edge tolerance is 0.5% of the outer frame's shorter side, never less than 5
            // units. This lets borders that are drawn slightly overlapping still count as
            // contained.
            double tolerance = Math.Max(Math.Min(outer.Width, outer.Height) * 0.005d, 5d);
            return outer.MinX <= inner.MinX + tolerance
                && outer.MinY <= inner.MinY + tolerance
                && outer.MaxX >= inner.MaxX - tolerance
                && outer.MaxY >= inner.MaxY - tolerance;
        }

        private static bool ContainsNestedFrame(FrameGeometry outer, FrameGeometry inner)
        {
            if (!ContainsFrame(outer, inner))
            {
                return false;
            }

            double outerArea = outer.Width * outer.Height;
            double innerArea = inner.Width * inner.Height;
            // The outer frame must exceed the inner one's area by more than 2%. Two near-identical
            // rectangles that contain each other within tolerance are therefore not treated as
            // nested.
            return outerArea > innerArea * 1.02d;
        }

        private static RectRegion PromptRectRegion(Editor editor, string promptText)
        {
            // The second prompt draws a rubber-band box from the first point. FromPoints
            // normalises the corners, so they may be picked in any order.
            PromptPointResult firstPoint = editor.GetPoint("\n" + promptText + "，第一角点: ");
            if (firstPoint.Status != PromptStatus.OK)
            {
                return null;
            }

            var cornerOptions = new PromptCornerOptions("\n" + promptText + "，对角点: ", firstPoint.Value);
            PromptPointResult secondPoint = editor.GetCorner(cornerOptions);
            if (secondPoint.Status != PromptStatus.OK)
            {
                return null;
            }

            return RectRegion.FromPoints(firstPoint.Value, secondPoint.Value);
        }

        private static double PromptForDouble(Editor editor, string prompt, double defaultValue)
        {
            var options = new PromptStringOptions("\n" + prompt)
            {
                AllowSpaces = false
            };
            PromptResult result = editor.GetString(options);
            if (result.Status != PromptStatus.OK)
            {
                return defaultValue;
            }

            double value;
            // Input is parsed with the invariant culture, so a comma decimal separator is not
            // accepted. Cancel, empty or unparseable input gives the default. Zero and negative
            // values are passed through unchanged.
            return double.TryParse(result.StringResult, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        private static SmartPrintRecord ToRecord(FrameGeometry frame)
        {
            return new SmartPrintRecord
            {
                FrameHandle = frame.Handle,
                FrameLayer = frame.Layer,
                MinPoint = new CadPoint(frame.MinX, frame.MinY),
                MaxPoint = new CadPoint(frame.MaxX, frame.MaxY)
            };
        }

        private static string BuildTemplateKey(FrameGeometry frame)
        {
            // The key rounds size to three decimals and includes the layer. Frames of equal size
            // on different layers get different keys.
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1:0.###}|{2:0.###}", frame.Layer ?? string.Empty, frame.Width, frame.Height);
        }

        private static string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // The multiline text paragraph code is replaced before spaces are collapsed. Runs of
            // any length then shrink to a single space.
            string normalized = value.Replace("\\P", " ").Replace("\r", " ").Replace("\n", " ");
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized.Trim();
        }

        private static string SafeText(string value)
        {
            // Unlike NormalizeText, the result is never null-dependent on the input, so it can be
            // concatenated directly into catalogue lines.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : NormalizeText(value);
        }

        private sealed class MatchedFrame
        {
            public string FrameName { get; set; }
            public double ScaleDenominator { get; set; }
        }

        private sealed class TextSampleSelection
        {
            public double TextHeight { get; set; }
            public string TextStyleName { get; set; }
            public string Summary { get; set; }
        }

        private sealed class ContentFillSelection
        {
            public FrameGeometry ReferenceFrame { get; set; }
            public RelativeRegion Region { get; set; }
            public string Summary { get; set; }
        }

        private sealed class SourceBlockSelection
        {
            public string Handle { get; set; }
            public string BlockName { get; set; }
        }

        private sealed class DirectoryRegionSelection
        {
            public RectRegion Region { get; set; }
            public string Summary { get; set; }
        }

        private sealed class DirectoryCellSelection
        {
            public RectRegion Region { get; set; }
            public string Summary { get; set; }
        }

        private sealed class FrameCandidate
        {
            public FrameGeometry Frame { get; set; }
            public MatchedFrame Matched { get; set; }
        }

        private sealed class FrameGeometry
        {
            public string Handle { get; set; }
            public string Layer { get; set; }
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
            /// <summary>
            /// Abs keeps width and height positive whatever order the extents arrive in.
            /// </summary>
            public double Width => Math.Abs(MaxX - MinX);
            public double Height => Math.Abs(MaxY - MinY);
            /// <summary>
            /// Uses Point2d, so distance checks in IsSameFrame ignore elevation.
            /// </summary>
            public Point2d Center => new Point2d((MinX + MaxX) / 2d, (MinY + MaxY) / 2d);
        }

        private sealed class TextItem
        {
            public TextItem(Point3d position, string text)
            {
                Position = position;
                // Null text is stored as empty, so later whitespace filtering never sees null.
                Text = text ?? string.Empty;
            }

            public Point3d Position { get; }
            public string Text { get; }
        }

        private sealed class RectRegion
        {
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }

            public Point3d Center => new Point3d((MinX + MaxX) / 2d, (MinY + MaxY) / 2d, 0d);

            /// <summary>
            /// Bounds are inclusive, so a point exactly on an edge counts as inside.
            /// </summary>
            public bool Contains(Point3d point)
            {
                return point.X >= MinX && point.X <= MaxX && point.Y >= MinY && point.Y <= MaxY;
            }

            public static RectRegion FromPoints(Point3d first, Point3d second)
            {
                return new RectRegion
                {
                    MinX = Math.Min(first.X, second.X),
                    MinY = Math.Min(first.Y, second.Y),
                    MaxX = Math.Max(first.X, second.X),
                    MaxY = Math.Max(first.Y, second.Y)
                };
            }
        }

        private sealed class RelativeRegion
        {
            public double MinU { get; set; }
            public double MinV { get; set; }
            public double MaxU { get; set; }
            public double MaxV { get; set; }

            /// <summary>
            /// Maps the fractions back against a frame's own minimum corner and size. A region
            /// stays in the same relative place even when the target frame differs slightly in size
            /// from the reference.
            /// </summary>
            public RectRegion ToAbsolute(FrameGeometry frame)
            {
                return new RectRegion
                {
                    MinX = frame.MinX + frame.Width * MinU,
                    MaxX = frame.MinX + frame.Width * MaxU,
                    MinY = frame.MinY + frame.Height * MinV,
                    MaxY = frame.MinY + frame.Height * MaxV
                };
            }

            /// <summary>
            /// Stores a picked region as fractions of the reference frame, so it can be mapped onto
            /// any frame of similar size. Example: on a frame spanning X 0 to 1000, a region from
            /// 800 to 950 becomes U 0.8 to 0.95. The reference frame must have non-zero width and
            /// height, or the fractions become infinite or NaN. Picks outside the frame give values
            /// below 0 or above 1; these are kept as they are.
            /// </summary>
            public static RelativeRegion FromAbsolute(FrameGeometry referenceFrame, RectRegion absoluteRegion)
            {
                return new RelativeRegion
                {
                    MinU = (absoluteRegion.MinX - referenceFrame.MinX) / referenceFrame.Width,
                    MaxU = (absoluteRegion.MaxX - referenceFrame.MinX) / referenceFrame.Width,
                    MinV = (absoluteRegion.MinY - referenceFrame.MinY) / referenceFrame.Height,
                    MaxV = (absoluteRegion.MaxY - referenceFrame.MinY) / referenceFrame.Height
                };
            }
        }
    }
}
