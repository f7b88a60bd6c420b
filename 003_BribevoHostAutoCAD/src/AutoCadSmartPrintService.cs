/*
 * Backs an AutoCAD smart print panel: it keeps one shared dialog, loads and adjusts print settings
 * against the plotter devices and plot styles found for AutoCAD, and turns the current drawing's
 * frames into print jobs. Each public action that needs settings calls LoadSettings first.
 * LoadSettings installs or syncs the assets, reads the settings file, then corrects the device,
 * plot style, output format and frame layer. Jobs come from AutoCadSmartPrintJobBuilder and a plan
 * from SmartPrintPlanService. ExecutePrint copies the plan's output paths onto new job objects by
 * index before the executor runs them under a status dialog. Most actions return a message string
 * for the caller to show.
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
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartPrintService
    {
        /// <summary>
        /// Static, so all service instances share one dialog. It is built with the instance that
        /// first opens it, and later instances reuse it for as long as it is not null or disposed.
        /// </summary>
        private static AutoCadSmartPrintDialog _dialog;
        /// <summary>
        /// Written into settings when the frame layer is blank or equals
        /// LegacyCorruptedFrameLayerName.
        /// </summary>
        private const string DefaultFrameLayerName = "奕辰建筑图框";
        /// <summary>
        /// Matched with an ordinal comparison, so only an exact stored value is replaced.
        /// </summary>
        private const string LegacyCorruptedFrameLayerName = "濂曡景寤虹瓚鍥炬\uE50B";
        private readonly AutoCadHostEnvironment _environment;
        private readonly AutoCadTitleBlockService _titleBlockService;
        private readonly Action _returnToMainAction;

        public AutoCadSmartPrintService(AutoCadHostEnvironment environment, AutoCadTitleBlockService titleBlockService, Action returnToMainAction)
        {
            // A null environment is swapped for a default one, so _environment is never null here.
            // The other two arguments may be null and are guarded with ?. where they are used.
            _environment = environment ?? new AutoCadHostEnvironment();
            _titleBlockService = titleBlockService;
            _returnToMainAction = returnToMainAction;
        }

        public void ShowPanel()
        {
            Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write("AutoCAD SmartPrint ShowPanel begin.");
            try
            {
                // A modeless form that the user has closed is disposed, so it has to be rebuilt
                // rather than shown again.
                if (_dialog == null || _dialog.IsDisposed)
                {
                    Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write("AutoCAD SmartPrint creating dialog.");
                    _dialog = new AutoCadSmartPrintDialog(this);
                }

                Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write("AutoCAD SmartPrint refresh summary.");
                // Runs on every call, even when the dialog is already open, so the summary picks
                // up settings saved since it was last shown.
                _dialog.RefreshSummary();
                if (!_dialog.Visible)
                {
                    Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write("AutoCAD SmartPrint show dialog.");
                    _dialog.Show();
                }
                // A minimized window is restored first, since bringing it to the front alone would
                // leave it minimized.
                if (_dialog.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                {
                    _dialog.WindowState = System.Windows.Forms.FormWindowState.Normal;
                }
                _dialog.BringToFront();
                _dialog.Focus();
                Bribevo.Core.Ui.UiPanelDiagnosticLogService.Write("AutoCAD SmartPrint ShowPanel success.");
            }
            catch (Exception ex)
            {
                // Cleared so the next call builds a fresh dialog instead of reusing one that
                // failed partway. The error goes to the CAD message line rather than being
                // rethrown.
                _dialog = null;
                Bribevo.Core.Ui.UiPanelDiagnosticLogService.WriteException("AutoCAD SmartPrint ShowPanel", ex);
                _environment.MessageService.WriteMessage("智慧打印面板打开失败: " + ex.Message + Environment.NewLine + "日志: " + Bribevo.Core.Ui.UiPanelDiagnosticLogService.LogPath);
            }
        }

        public SmartPrintSettings LoadSettings()
        {
            // Assets must be in place before normalizing, because NormalizeSettingsForAutoCad
            // picks the device and style from what the catalog reports as available. Adjustments
            // are not logged and not saved back, so reading settings leaves the file unchanged.
            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(HostCadPlatform.AutoCAD);
            SmartPrintStyleAssetService.EnsureSynchronized(HostCadPlatform.AutoCAD);
            return NormalizeSettingsForAutoCad(new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath()).LoadOrCreateDefault(), logAdjustments: false);
        }

        public void SaveSettings(SmartPrintSettings settings)
        {
            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(HostCadPlatform.AutoCAD);
            SmartPrintStyleAssetService.EnsureSynchronized(HostCadPlatform.AutoCAD);
            // A null argument is saved as the default settings. A non-null argument is adjusted in
            // place, so the caller's object also ends up with the corrected device, style and
            // layer.
            var normalized = NormalizeSettingsForAutoCad(settings ?? SmartPrintSettings.CreateDefault(), logAdjustments: true);
            new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath()).Save(normalized);
        }

        public IReadOnlyList<string> GetAvailableDevices()
        {
            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(HostCadPlatform.AutoCAD);
            return SmartPrintAssetCatalog.GetAvailableDevices(HostCadPlatform.AutoCAD);
        }

        public IReadOnlyList<string> GetAvailablePlotStyles()
        {
            SmartPrintStyleAssetService.EnsureSynchronized(HostCadPlatform.AutoCAD);
            return SmartPrintAssetCatalog.GetAvailablePlotStyles(HostCadPlatform.AutoCAD);
        }

        public string BuildPanelSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine(BuildSettingsSummary(false));
            sb.AppendLine(new TitleBlockExtractionSyncService().BuildSummary());
            return sb.ToString();
        }

        public string BuildSettingsSummary(bool readOnly)
        {
            // Loads through LoadSettings, so the summary shows the adjusted values rather than the
            // raw file contents. readOnly only adds a header line.
            var settings = LoadSettings();
            var sb = new StringBuilder();
            if (readOnly)
            {
                sb.AppendLine("[只读摘要模式]");
            }
            sb.AppendLine("智慧打印设置");
            sb.AppendLine("配置文件: " + SmartPrintConfigurationCatalog.GetDefaultSettingsPath());
            sb.AppendLine("输出目录: " + Safe(settings.OutputDirectory));
            sb.AppendLine("PDF设备: " + Safe(settings.PdfDeviceName));
            sb.AppendLine("输出格式: " + Safe(settings.OutputFormat));
            sb.AppendLine("打印样式: " + Safe(settings.PlotStyleTable));
            sb.AppendLine("图框图层: " + Safe(settings.FrameLayerName));
            sb.AppendLine("范围模式: " + settings.RangeMode);
            sb.AppendLine("排序方式: " + settings.OrderMode);
            sb.AppendLine("命名模式: " + SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode));
            sb.AppendLine("命名模板: " + Safe(settings.SingleFileNamePattern));
            sb.AppendLine("合并PDF: " + settings.MergePdf);
            sb.AppendLine("打印后打开: " + settings.OpenAfterPublish);
            return sb.ToString();
        }

        public string PreviewCurrentJobs(int limit = 20)
        {
            var settings = LoadSettings();
            var jobs = BuildCurrentJobs(settings);
            var sb = new StringBuilder();
            sb.AppendLine("当前图纸打印任务预览");
            sb.AppendLine("任务数: " + jobs.Count);
            sb.AppendLine("范围模式: " + settings.RangeMode);
            sb.AppendLine("排序方式: " + settings.OrderMode);
            sb.AppendLine("命名模式: " + SmartPrintNamingCatalog.GetDisplayName(settings.SingleFileNameMode));
            var ruleService = new SmartPrintRuleService();
            // Math.Max keeps at least one row: a limit of 0 or less still lists one job. With 35
            // jobs and the default limit, the header reports 35 and 20 rows follow.
            foreach (var job in jobs.Take(Math.Max(1, limit)))
            {
                // The name is always previewed with a ".pdf" extension, whatever OutputFormat is
                // set to.
                sb.AppendLine("- " + job.SequenceText + " | " + Safe(job.DrawingNo) + " | " + Safe(job.DrawingName) + " | " + ruleService.BuildSingleFileName(job, ".pdf", settings));
            }
            return sb.ToString();
        }

        public string ExportPackage()
        {
            var settings = LoadSettings();
            var jobs = BuildCurrentJobs(settings);
            // One plan is built and shared by the plan export, so all three exported files
            // describe the same job list.
            var plan = new SmartPrintPlanService().BuildPlan(jobs, settings);
            var jobExporter = new SmartPrintJobExportService();
            var planExporter = new SmartPrintPlanExportService();
            var jobPath = jobExporter.ExportJobs(jobs, settings);
            var manifestPath = jobExporter.ExportJsonManifest(jobs, settings);
            var planPath = planExporter.ExportPlan(plan, settings);
            return "已导出智慧打印任务包:" + Environment.NewLine + jobPath + Environment.NewLine + manifestPath + Environment.NewLine + planPath;
        }

        public string ExportPlan()
        {
            var settings = LoadSettings();
            var jobs = BuildCurrentJobs(settings);
            var plan = new SmartPrintPlanService().BuildPlan(jobs, settings);
            var exporter = new SmartPrintPlanExportService();
            var path = exporter.ExportPlan(plan, settings);
            // A second plan service instance is used only to produce the summary text for the plan
            // just exported.
            return "已导出打印计划: " + path + Environment.NewLine + Environment.NewLine + new SmartPrintPlanService().BuildSummaryText(plan);
        }

        public string ExecutePrint()
        {
            var settings = LoadSettings();
            var jobs = BuildCurrentJobs(settings);
            var plan = new SmartPrintPlanService().BuildPlan(jobs, settings);
            // Turns the plan into the job list the executor receives, with each job carrying the
            // output path that the plan item at the same index assigned.
            var executableJobs = PlanToJobs(plan, jobs).ToList();
            SmartPrintDiagnosticLogService.Write("SmartPrint execute begin, jobs=" + jobs.Count + ", outputFormat=" + settings.OutputFormat + ", device=" + settings.PdfDeviceName);
            var statusDialog = new SmartPrintStatusDialog(executableJobs);
            statusDialog.Show();
            statusDialog.Refresh();
            // Pumps pending window messages so the status dialog paints before the executor call
            // begins.
            Application.DoEvents();
            try
            {
                // The returned count is the number of jobs completed. Cancellation is only checked
                // after Execute returns, so a cancelled run still reports how many sheets
                // finished.
                var count = new AutoCadSmartPrintExecutor().Execute(executableJobs, settings, statusDialog);
                SmartPrintDiagnosticLogService.Write("SmartPrint execute success, count=" + count);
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
                SmartPrintDiagnosticLogService.WriteException("SmartPrint execute", ex);
                statusDialog.Fail(ex.Message);
                return "打印失败: " + ex.Message + Environment.NewLine + "日志: " + SmartPrintDiagnosticLogService.LogPath;
            }
        }

        public string OpenOutputFolder()
        {
            var settings = LoadSettings();
            // A blank output directory falls back to the default settings' directory.
            // CreateDirectory lets the shell open a folder that did not exist yet and does nothing
            // when it already exists.
            var path = string.IsNullOrWhiteSpace(settings.OutputDirectory) ? SmartPrintSettings.CreateDefault().OutputDirectory : settings.OutputDirectory;
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            return "已打开输出目录: " + path;
        }

        public string OpenPlotterManager()
        {
            return OpenHostAssetManager("_.PLOTTERMANAGER", SmartPrintPlotterAssetService.GetPlottersDirectories(HostCadPlatform.AutoCAD), "绘图仪");
        }

        public string OpenPlotStyleManager()
        {
            return OpenHostAssetManager("_.STYLESMANAGER", SmartPrintStyleAssetService.GetHostStyleDirectories(HostCadPlatform.AutoCAD), "打印样式");
        }

        public string SyncTitleBlockStore()
        {
            var settings = LoadSettings();
            // syncExtractionStore makes the builder save this scan's frame records to the
            // extraction store and return them; their count is reported. The jobs are discarded.
            new AutoCadSmartPrintJobBuilder().BuildJobs(settings, syncExtractionStore: true, out var records);
            // Built after the scan, so the summary reflects the store as it stands after this
            // sync.
            var sync = new TitleBlockExtractionSyncService();
            return "已同步图签提取库。当前图框数: " + records.Count + Environment.NewLine + sync.BuildSummary();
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
        /// Sends the CAD command, then also opens the first asset directory that exists, whether or
        /// not the command succeeded. The returned message names the directory if one was opened
        /// and otherwise reports the command as sent.
        /// </summary>
        private string OpenHostAssetManager(string command, IReadOnlyList<string> directories, string assetName)
        {
            try
            {
                _environment.CommandExecutor.Execute(command);
            }
            catch
            {
                // Fall back to opening the detected asset directory in Windows Explorer.
            }

            // FirstOrDefault yields null when no listed directory exists, and the null list gives
            // an empty string. The IsNullOrWhiteSpace check below covers both cases.
            var directory = directories == null
                ? string.Empty
                : directories.FirstOrDefault(Directory.Exists);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Process.Start(new ProcessStartInfo { FileName = directory, UseShellExecute = true });
                return "已打开 AutoCAD " + assetName + "目录: " + directory;
            }

            return "已发送 AutoCAD 命令: " + command;
        }

        /// <summary>
        /// Uses the builder's overload without store syncing, unlike SyncTitleBlockStore.
        /// </summary>
        private IReadOnlyList<SmartPrintJob> BuildCurrentJobs(SmartPrintSettings settings)
        {
            var builder = new AutoCadSmartPrintJobBuilder();
            return builder.BuildJobs(settings);
        }

        /// <summary>
        /// Pairs plan items with jobs purely by position, so the plan must list items in job order.
        /// If the plan is shorter, the remaining jobs get a null OutputFilePath; for example, with
        /// 3 jobs and 2 items the third has no path. Extra plan items are ignored. New job objects
        /// are created, so the jobs passed in are left unchanged.
        /// </summary>
        private static IReadOnlyList<SmartPrintJob> PlanToJobs(IReadOnlyList<SmartPrintPlanItem> plan, IReadOnlyList<SmartPrintJob> jobs)
        {
            var result = new List<SmartPrintJob>();
            for (var i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                var item = i < plan.Count ? plan[i] : null;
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
        /// Maps null, empty and whitespace-only text to an empty string and trims everything else,
        /// so summary lines never show "null" or padding.
        /// </summary>
        private static string Safe(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Works on the settings object it is given and returns that same object, so callers see
        /// the changes in place. Device and style are overwritten, and logged when logAdjustments
        /// is set, only when they differ ignoring case from the resolved choice. For example, a
        /// stored "dwg to pdf.pc3" with "DWG To PDF.pc3" available resolves to the available
        /// spelling, compares equal, and keeps the stored casing.
        /// </summary>
        private static SmartPrintSettings NormalizeSettingsForAutoCad(SmartPrintSettings settings, bool logAdjustments)
        {
            var normalized = settings ?? SmartPrintSettings.CreateDefault();
            var availableDevices = SmartPrintAssetCatalog.GetAvailableDevices(HostCadPlatform.AutoCAD);
            var availableStyles = SmartPrintAssetCatalog.GetAvailablePlotStyles(HostCadPlatform.AutoCAD);
            var preferredDevice = ResolvePreferredAutoCadDevice(normalized.PdfDeviceName, availableDevices);
            var preferredStyle = ResolvePreferredAutoCadStyle(normalized.PlotStyleTable, availableStyles);

            if (string.IsNullOrWhiteSpace(normalized.OutputFormat))
            {
                normalized.OutputFormat = "PDF";
            }
            if (!string.Equals(normalized.PdfDeviceName ?? string.Empty, preferredDevice ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                if (logAdjustments)
                {
                    SmartPrintDiagnosticLogService.Write("AutoCAD SmartPrint normalized device from '" + (normalized.PdfDeviceName ?? string.Empty) + "' to '" + (preferredDevice ?? string.Empty) + "'.");
                }
                normalized.PdfDeviceName = preferredDevice;
            }
            if (!string.Equals(normalized.PlotStyleTable ?? string.Empty, preferredStyle ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                if (logAdjustments)
                {
                    SmartPrintDiagnosticLogService.Write("AutoCAD SmartPrint normalized plot style from '" + (normalized.PlotStyleTable ?? string.Empty) + "' to '" + (preferredStyle ?? string.Empty) + "'.");
                }
                normalized.PlotStyleTable = preferredStyle;
            }
            // The logged target text is written out literally and must stay in step with
            // DefaultFrameLayerName.
            if (string.IsNullOrWhiteSpace(normalized.FrameLayerName)
                || string.Equals(normalized.FrameLayerName, LegacyCorruptedFrameLayerName, StringComparison.Ordinal))
            {
                if (logAdjustments)
                {
                    SmartPrintDiagnosticLogService.Write("AutoCAD SmartPrint normalized frame layer from '" + (normalized.FrameLayerName ?? string.Empty) + "' to '奕辰建筑图框'.");
                }
                normalized.FrameLayerName = DefaultFrameLayerName;
            }

            return normalized;
        }

        /// <summary>
        /// Tries candidates in order and keeps the first installed match. A blank stored device, or
        /// one of the three listed names, puts "YC_CAD_输出PDF.pc3" first even when the stored device
        /// is installed. For example, a stored "YC_输出PDF.pc3" with both YC devices available
        /// resolves to "YC_CAD_输出PDF.pc3". Otherwise the stored name wins when available, then the
        /// fixed list. If nothing matches, the first available device is used, and with none
        /// available a fixed name is returned that may not be installed.
        /// </summary>
        private static string ResolvePreferredAutoCadDevice(string preferredDevice, IReadOnlyList<string> availableDevices)
        {
            var isLegacyDefault =
                string.IsNullOrWhiteSpace(preferredDevice)
                || string.Equals(preferredDevice, "HC_输出PDF.pc3", StringComparison.OrdinalIgnoreCase)
                || string.Equals(preferredDevice, "YC_输出PDF.pc3", StringComparison.OrdinalIgnoreCase)
                || string.Equals(preferredDevice, "BRIBEVO_输出PDF.pc3", StringComparison.OrdinalIgnoreCase);
            var candidates = new[]
            {
                isLegacyDefault ? MatchIgnoreCase("YC_CAD_输出PDF.pc3", availableDevices) : string.Empty,
                MatchIgnoreCase(preferredDevice, availableDevices),
                MatchIgnoreCase("YC_CAD_输出PDF.pc3", availableDevices),
                MatchIgnoreCase("YC_输出PDF.pc3", availableDevices),
                MatchIgnoreCase("BRIBEVO_输出PDF.pc3", availableDevices),
                MatchIgnoreCase("DWG To PDF.pc3", availableDevices),
                MatchIgnoreCase("AutoCAD PDF (General Documentation).pc3", availableDevices),
                MatchIgnoreCase("AutoCAD PDF (High Quality Print).pc3", availableDevices),
                MatchIgnoreCase("DWF6 ePlot.pc3", availableDevices)
            };
            // MatchIgnoreCase returns an empty string, never null, so this filter is what skips
            // misses. FirstOrDefault then yields null only when every candidate missed, which lets
            // the ?? fallbacks apply.
            return candidates.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item))
                ?? availableDevices?.FirstOrDefault()
                ?? "YC_CAD_输出PDF.pc3";
        }

        /// <summary>
        /// Tries the stored style, then monochrome, acad and grayscale, comparing file names only.
        /// Unlike devices, there is no legacy override, so an available stored style always wins.
        /// The last resorts are the first available style, then "monochrome.ctb".
        /// </summary>
        private static string ResolvePreferredAutoCadStyle(string preferredStyle, IReadOnlyList<string> availableStyles)
        {
            var candidates = new[]
            {
                MatchFileNameIgnoreCase(preferredStyle, availableStyles),
                MatchFileNameIgnoreCase("monochrome.ctb", availableStyles),
                MatchFileNameIgnoreCase("acad.ctb", availableStyles),
                MatchFileNameIgnoreCase("grayscale.ctb", availableStyles)
            };
            return candidates.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item))
                ?? availableStyles?.FirstOrDefault()
                ?? "monochrome.ctb";
        }

        /// <summary>
        /// Trims the requested name and returns the catalog's own spelling of the match. A miss, a
        /// blank request or a null list gives an empty string.
        /// </summary>
        private static string MatchIgnoreCase(string preferred, IReadOnlyList<string> candidates)
        {
            var normalized = (preferred ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || candidates == null)
            {
                return string.Empty;
            }

            return candidates.FirstOrDefault(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        }

        /// <summary>
        /// Compares file names with any directory part removed from both sides, so a stored
        /// "D:\styles\acad.ctb" matches a catalog entry "acad.ctb". The catalog entry is returned
        /// as listed, directory included.
        /// </summary>
        private static string MatchFileNameIgnoreCase(string preferred, IReadOnlyList<string> candidates)
        {
            var normalized = Path.GetFileName((preferred ?? string.Empty).Trim());
            if (string.IsNullOrWhiteSpace(normalized) || candidates == null)
            {
                return string.Empty;
            }

            return candidates.FirstOrDefault(item =>
                string.Equals(Path.GetFileName(item ?? string.Empty), normalized, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        }
    }
}
