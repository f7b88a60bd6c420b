/*
 * Connects ZWCAD to the shared smart-print pipeline and turns each panel action into a text
 * message for the caller to show. Most actions reload settings from the default settings path,
 * build jobs from the open drawing with ZwCadSmartPrintJobBuilder, and pass them to plan, export
 * or executor services. One smart-print dialog is kept in a static field shared by every service
 * instance and is rebuilt only when missing or disposed. Printing drives a status dialog that the
 * executor updates and that ends as complete, cancelled or failed. The second class lets a generic
 * stair dialog call ZwCadSmartStairService through a forwarding adapter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Bribevo.Core.Ui;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Host.ZWCAD
{
    internal sealed partial class ZwCadSmartPrintService
    {
        /// <summary>
        /// Never null after construction, because the constructor substitutes a fresh host
        /// environment when none is passed.
        /// </summary>
        private readonly ZwCadHostEnvironment _environment;
        /// <summary>
        /// May be null; OpenTitleBlockPanel uses a null-conditional call, so a missing service
        /// makes that action a no-op.
        /// </summary>
        private readonly ZwCadTitleBlockService _titleBlockService;
        /// <summary>
        /// May be null; ReturnToMainPanel then does nothing.
        /// </summary>
        private readonly Action _returnToMainAction;

        public ZwCadSmartPrintService(
            ZwCadHostEnvironment environment,
            ZwCadTitleBlockService titleBlockService,
            Action returnToMainAction)
        {
            _environment = environment ?? new ZwCadHostEnvironment();
            _titleBlockService = titleBlockService;
            _returnToMainAction = returnToMainAction;
        }

        /// <summary>
        /// Reuses the shared dialog, refreshes its summary on every call so a reopened panel shows
        /// current settings, shows it if hidden, restores it if minimized, then brings it forward.
        /// Each step is logged so a failure can be placed in the diagnostic log.
        /// </summary>
        public void ShowPanel()
        {
            UiPanelDiagnosticLogService.Write("ZWCAD SmartPrint ShowPanel begin.");
            try
            {
                if (_dialog == null || _dialog.IsDisposed)
                {
                    UiPanelDiagnosticLogService.Write("ZWCAD SmartPrint creating dialog.");
                    _dialog = new ZwCadSmartPrintDialog(this);
                }

                UiPanelDiagnosticLogService.Write("ZWCAD SmartPrint refresh summary.");
                _dialog.RefreshSummary();
                if (!_dialog.Visible)
                {
                    UiPanelDiagnosticLogService.Write("ZWCAD SmartPrint show dialog.");
                    _dialog.Show();
                }

                if (_dialog.WindowState == FormWindowState.Minimized)
                {
                    _dialog.WindowState = FormWindowState.Normal;
                }

                _dialog.BringToFront();
                _dialog.Focus();
                UiPanelDiagnosticLogService.Write("ZWCAD SmartPrint ShowPanel success.");
            }
            catch (Exception ex)
            {
                // Dropping the reference makes the next ShowPanel build a new dialog instead of
                // reusing one left in an unknown state; the error and log path go to the CAD
                // message output.
                _dialog = null;
                UiPanelDiagnosticLogService.WriteException("ZWCAD SmartPrint ShowPanel", ex);
                _environment.MessageService.WriteMessage("智慧打印面板打开失败: " + ex.Message + Environment.NewLine + "日志: " + UiPanelDiagnosticLogService.LogPath);
            }
        }

        /// <summary>
        /// Reads from disk on every call with a new settings service and no cache, so values saved
        /// by SaveSettings are seen by the very next operation.
        /// </summary>
        public SmartPrintSettings LoadSettings()
        {
            return new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath())
                .LoadOrCreateDefault();
        }

        public void SaveSettings(SmartPrintSettings settings)
        {
            // A null argument writes the default settings, replacing whatever was stored.
            new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath()).Save(
                settings ?? SmartPrintSettings.CreateDefault());
        }

        public IReadOnlyList<string> GetAvailableDevices()
        {
            // The asset install step runs before the catalog is queried, so the returned list
            // reflects the state after that step.
            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(HostCadPlatform.ZwCad);
            return SmartPrintAssetCatalog.GetAvailableDevices(HostCadPlatform.ZwCad);
        }

        public IReadOnlyList<string> GetAvailablePlotStyles()
        {
            // Same ordering as for devices: styles are synchronized before they are listed.
            SmartPrintStyleAssetService.EnsureSynchronized(HostCadPlatform.ZwCad);
            return SmartPrintAssetCatalog.GetAvailablePlotStyles(HostCadPlatform.ZwCad);
        }

        public string BuildPanelSummary()
        {
            var builder = new StringBuilder();
            builder.AppendLine(BuildSettingsSummary(false));
            builder.AppendLine(new TitleBlockExtractionSyncService(null).BuildSummary());
            return builder.ToString();
        }

        /// <summary>
        /// The flag only adds a marker line at the top; settings are still loaded fresh. Text
        /// values pass through Safe, so null or blank fields print as empty text and others are
        /// trimmed.
        /// </summary>
        public string BuildSettingsSummary(bool readOnly)
        {
            SmartPrintSettings settings = LoadSettings();
            var builder = new StringBuilder();
            if (readOnly)
            {
                builder.AppendLine("[只读摘要模式]");
            }
            builder.AppendLine("智慧打印设置");
            builder.AppendLine("配置文件: " + SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            builder.AppendLine("输出目录: " + Safe(settings.OutputDirectory));
            builder.AppendLine("PDF设备: " + Safe(settings.PdfDeviceName));
            builder.AppendLine("输出格式: " + Safe(settings.OutputFormat));
            builder.AppendLine("打印样式: " + Safe(settings.PlotStyleTable));
            builder.AppendLine("图框图层: " + Safe(settings.FrameLayerName));
            builder.AppendLine("范围模式: " + settings.RangeMode);
            builder.AppendLine("排序方式: " + settings.OrderMode);
            builder.AppendLine("命名模式: " + SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode));
            builder.AppendLine("命名模板: " + Safe(settings.SingleFileNamePattern));
            builder.AppendLine("合并PDF: " + settings.MergePdf);
            builder.AppendLine("打印后打开: " + settings.OpenAfterPublish);
            return builder.ToString();
        }

        /// <summary>
        /// The task count covers every job, but at most limit lines are listed, with a floor of
        /// one: limit 0 or -5 still lists one job, and an empty job list lists none. File names are
        /// always built with a .pdf extension, whatever OutputFormat says.
        /// </summary>
        public string PreviewCurrentJobs(int limit = 20)
        {
            SmartPrintSettings settings = LoadSettings();
            IReadOnlyList<SmartPrintJob> jobs = BuildCurrentJobs(settings);
            var builder = new StringBuilder();
            builder.AppendLine("当前图纸打印任务预览");
            builder.AppendLine("任务数: " + jobs.Count);
            builder.AppendLine("范围模式: " + settings.RangeMode);
            builder.AppendLine("排序方式: " + settings.OrderMode);
            builder.AppendLine("命名模式: " + SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode));
            SmartPrintRuleService ruleService = new SmartPrintRuleService();
            foreach (SmartPrintJob job in jobs.Take(Math.Max(1, limit)))
            {
                builder.AppendLine("- " + job.SequenceText + " | " + Safe(job.DrawingNo) + " | " + Safe(job.DrawingName) + " | " + ruleService.BuildSingleFileName(job, ".pdf", settings));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds jobs and a plan from the current drawing, then writes a text job list, a JSON
        /// manifest and a plan file under fixed names; the returned message lists the three paths
        /// the export services report.
        /// </summary>
        public string ExportPackage()
        {
            SmartPrintSettings settings = LoadSettings();
            IReadOnlyList<SmartPrintJob> jobs = BuildCurrentJobs(settings);
            IReadOnlyList<SmartPrintPlanItem> plan = new SmartPrintPlanService().BuildPlan(jobs, settings);
            var exportService = new SmartPrintJobExportService();
            var planExportService = new SmartPrintPlanExportService();
            string txtPath = exportService.ExportJobs(jobs, settings, "smartprint_package.txt");
            string jsonPath = exportService.ExportJsonManifest(jobs, settings, "smartprint_package.json");
            string planPath = planExportService.ExportPlan(plan, settings, "smartprint_plan.txt");
            return "已导出智慧打印任务包:" + Environment.NewLine + txtPath + Environment.NewLine + jsonPath + Environment.NewLine + planPath;
        }

        public string ExportPlan()
        {
            SmartPrintSettings settings = LoadSettings();
            IReadOnlyList<SmartPrintJob> jobs = BuildCurrentJobs(settings);
            IReadOnlyList<SmartPrintPlanItem> plan = new SmartPrintPlanService().BuildPlan(jobs, settings);
            string path = new SmartPrintPlanExportService().ExportPlan(plan, settings, "smartprint_plan.txt");
            // The summary comes from a second plan service instance, working on the same plan list
            // that was just exported.
            return "已导出打印计划: " + path + Environment.NewLine + Environment.NewLine + new SmartPrintPlanService().BuildSummaryText(plan);
        }

        /// <summary>
        /// Runs on the calling thread: jobs are built, planned, paired with their planned output
        /// paths, and handed to the executor together with a modeless status dialog.
        /// </summary>
        public string ExecutePrint()
        {
            SmartPrintSettings settings = LoadSettings();
            IReadOnlyList<SmartPrintJob> sourceJobs = BuildCurrentJobs(settings);
            List<SmartPrintJob> printJobs = PlanToJobs(new SmartPrintPlanService().BuildPlan(sourceJobs, settings), sourceJobs).ToList();
            // The logged job count is the source count, taken before the plan is applied.
            SmartPrintDiagnosticLogService.Write("SmartPrint execute begin, jobs=" + sourceJobs.Count + ", outputFormat=" + (settings.OutputFormat ?? string.Empty) + ", device=" + (settings.PdfDeviceName ?? string.Empty));
            var statusDialog = new SmartPrintStatusDialog(printJobs);
            statusDialog.Show();
            statusDialog.Refresh();
            // Refresh plus DoEvents lets the status dialog paint before the executor blocks this
            // thread for the whole print run.
            System.Windows.Forms.Application.DoEvents();
            try
            {
                int count = new ZwCadSmartPrintExecutor().Execute(printJobs, settings, statusDialog);
                SmartPrintDiagnosticLogService.Write("SmartPrint execute success, count=" + count);
                // Cancellation is only checked once the executor returns, so count is the number
                // of sheets finished before the stop took effect.
                if (statusDialog.IsCancellationRequested)
                {
                    statusDialog.Cancelled(count);
                    return "打印已中止，已完成 " + count + " 张。";
                }
                statusDialog.Complete(count);
                return "已启动智慧打印，任务数: " + count;
            }
            catch (Exception ex)
            {
                // Failures are logged, shown in the status dialog and returned with the log path
                // rather than rethrown.
                SmartPrintDiagnosticLogService.WriteException("SmartPrint execute", ex);
                statusDialog.Fail(ex.Message);
                return "打印失败: " + ex.Message + Environment.NewLine + "日志: " + SmartPrintDiagnosticLogService.LogPath;
            }
        }

        public string OpenOutputFolder()
        {
            SmartPrintSettings settings = LoadSettings();
            // A blank stored directory falls back to the default settings' directory.
            string directory = string.IsNullOrWhiteSpace(settings.OutputDirectory)
                ? SmartPrintSettings.CreateDefault().OutputDirectory
                : settings.OutputDirectory;
            // Creating the folder first lets the shell open it even on first use; this is a no-op
            // when it already exists.
            Directory.CreateDirectory(directory);
            // UseShellExecute hands the folder path to the shell, which opens it in the file
            // browser.
            Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
            return "已打开输出目录: " + directory;
        }

        public string OpenPlotterManager()
        {
            return OpenHostAssetManager("_.PLOTTERMANAGER", SmartPrintPlotterAssetService.GetPlottersDirectories(HostCadPlatform.ZwCad), "绘图仪");
        }

        public string OpenPlotStyleManager()
        {
            return OpenHostAssetManager("_.STYLESMANAGER", SmartPrintStyleAssetService.GetHostStyleDirectories(HostCadPlatform.ZwCad), "打印样式");
        }

        /// <summary>
        /// Builds jobs with the extra flag and an out list of records; the jobs themselves are
        /// discarded and only the record count and sync summary are reported.
        /// </summary>
        public string SyncTitleBlockStore()
        {
            SmartPrintSettings settings = LoadSettings();
            var builder = new ZwCadSmartPrintJobBuilder();
            List<SmartPrintRecord> records;
            builder.BuildJobs(settings, true, out records);
            return "已同步图签提取库。当前图框数: " + records.Count + Environment.NewLine + new TitleBlockExtractionSyncService(null).BuildSummary();
        }

        public void OpenTitleBlockPanel()
        {
            _titleBlockService?.ShowPanel();
        }

        public void ReturnToMainPanel()
        {
            _returnToMainAction?.Invoke();
        }

        /// <summary>
        /// Sends a host command, then also opens the first existing asset folder on disk. Any
        /// failure of the command is swallowed so the folder fallback still runs.
        /// </summary>
        private string OpenHostAssetManager(string command, IReadOnlyList<string> directories, string assetName)
        {
            try
            {
                _environment.CommandExecutor.Execute(command);
            }
            catch
            {
            }

            // A null list gives empty text; when no folder exists, FirstOrDefault gives null. Both
            // fall through to the command-only message, which is returned even if the command
            // threw.
            string directory = directories == null
                ? string.Empty
                : directories.FirstOrDefault(Directory.Exists);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
                return "已打开中望 " + assetName + "目录: " + directory;
            }

            return "已发送中望命令: " + command;
        }

        /// <summary>
        /// A new builder is made on each call, so jobs always reflect the drawing as it is at that
        /// moment.
        /// </summary>
        private IReadOnlyList<SmartPrintJob> BuildCurrentJobs(SmartPrintSettings settings)
        {
            return new ZwCadSmartPrintJobBuilder().BuildJobs(settings);
        }

        /// <summary>
        /// Pairs plan items with jobs by index, so it relies on the plan keeping the job order. The
        /// result always has jobs.Count entries: with 3 jobs and 2 plan items, the third copy gets
        /// a null OutputFilePath, and extra plan items are ignored. Jobs are copied field by field,
        /// so the source list keeps no output paths.
        /// </summary>
        private static IReadOnlyList<SmartPrintJob> PlanToJobs(
            IReadOnlyList<SmartPrintPlanItem> plan,
            IReadOnlyList<SmartPrintJob> jobs)
        {
            var result = new List<SmartPrintJob>();
            for (int i = 0; i < jobs.Count; i++)
            {
                SmartPrintJob job = jobs[i];
                SmartPrintPlanItem item = i < plan.Count ? plan[i] : null;
                result.Add(new SmartPrintJob
                {
                    Sequence = job.Sequence,
                    DrawingName = job.DrawingName,
                    DrawingNo = job.DrawingNo,
                    FrameName = job.FrameName,
                    PaperLongMm = job.PaperLongMm,
                    PaperShortMm = job.PaperShortMm,
                    PaperScaleDenominator = job.PaperScaleDenominator,
                    DeclaredFrameName = job.DeclaredFrameName,
                    DeclaredScaleDenominator = job.DeclaredScaleDenominator,
                    UsesFrameGeometryPaperSize = job.UsesFrameGeometryPaperSize,
                    Status = job.Status,
                    FrameHandle = job.FrameHandle,
                    FrameLayer = job.FrameLayer,
                    MinPoint = job.MinPoint,
                    MaxPoint = job.MaxPoint,
                    OutputFilePath = item == null ? null : item.OutputFilePath
                });
            }
            return result;
        }

        /// <summary>
        /// Maps null, empty or whitespace to empty text and trims anything else, so summary lines
        /// never show null.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Static, so every service instance shares one dialog. That dialog keeps the instance that
        /// first created it, since `this` is passed only at creation.
        /// </summary>
        private static ZwCadSmartPrintDialog _dialog;
    }


    /// <summary>
    /// Gives the shared stair dialog base its ZWCAD data source by wrapping the stair service in an
    /// adapter.
    /// </summary>
    internal sealed class ZwCadSmartStairDialog : SmartStairDialogBase<ZwCadSmartStairService.StairItem>
    {
        public ZwCadSmartStairDialog(ZwCadSmartStairService service)
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Forwards each dialog request straight to the stair service and adds only the fixed host
        /// name.
        /// </summary>
        private sealed class Adapter : ISmartStairDialogAdapter<ZwCadSmartStairService.StairItem>
        {
            private readonly ZwCadSmartStairService _service;

            public Adapter(ZwCadSmartStairService service)
            {
                _service = service;
            }

            public List<ZwCadSmartStairService.StairItem> LoadItems()
            {
                return _service.LoadItems();
            }

            /// <summary>
            /// Returns the list the service hands back, so the dialog should use that result rather
            /// than assume its own list was changed in place.
            /// </summary>
            public List<ZwCadSmartStairService.StairItem> AddDefaultItem(List<ZwCadSmartStairService.StairItem> items)
            {
                return _service.AddDefaultItem(items);
            }

            public void SaveItems(List<ZwCadSmartStairService.StairItem> items)
            {
                _service.SaveItems(items);
            }

            /// <summary>
            /// Passes through the service's count of inserted details for the dialog to report.
            /// </summary>
            public int InsertCheckedDetails(List<ZwCadSmartStairService.StairItem> items)
            {
                return _service.InsertCheckedDetails(items);
            }

            public void ClearNextInsertPoint()
            {
                _service.ClearNextInsertPoint();
            }

            public string GetHostName()
            {
                return "ZWCAD";
            }
        }
    }
}
