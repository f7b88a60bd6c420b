/*
 * Backs the GstarCAD SmartPrint panel: it loads and saves print settings, builds print jobs from
 * the current drawing, and turns them into plans, exported files, previews or an actual print run.
 * Most actions reload settings from the settings file on every call, so each one sees the latest
 * saved values rather than cached state. Settings are normalized on both load and save, so callers
 * always get a PDF device name and a plot style table. The panel dialog lives in a static field
 * shared by every service instance and is rebuilt once it is null or disposed. A print run builds
 * jobs, builds a plan from them, copies each plan item's output path onto a copy of the job at the
 * same index, and hands these to the executor along with a status dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Bribevo.Core.Printing;
using Bribevo.Core.Ui;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartPrintService
    {
        /// <summary>
        /// Never null after construction, because the constructor substitutes a default environment
        /// when none is passed.
        /// </summary>
        private readonly GcadCadHostEnvironment _environment;
        /// <summary>
        /// May be null; OpenTitleBlockPanel guards the call with a null-conditional.
        /// </summary>
        private readonly GcadCadTitleBlockService _titleBlockService;
        /// <summary>
        /// May be null; ReturnToMainPanel only invokes it when set.
        /// </summary>
        private readonly Action _returnToMainAction;
        /// <summary>
        /// Static, so every service instance reuses the same window; ShowPanel recreates it when it
        /// is missing or disposed.
        /// </summary>
        private static GcadCadSmartPrintDialog _dialog;

        public GcadCadSmartPrintService(GcadCadHostEnvironment environment, GcadCadTitleBlockService titleBlockService, Action returnToMainAction)
        {
            _environment = environment ?? new GcadCadHostEnvironment();
            _titleBlockService = titleBlockService;
            _returnToMainAction = returnToMainAction;
        }

        public void ShowPanel()
        {
            UiPanelDiagnosticLogService.Write("GstarCAD SmartPrint ShowPanel begin.");
            try
            {
                // A closed form is disposed, so it cannot be shown again and a new dialog is built
                // in its place.
                if (_dialog == null || _dialog.IsDisposed)
                {
                    UiPanelDiagnosticLogService.Write("GstarCAD SmartPrint creating dialog.");
                    _dialog = new GcadCadSmartPrintDialog(this);
                }

                UiPanelDiagnosticLogService.Write("GstarCAD SmartPrint refresh summary.");
                // The summary is refreshed on every call, even when the dialog is already open, so
                // it reflects the latest saved settings.
                _dialog.RefreshSummary();

                if (!_dialog.Visible)
                {
                    UiPanelDiagnosticLogService.Write("GstarCAD SmartPrint show dialog.");
                    _dialog.Show();
                }

                // Show alone does not restore a minimized window, so its state is reset before the
                // dialog is brought to the front.
                if (_dialog.WindowState == FormWindowState.Minimized)
                {
                    _dialog.WindowState = FormWindowState.Normal;
                }

                _dialog.BringToFront();
                _dialog.Focus();
                UiPanelDiagnosticLogService.Write("GstarCAD SmartPrint ShowPanel success.");
            }
            catch (Exception ex)
            {
                // Dropping the reference makes the next call build a fresh dialog instead of
                // reusing one left in an unknown state.
                _dialog = null;
                UiPanelDiagnosticLogService.WriteException("GstarCAD SmartPrint ShowPanel", ex);
                // The failure is reported through the host message service together with the
                // diagnostic log path.
                _environment.MessageService.WriteMessage("智慧打印面板打开失败: " + ex.Message + Environment.NewLine + "日志: " + UiPanelDiagnosticLogService.LogPath);
            }
        }

        public SmartPrintSettings LoadSettings()
        {
            // Returned settings pass through NormalizeSettingsForGstar, so the device name and
            // plot style table are filled in even when the file leaves them empty.
            return NormalizeSettingsForGstar(new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath()).LoadOrCreateDefault());
        }

        public void SaveSettings(SmartPrintSettings settings)
        {
            // A null argument is replaced by defaults, and normalization runs before writing, so
            // the file also stores the normalized values.
            new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath()).Save(
                NormalizeSettingsForGstar(settings ?? SmartPrintSettings.CreateDefault()));
        }

        public IReadOnlyList<string> GetAvailableDevices()
        {
            // Plotter assets are installed for the current user before listing, so the catalog can
            // find them.
            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(Bribevo.Cad.Abstractions.HostCadPlatform.GstarCAD);
            SmartPrintDiagnosticLogService.Write("GstarCAD SmartPrint device list requested. " +
                SmartPrintPlotterAssetService.BuildPlotterDiagnosticSummary(Bribevo.Cad.Abstractions.HostCadPlatform.GstarCAD));
            return SmartPrintAssetCatalog.GetAvailableDevices(Bribevo.Cad.Abstractions.HostCadPlatform.GstarCAD);
        }

        public IReadOnlyList<string> GetAvailablePlotStyles()
        {
            // Style files are synchronized into the embedded directory first; the log line records
            // both the primary source and the sync directory.
            SmartPrintStyleAssetService.EnsureSynchronized(Bribevo.Cad.Abstractions.HostCadPlatform.GstarCAD);
            SmartPrintDiagnosticLogService.Write("GstarCAD SmartPrint style list requested. 主源=" +
                SmartPrintStyleAssetService.GstarPrimaryPrintStylesDirectory + ", 同步目录=" +
                SmartPrintStyleAssetService.GetEmbeddedStyleDirectory(Bribevo.Cad.Abstractions.HostCadPlatform.GstarCAD));
            return SmartPrintAssetCatalog.GetAvailablePlotStyles(Bribevo.Cad.Abstractions.HostCadPlatform.GstarCAD);
        }

        public string BuildSettingsSummary(bool readOnly = false)
        {
            // Settings are read from disk here rather than passed in; readOnly only adds a header
            // line and does not change any values.
            var settings = LoadSettings();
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
            builder.AppendLine("范围模式: " + settings.RangeMode.ToString());
            builder.AppendLine("排序方式: " + settings.OrderMode.ToString());
            builder.AppendLine("命名模式: " + SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode));
            builder.AppendLine("命名模板: " + Safe(settings.SingleFileNamePattern));
            builder.AppendLine("合并PDF: " + settings.MergePdf.ToString());
            builder.AppendLine("打印后打开: " + settings.OpenAfterPublish.ToString());
            return builder.ToString();
        }

        public string BuildPanelSummary()
        {
            var builder = new StringBuilder();
            builder.AppendLine(BuildSettingsSummary());
            // Appends the title block extraction summary below the settings summary.
            builder.AppendLine(new TitleBlockExtractionSyncService(null).BuildSummary());
            return builder.ToString();
        }

        public string OpenOutputFolder()
        {
            var settings = LoadSettings();
            // A blank configured directory falls back to the default settings' output directory.
            var directory = string.IsNullOrWhiteSpace(settings.OutputDirectory)
                ? SmartPrintSettings.CreateDefault().OutputDirectory
                : settings.OutputDirectory;
            // Creates the folder if it is missing, so the shell open does not fail on a fresh
            // install; any exception here reaches the caller.
            Directory.CreateDirectory(directory);
            Process.Start(new ProcessStartInfo
            {
                FileName = directory,
                UseShellExecute = true
            });
            return "已打开输出目录: " + directory;
        }

        public string OpenPlotterManager()
        {
            // Sends the host command and also opens the first plotter directory that exists on
            // disk.
            return OpenHostAssetManager(
                "_.PLOTTERMANAGER",
                SmartPrintPlotterAssetService.GetPlottersDirectories(Bribevo.Cad.Abstractions.HostCadPlatform.GstarCAD),
                "绘图仪");
        }

        public string OpenPlotStyleManager()
        {
            return OpenHostAssetManager(
                "_.STYLESMANAGER",
                SmartPrintStyleAssetService.GetHostStyleDirectories(Bribevo.Cad.Abstractions.HostCadPlatform.GstarCAD),
                "打印样式");
        }

        public string ExportPackage()
        {
            var settings = LoadSettings();
            // Jobs and plan come from the current drawing; three files are written and their
            // returned paths are listed in the message.
            var jobs = BuildCurrentJobs(settings);
            var plan = new SmartPrintPlanService().BuildPlan(jobs, settings);
            var jobExportService = new SmartPrintJobExportService();
            var planExportService = new SmartPrintPlanExportService();
            var jobTxt = jobExportService.ExportJobs(jobs, settings, "smartprint_package.txt");
            var jobJson = jobExportService.ExportJsonManifest(jobs, settings, "smartprint_package.json");
            var planTxt = planExportService.ExportPlan(plan, settings, "smartprint_plan.txt");
            return "已导出智慧打印任务包:" + Environment.NewLine +
                jobTxt + Environment.NewLine +
                jobJson + Environment.NewLine +
                planTxt;
        }

        public string ExportPlan()
        {
            var settings = LoadSettings();
            var jobs = BuildCurrentJobs(settings);
            var plan = new SmartPrintPlanService().BuildPlan(jobs, settings);
            var path = new SmartPrintPlanExportService().ExportPlan(plan, settings, "smartprint_plan.txt");
            // The returned text is the export path followed by the plan's summary text.
            return "已导出打印计划: " + path + Environment.NewLine + Environment.NewLine + new SmartPrintPlanService().BuildSummaryText(plan);
        }

        public string ExecutePrint()
        {
            var settings = LoadSettings();
            var jobs = BuildCurrentJobs(settings);
            var plan = new SmartPrintPlanService().BuildPlan(jobs, settings);
            // Each executed job is a copy that carries the planned output path for its index.
            var executedJobs = PlanToJobs(plan, jobs).ToList();
            // The logged count is the number of jobs that were built, not the number printed.
            SmartPrintDiagnosticLogService.Write("SmartPrint execute begin, jobs=" + jobs.Count +
                ", outputFormat=" + (settings.OutputFormat ?? string.Empty) +
                ", device=" + (settings.PdfDeviceName ?? string.Empty));
            var statusDialog = new SmartPrintStatusDialog(executedJobs);
            // Show, Refresh and DoEvents let the status window paint before the blocking Execute
            // call holds the UI thread.
            statusDialog.Show();
            statusDialog.Refresh();
            Application.DoEvents();
            try
            {
                var count = new GcadCadSmartPrintExecutor().Execute(executedJobs, settings, statusDialog);
                SmartPrintDiagnosticLogService.Write("SmartPrint execute success, count=" + count);
                // Cancellation is checked only after Execute returns, so count holds the jobs
                // finished before the stop.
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
                // On failure the error is logged, the status dialog switches to a failed state and
                // the message names the log file.
                SmartPrintDiagnosticLogService.WriteException("SmartPrint execute", ex);
                statusDialog.Fail(ex.Message);
                return "打印失败: " + ex.Message + Environment.NewLine + "日志: " + SmartPrintDiagnosticLogService.LogPath;
            }
        }

        public string PreviewCurrentJobs(int limit = 20)
        {
            var settings = LoadSettings();
            var jobs = BuildCurrentJobs(settings);
            var builder = new StringBuilder();
            builder.AppendLine("当前图纸打印任务预览");
            builder.AppendLine("任务数: " + jobs.Count);
            builder.AppendLine("范围模式: " + settings.RangeMode.ToString());
            builder.AppendLine("排序方式: " + settings.OrderMode.ToString());
            builder.AppendLine("命名模式: " + SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode));
            var service = new SmartPrintRuleService();
            // At least one job is always listed: a limit of 0 or -5 becomes Take(1), while the
            // default 20 lists up to 20.
            foreach (var job in jobs.Take(Math.Max(1, limit)))
            {
                // The preview name always uses a ".pdf" extension, whatever the configured output
                // format.
                builder.AppendLine("- " + job.SequenceText + " | " + Safe(job.DrawingNo) + " | " + Safe(job.DrawingName) + " | " + service.BuildSingleFileName(job, ".pdf", settings));
            }

            return builder.ToString();
        }

        public string SyncTitleBlockStore()
        {
            var settings = LoadSettings();
            var builder = new GcadCadSmartPrintJobBuilder();
            List<SmartPrintRecord> records;
            // The returned jobs are discarded; only the records from the out parameter are counted
            // in the message.
            builder.BuildJobs(settings, true, out records);
            var syncService = new TitleBlockExtractionSyncService(null);
            return "已同步图签提取库。当前图框数: " + records.Count + Environment.NewLine +
                syncService.BuildSummary();
        }

        public void OpenTitleBlockPanel()
        {
            _titleBlockService?.ShowPanel();
        }

        public void ReturnToMainPanel()
        {
            _returnToMainAction?.Invoke();
        }

        private string OpenHostAssetManager(string command, IReadOnlyList<string> directories, string assetName)
        {
            // A failing host command is swallowed so the asset directory can still be opened.
            try
            {
                _environment.CommandExecutor.Execute(command);
            }
            catch
            {
            }

            // A null list yields an empty string; if no listed directory exists, FirstOrDefault
            // yields null, and the whitespace check below handles both cases.
            var directory = directories == null ? string.Empty : directories.FirstOrDefault(Directory.Exists);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = directory,
                    UseShellExecute = true
                });
                return "已打开浩辰 " + assetName + "目录: " + directory;
            }

            // Reached when no directory exists, so only the command is reported.
            return "已发送浩辰命令: " + command;
        }

        private IReadOnlyList<SmartPrintJob> BuildCurrentJobs(SmartPrintSettings settings)
        {
            // A new builder is created on each call, so no state carries over between calls.
            return new GcadCadSmartPrintJobBuilder().BuildJobs(settings);
        }

        private static IReadOnlyList<SmartPrintJob> PlanToJobs(IReadOnlyList<SmartPrintPlanItem> plan, IReadOnlyList<SmartPrintJob> jobs)
        {
            var result = new List<SmartPrintJob>();
            // Jobs and plan items are paired by index; with 3 jobs and 2 plan items the third copy
            // gets a null OutputFilePath, and extra plan items are ignored.
            for (var i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                var item = i < plan.Count ? plan[i] : null;
                // New job objects are built field by field, so the jobs passed in are not
                // modified.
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

        private static string Safe(string value)
        {
            // Null or whitespace becomes an empty string and other values are trimmed, so " A1 "
            // becomes "A1".
            return !string.IsNullOrWhiteSpace(value) ? value.Trim() : string.Empty;
        }

        private static SmartPrintSettings NormalizeSettingsForGstar(SmartPrintSettings settings)
        {
            // Non-null settings are changed in place and the same object is returned.
            var result = settings ?? SmartPrintSettings.CreateDefault();
            var device = (result.PdfDeviceName ?? string.Empty).Trim();
            // After trimming, an empty name or any of the four listed names, matched
            // case-insensitively, is set to "HC_输出PDF.pc3"; any other device name is kept
            // unchanged.
            if (string.IsNullOrWhiteSpace(device) ||
                string.Equals(device, "HC_输出PDF.pc3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(device, "BRIBEVO_GSTAR_输出PDF.pc3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(device, "YCT_输出PDF.pc3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(device, "输出PDF.pc3", StringComparison.OrdinalIgnoreCase))
            {
                result.PdfDeviceName = "HC_输出PDF.pc3";
            }

            if (string.IsNullOrWhiteSpace(result.PlotStyleTable))
            {
                // A blank plot style table defaults to "A1.ctb".
                result.PlotStyleTable = "A1.ctb";
            }

            return result;
        }
    }
}
