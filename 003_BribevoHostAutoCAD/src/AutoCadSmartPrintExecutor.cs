/*
 * Plots a batch of frame-bounded windows from AutoCAD model space, one sheet per SmartPrintJob,
 * and writes each sheet as its own file or merges PDF sheets into a single file. Execute first
 * installs plotter and style assets. It then sends PDF work through a pass on the resolved device,
 * with a retry on a fixed fallback PC3. Hosts whose ACADVER is 19.1 or lower get a PlotEngine per
 * sheet, and other hosts share one engine for the whole batch. Each sheet gets a PlotSettings copy
 * of the Model layout, on which the code resolves a device, a medium, a plot style, a
 * margin-expanded window, a rotation and a custom scale, then validates and plots it. Media
 * choices are cached per device and paper size, and the shared-engine path also caches device and
 * style; BACKGROUNDPLOT is forced to 0 during PDF batches and restored afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Exception = System.Exception;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// Holds no instance state and every other method is static, so each Execute call works only
    /// with the caches it creates for that call.
    /// </summary>
    internal sealed class AutoCadSmartPrintExecutor
    {
        /// <summary>
        /// Returns the number of sheets that plotted, or for merged PDF output the number of sheets
        /// merged. Null or empty jobs return 0 before the host is touched, and a missing active
        /// document throws. A failing job is caught, logged and shown in job.Status, so the count
        /// can be below jobs.Count without any exception.
        /// </summary>
        public int Execute(IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings, ISmartPrintProgressSink progressSink = null)
        {
            if (jobs == null || jobs.Count == 0)
            {
                return 0;
            }

            // The profile supplies the default device name and the PMP file names used later for
            // device resolution and support-file checks.
            var plotterProfile = SmartPrintPlotterAssetService.GetProfile(HostCadPlatform.AutoCad);
            SmartPrintDiagnosticLogService.Write("SmartPrint executor begin, jobs=" + jobs.Count);
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            // Asset install and the catalog refresh run before any device is resolved;
            // ResolveValidDeviceName later skips any PC3 name that FindInstalledDevicePath cannot
            // locate.
            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(HostCadPlatform.AutoCad);
            RefreshAutoCadPlotterCatalog();
            SmartPrintStyleAssetService.EnsureSynchronized(HostCadPlatform.AutoCad);
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint plotter bootstrap. " +
                SmartPrintPlotterAssetService.BuildPlotterDiagnosticSummary(HostCadPlatform.AutoCad));
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint plotter profile. 设备=" + plotterProfile.DeviceName +
                ", PMP=" + plotterProfile.PmpFileName +
                ", 资产目录=" + SmartPrintPlotterAssetService.GetAssetSourceDirectory(HostCadPlatform.AutoCad));
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint style bootstrap. 同步目录=" +
                SmartPrintStyleAssetService.GetEmbeddedStyleDirectory(HostCadPlatform.AutoCad) +
                ", 样式数=" + SmartPrintStyleAssetService.GetAvailableStyleNames(HostCadPlatform.AutoCad).Count);
            // Per-sheet files and the merged file are written under this folder, so it must exist
            // before the first plot.
            Directory.CreateDirectory(settings.OutputDirectory);

            // Gives DWF6 ePlot.pc3 for DWF output, and otherwise the configured PDF device or the
            // profile's device.
            var deviceName = ResolveDeviceName(settings, plotterProfile);
            // Shared by every sheet of this run and keyed by device and paper size, so a medium
            // found for one sheet is reused for later sheets of the same size.
            var mediaCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every PDF request, merged or not, leaves here; the merge decision is taken inside
            // the plotter-fallback path.
            if (IsPdfOutput(settings.OutputFormat))
            {
                return ExecutePdfWithPlotterFallback(document, jobs, settings, progressSink, deviceName, mediaCache);
            }

            if (settings != null && settings.MergePdf && IsPdfOutput(settings.OutputFormat))
            {
                return ExecuteMerged(document, jobs, settings, progressSink, deviceName, mediaCache);
            }

            // Non-PDF formats plot here without the BACKGROUNDPLOT override the PDF paths apply;
            // each sheet gets its own engine through PlotRecord, which waits for that plot itself.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Every window is plotted from the Model layout, which is only read; the
                // transaction is committed after the loop.
                var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead) as Layout;
                if (modelLayout == null)
                {
                    throw new InvalidOperationException("未找到 Model 布局，无法执行打印。");
                }

                var successCount = 0;
                foreach (var job in jobs)
                {
                    // After cancellation the remaining jobs are still visited so each one is
                    // marked aborted and reported, but nothing more is plotted.
                    if (progressSink != null && progressSink.IsCancellationRequested)
                    {
                        job.Status = "已中止";
                        progressSink.UpdateJobStatus(job, job.Status);
                        continue;
                    }

                    // A job may carry its own target path; otherwise the rule service builds a
                    // file name from the job, the format's extension and the settings.
                    var outputPath = job.OutputFilePath;
                    if (string.IsNullOrWhiteSpace(outputPath))
                    {
                        var ruleService = new SmartPrintRuleService();
                        var fileName = ruleService.BuildSingleFileName(job, GetOutputExtension(settings.OutputFormat), settings);
                        outputPath = Path.Combine(settings.OutputDirectory, fileName);
                    }

                    try
                    {
                        // Status is pushed to the sink before and after the plot so the caller can
                        // show which sheet is in progress.
                        job.Status = "打印中";
                        if (progressSink != null)
                        {
                            progressSink.UpdateJobStatus(job, job.Status);
                        }

                        // A job's own path may point outside OutputDirectory, so its folder is
                        // created separately.
                        EnsureOutputDirectory(outputPath);
                        SmartPrintDiagnosticLogService.Write(
                            "SmartPrint plot job=" + job.SequenceText +
                            ", device=" + deviceName +
                            ", output=" + outputPath);

                        PlotRecord(document, modelLayout, job, settings, outputPath, mediaCache, deviceName);
                        job.Status = "打印成功";
                        if (progressSink != null)
                        {
                            progressSink.UpdateJobStatus(job, job.Status);
                        }
                        successCount++;
                    }
                    catch (Exception exception)
                    {
                        // A failing sheet is logged and skipped; the loop goes on, and the failure
                        // shows only in the status and a lower return count.
                        job.Status = "打印失败，已跳过";
                        SmartPrintDiagnosticLogService.WriteException(
                            "SmartPrint plot job " + job.SequenceText,
                            exception);

                        if (progressSink != null)
                        {
                            progressSink.UpdateJobStatus(job, job.Status);
                        }
                    }
                }
                transaction.Commit();
                return successCount;
            }
        }

        /// <summary>
        /// Runs the whole PDF batch on the resolved device. When that device is blank or one of the
        /// built-in default names, it reruns every job on the fixed fallback PC3 if the first pass
        /// threw or plotted fewer sheets than requested. For example, with 10 jobs of which 8
        /// succeed, all 10 are plotted again on the fallback device and that pass's count is
        /// returned. A pass stopped by cancellation is returned as is.
        /// </summary>
        private static int ExecutePdfWithPlotterFallback(
            Document document,
            IReadOnlyList<SmartPrintJob> jobs,
            SmartPrintSettings settings,
            ISmartPrintProgressSink progressSink,
            string deviceName,
            Dictionary<string, string> mediaCache)
        {
            var shouldTryPreferredFirst = ShouldPreferUploadedAutoCadPlotter(deviceName);
            // Hosts reporting ACADVER 19.1 or lower take the per-sheet engine path instead.
            if (ShouldUseCompatibilityPlotEngine())
            {
                return ExecutePdfWithCompatibilityFallback(
                    document,
                    jobs,
                    settings,
                    progressSink,
                    deviceName,
                    mediaCache,
                    shouldTryPreferredFirst);
            }

            // A device that is not one of the default names gets a single pass with no retry on
            // another device.
            if (!shouldTryPreferredFirst)
            {
                return ExecuteWithForegroundPlotFast(document, jobs, settings, progressSink, deviceName, mediaCache, true);
            }

            Exception preferredFailure = null;
            try
            {
                // Passing true puts the preferUploadedAutoCadPlotter candidate at the head of the
                // device list for this pass.
                var preferredResult = ExecuteWithForegroundPlotFast(document, jobs, settings, progressSink, deviceName, mediaCache, true);
                if (preferredResult >= jobs.Count ||
                    (progressSink != null && progressSink.IsCancellationRequested))
                {
                    return preferredResult;
                }

                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint preferred plotter produced " + preferredResult + "/" + jobs.Count +
                    " pages; fallback to YC_输出PDF.pc3.");
            }
            catch (Exception ex)
            {
                preferredFailure = ex;
                SmartPrintDiagnosticLogService.WriteException(
                    "AutoCAD SmartPrint preferred plotter failed; fallback to YC_输出PDF.pc3",
                    ex);
            }

            try
            {
                // The retry works on a copy so the caller's settings keep their original
                // PdfDeviceName.
                var fallbackSettings = CloneSettings(settings);
                fallbackSettings.PdfDeviceName = "YC_输出PDF.pc3";
                // A fresh media cache means no medium found for the first device is reused, and
                // false stops the preferUploadedAutoCadPlotter candidate from being tried first
                // again.
                return ExecuteWithForegroundPlotFast(
                    document,
                    jobs,
                    fallbackSettings,
                    progressSink,
                    "YC_输出PDF.pc3",
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                    false);
            }
            catch
            {
                // If both passes fail, the first failure is logged as well, and the fallback
                // pass's exception is the one rethrown.
                if (preferredFailure != null)
                {
                    SmartPrintDiagnosticLogService.WriteException(
                        "AutoCAD SmartPrint fallback failed after preferred plotter failure.",
                        preferredFailure);
                }
                throw;
            }
        }

        /// <summary>
        /// Same retry rule as ExecutePdfWithPlotterFallback, but each sheet gets its own PlotEngine
        /// through PlotRecord. An exception from the first pass is not caught here, so it
        /// propagates with no retry.
        /// </summary>
        private static int ExecutePdfWithCompatibilityFallback(
            Document document,
            IReadOnlyList<SmartPrintJob> jobs,
            SmartPrintSettings settings,
            ISmartPrintProgressSink progressSink,
            string deviceName,
            Dictionary<string, string> mediaCache,
            bool shouldTryPreferredFirst)
        {
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint compatibility plot mode enabled for ACADVER=" + GetAcadVersionText() +
                "; using one PlotEngine per sheet.");

            if (!shouldTryPreferredFirst)
            {
                return ExecuteWithForegroundPlot(document, jobs, settings, progressSink, deviceName, mediaCache);
            }

            var preferredResult = ExecuteWithForegroundPlot(document, jobs, settings, progressSink, deviceName, mediaCache);
            if (preferredResult >= jobs.Count ||
                (progressSink != null && progressSink.IsCancellationRequested))
            {
                return preferredResult;
            }

            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint compatibility preferred plotter produced " + preferredResult + "/" + jobs.Count +
                " pages; fallback to YC_输出PDF.pc3.");

            var fallbackSettings = CloneSettings(settings);
            fallbackSettings.PdfDeviceName = "YC_输出PDF.pc3";
            return ExecuteWithForegroundPlot(
                document,
                jobs,
                fallbackSettings,
                progressSink,
                "YC_输出PDF.pc3",
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when no device is configured, or when the configured name, reduced to its file
        /// name, is one of four built-in PDF PC3 names; only then is a retry on the fallback device
        /// allowed. A full path to one of those files also counts, since NormalizeDeviceName keeps
        /// only the file name.
        /// </summary>
        private static bool ShouldPreferUploadedAutoCadPlotter(string deviceName)
        {
            var normalized = NormalizeDeviceName(deviceName);
            return string.IsNullOrWhiteSpace(normalized) ||
                string.Equals(normalized, "YC_CAD_输出PDF.pc3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "YC_输出PDF.pc3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "BRIBEVO_输出PDF.pc3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "HC_输出PDF.pc3", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the leading number of ACADVER. A value starting with 19.1 gives 19.1 and selects
        /// the compatibility path, while one starting with 24.3 gives 24.3 and does not. Empty or
        /// unparseable text returns false, so an unreadable version uses the shared-engine path.
        /// </summary>
        private static bool ShouldUseCompatibilityPlotEngine()
        {
            var versionText = Regex.Match(
                GetAcadVersionText() ?? string.Empty,
                @"^\s*(\d+(?:\.\d+)?)");
            if (!versionText.Success)
            {
                return false;
            }

            double versionNumber;
            return double.TryParse(
                versionText.Groups[1].Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out versionNumber) &&
                versionNumber <= 19.1;
        }

        /// <summary>
        /// Any failure while reading the system variable gives an empty string rather than an
        /// exception.
        /// </summary>
        private static string GetAcadVersionText()
        {
            try
            {
                return Convert.ToString(
                    Application.GetSystemVariable("ACADVER"),
                    CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies the listed settings into a new object so one field can be changed for a retry; a
        /// null source gives the defaults. A property later added to SmartPrintSettings is carried
        /// over only if it is added to this initializer too.
        /// </summary>
        private static SmartPrintSettings CloneSettings(SmartPrintSettings source)
        {
            if (source == null)
            {
                return SmartPrintSettings.CreateDefault();
            }

            return new SmartPrintSettings
            {
                OutputDirectory = source.OutputDirectory,
                PlotStyleTable = source.PlotStyleTable,
                PdfDeviceName = source.PdfDeviceName,
                OutputFormat = source.OutputFormat,
                MarginTopMm = source.MarginTopMm,
                MarginBottomMm = source.MarginBottomMm,
                MarginLeftMm = source.MarginLeftMm,
                MarginRightMm = source.MarginRightMm,
                MergePdf = source.MergePdf,
                OpenAfterPublish = source.OpenAfterPublish,
                SingleFileNamePattern = source.SingleFileNamePattern,
                SingleFileNameMode = source.SingleFileNameMode,
                RangeMode = source.RangeMode,
                OrderMode = source.OrderMode,
                FrameLayerName = source.FrameLayerName
            };
        }

        /// <summary>
        /// Per-sheet-engine batch used on the compatibility path. It forces foreground plotting,
        /// then either merges through ExecuteMerged or plots each job to its own file through
        /// PlotRecord. The finally block restores BACKGROUNDPLOT even when the batch throws.
        /// </summary>
        private static int ExecuteWithForegroundPlot(
            Document document,
            IReadOnlyList<SmartPrintJob> jobs,
            SmartPrintSettings settings,
            ISmartPrintProgressSink progressSink,
            string deviceName,
            Dictionary<string, string> mediaCache)
        {
            short? originalBackgroundPlot = null;
            var overrideBackgroundPlot = false;
            try
            {
                // With BACKGROUNDPLOT at 0, WaitForPlotCompletion in PlotRecord polls
                // ProcessPlotState instead of only sleeping briefly.
                overrideBackgroundPlot = TryOverrideBackgroundPlot(out originalBackgroundPlot);
                if (overrideBackgroundPlot)
                {
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint temporarily set BACKGROUNDPLOT=0 for batch plotting.");
                }

                // Merged PDF output is handled entirely by ExecuteMerged, which opens its own
                // document lock and transaction.
                if (settings != null && settings.MergePdf && IsPdfOutput(settings.OutputFormat))
                {
                    return ExecuteMerged(document, jobs, settings, progressSink, deviceName, mediaCache);
                }

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead) as Layout;
                    if (modelLayout == null)
                    {
                        throw new InvalidOperationException("未找到 Model 布局，无法执行打印。");
                    }

                    var successCount = 0;
                    // Job handling matches Execute's loop: cancellation marks the remaining jobs
                    // aborted, and a failing sheet is logged and skipped.
                    foreach (var job in jobs)
                    {
                        if (progressSink != null && progressSink.IsCancellationRequested)
                        {
                            job.Status = "已中止";
                            progressSink.UpdateJobStatus(job, job.Status);
                            continue;
                        }

                        var outputPath = job.OutputFilePath;
                        if (string.IsNullOrWhiteSpace(outputPath))
                        {
                            var ruleService = new SmartPrintRuleService();
                            var fileName = ruleService.BuildSingleFileName(job, GetOutputExtension(settings.OutputFormat), settings);
                            outputPath = Path.Combine(settings.OutputDirectory, fileName);
                        }

                        try
                        {
                            job.Status = "打印中";
                            if (progressSink != null)
                            {
                                progressSink.UpdateJobStatus(job, job.Status);
                            }

                            EnsureOutputDirectory(outputPath);
                            SmartPrintDiagnosticLogService.Write(
                                "SmartPrint plot job=" + job.SequenceText +
                                ", device=" + deviceName +
                                ", output=" + outputPath);

                            PlotRecord(document, modelLayout, job, settings, outputPath, mediaCache, deviceName);
                            job.Status = "打印成功";
                            if (progressSink != null)
                            {
                                progressSink.UpdateJobStatus(job, job.Status);
                            }
                            successCount++;
                        }
                        catch (Exception exception)
                        {
                            job.Status = "打印失败，已跳过";
                            SmartPrintDiagnosticLogService.WriteException(
                                "SmartPrint plot job " + job.SequenceText,
                                exception);

                            if (progressSink != null)
                            {
                                progressSink.UpdateJobStatus(job, job.Status);
                            }
                        }
                    }

                    transaction.Commit();
                    return successCount;
                }
            }
            finally
            {
                RestoreBackgroundPlot(originalBackgroundPlot, overrideBackgroundPlot);
            }
        }

        /// <summary>
        /// Plots each job to a temporary PDF in a timestamped folder under the system temp path,
        /// then merges the sheets that succeeded into one file in OutputDirectory named from the
        /// drawing. tempPaths, tempTitles and mergedJobs grow together only on success, so index i
        /// in each refers to the same sheet. The temporary folder is deleted in every outcome.
        /// </summary>
        private static int ExecuteMerged(Document document, IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings, ISmartPrintProgressSink progressSink, string deviceName, Dictionary<string, string> mediaCache)
        {
            // Document.Name may hold a full path; only the bare drawing name goes into the merged
            // file name.
            var drawingName = Path.GetFileNameWithoutExtension(document.Name);
            // The millisecond timestamp keeps the folders of separate runs apart.
            var tempDirectory = Path.Combine(
                Path.GetTempPath(),
                "PelraLor",
                "smartprint",
                DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
            var tempPaths = new List<string>();
            var tempTitles = new List<string>();
            var mergedJobs = new List<SmartPrintJob>();
            var ruleService = new SmartPrintRuleService();
            SmartPrintDiagnosticLogService.Write(
                "SmartPrint merged executor begin, jobs=" + jobs.Count +
                ", device=" + deviceName);

            try
            {
                Directory.CreateDirectory(tempDirectory);

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead) as Layout;
                    if (modelLayout == null)
                    {
                        throw new InvalidOperationException("未找到 Model 布局，无法执行打印。");
                    }

                    foreach (var job in jobs)
                    {
                        if (progressSink != null && progressSink.IsCancellationRequested)
                        {
                            job.Status = "已中止";
                            progressSink.UpdateJobStatus(job, job.Status);
                            continue;
                        }

                        // Temporary names come from the job's Sequence, not from the single-file
                        // naming rules.
                        var tempPath = Path.Combine(tempDirectory, ruleService.BuildMergedTempFileName(job.Sequence));
                        try
                        {
                            job.Status = "打印中";
                            if (progressSink != null)
                            {
                                progressSink.UpdateJobStatus(job, job.Status);
                            }

                            SmartPrintDiagnosticLogService.Write(
                                "SmartPrint merged plot job=" + job.SequenceText +
                                ", output=" + tempPath);

                            // PlotRecord waits for each plot to finish before the temp path is
                            // recorded for merging.
                            PlotRecord(document, modelLayout, job, settings, tempPath, mediaCache, deviceName);
                            tempPaths.Add(tempPath);
                            mergedJobs.Add(job);
                            tempTitles.Add(ruleService.BuildMergedBookmarkTitle(job.Sequence));
                            job.Status = "打印成功";
                            if (progressSink != null)
                            {
                                progressSink.UpdateJobStatus(job, job.Status);
                            }
                        }
                        catch (Exception exception)
                        {
                            job.Status = "打印失败，已跳过";
                            SmartPrintDiagnosticLogService.WriteException(
                                "SmartPrint merged plot job " + job.SequenceText,
                                exception);

                            if (progressSink != null)
                            {
                                progressSink.UpdateJobStatus(job, job.Status);
                            }
                        }
                    }

                    transaction.Commit();
                }

                // When every sheet fails this throws instead of returning 0, so merged output
                // reports an error where single-file output would only return a zero count.
                if (tempPaths.Count == 0)
                {
                    throw new InvalidOperationException("所有打印任务均失败，未生成可合并的临时 PDF。");
                }

                var finalPath = Path.Combine(settings.OutputDirectory, ruleService.BuildMergedFileName(drawingName));
                // Pages are passed in plot order along with their titles and jobs.
                new SmartPrintPdfMergeService().Merge(tempPaths, tempTitles, mergedJobs, finalPath);
                SmartPrintDiagnosticLogService.Write(
                    "SmartPrint merge success, pages=" + tempPaths.Count +
                    ", output=" + finalPath);
                return mergedJobs.Count;
            }
            catch (Exception exception)
            {
                // Any failure, the all-failed case included, is logged and rethrown.
                SmartPrintDiagnosticLogService.WriteException("SmartPrint merge", exception);
                throw;
            }
            finally
            {
                // Runs after success or failure; on success the merge has already read the temp
                // files.
                DeleteTemporaryFiles(tempDirectory);
            }
        }

        /// <summary>
        /// Configures and plots one sheet with its own publish engine. It waits for the plotter to
        /// be idle, resolves and binds the device on every call, then picks medium, style, window,
        /// rotation and scale. It validates, runs a single-page plot, waits for completion and
        /// crops oversized PDF output. Unlike PlotRecordFast, nothing but mediaCache carries over
        /// between sheets.
        /// </summary>
        private static void PlotRecord(
            Document document,
            Layout modelLayout,
            SmartPrintJob job,
            SmartPrintSettings settings,
            string outputPath,
            Dictionary<string, string> mediaCache,
            string deviceName)
        {
            // If another plot is still running after up to 60 s of waiting, this throws and the
            // sheet fails.
            WaitForPlotAvailability();
            // The plot uses the Model layout, so it is made current before its settings are
            // copied.
            LayoutManager.Current.CurrentLayout = "Model";

            var plotterProfile = SmartPrintPlotterAssetService.GetProfile(HostCadPlatform.AutoCad);

            using (var plotInfo = new PlotInfo())
            using (var plotSettings = new PlotSettings(modelLayout.ModelType))
            {
                // Starts from the Model layout's saved page setup; every option the plot depends
                // on is then overwritten through the validator.
                plotSettings.CopyFrom(modelLayout);

                var validator = PlotSettingsValidator.Current;
                // Lists are refreshed before device selection so the validator's device and media
                // lists match the current plotter catalog.
                validator.RefreshLists(plotSettings);
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint refreshed plot device/style lists before device selection.");

                // Passing true lets the preferUploadedAutoCadPlotter candidate be tried first on
                // every sheet of this path.
                var effectiveDeviceName = ResolveValidDeviceName(validator, plotSettings, deviceName, settings, plotterProfile, true);
                // The support check reinstalls assets and refreshes the catalog, so the validator
                // lists are refreshed again right after it.
                EnsurePlotterSupportFiles(effectiveDeviceName, plotterProfile);
                validator.RefreshLists(plotSettings);
                effectiveDeviceName = ApplyExtendedPaperDeviceOverride(
                    validator,
                    plotSettings,
                    job,
                    settings,
                    effectiveDeviceName,
                    plotterProfile);
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint active plot device: " + effectiveDeviceName);

                // May already apply the medium to plotSettings while probing; the branch below
                // decides whether to set it again.
                var canonicalMedia = ResolveCanonicalMediaName(plotSettings, validator, job, settings, effectiveDeviceName, mediaCache);
                if (!string.IsNullOrWhiteSpace(canonicalMedia))
                {
                    // On native DWG To PDF, when probing already set the medium, only the
                    // lists are refreshed here.
                    if (IsNativeDwgToPdfDevice(effectiveDeviceName) &&
                        string.Equals(GetPlotSettingsCanonicalMediaName(plotSettings), canonicalMedia, StringComparison.OrdinalIgnoreCase))
                    {
                        // AutoCAD has already moved DWG To PDF to the requested custom size.
                        // Reapplying SetCanonicalMediaName() recreates the device and can discard that size.
                        validator.RefreshLists(plotSettings);
                    }
                    else
                    {
                        validator.SetCanonicalMediaName(plotSettings, canonicalMedia);
                    }
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint canonical media: " + canonicalMedia);
                }

                // An empty result means no candidate style was accepted, and the plot keeps the
                // style copied from the layout.
                var requestedPlotStyle = ResolveValidPlotStyleSheet(validator, plotSettings, settings == null ? null : settings.PlotStyleTable);
                if (!string.IsNullOrWhiteSpace(requestedPlotStyle))
                {
                    validator.SetCurrentStyleSheet(plotSettings, requestedPlotStyle);
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint style sheet: " + requestedPlotStyle);
                }
                else
                {
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint style sheet skipped because no host-valid style was found.");
                }

                ApplyPlotVisibilityOptions(plotSettings);

                // The window area is set before the plot type is switched to Window, the order the
                // validator requires for window plots.
                var window = BuildWindow(job, settings);
                validator.SetPlotWindowArea(plotSettings, window);
                validator.SetPlotType(plotSettings, PlotType.Window);
                validator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);
                // Rotation depends on the medium chosen above, so it is set only after the medium.
                var plotRotation = ResolvePlotRotationForMedia(canonicalMedia, job);
                validator.SetPlotRotation(plotSettings, plotRotation);
                // Standard scales are turned off so the custom scale worked out from paper size
                // and margins is the one used.
                validator.SetUseStandardScale(plotSettings, false);
                validator.SetCustomPrintScale(plotSettings, ResolveCustomPrintScale(job, settings));
                validator.SetPlotCentered(plotSettings, true);
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint window/rotation, job=" + job.SequenceText +
                    ", frame=" + Math.Abs(job.Width).ToString("0.##") + "x" + Math.Abs(job.Height).ToString("0.##") +
                    ", paper=" + job.PaperLongMm.ToString("0.##") + "x" + job.PaperShortMm.ToString("0.##") +
                    ", media=" + (canonicalMedia ?? string.Empty) +
                    ", rotation=" + plotRotation);

                plotInfo.Layout = modelLayout.ObjectId;
                // The engine plots the Model layout with these settings as overrides; the layout's
                // stored page setup is not changed.
                plotInfo.OverrideSettings = plotSettings;

                using (var validatorPlotInfo = new PlotInfoValidator())
                {
                    // Media names accepted by IsBribevoCustomMedia get MatchEnabledCustom so
                    // validation can keep a custom size; other media use MatchEnabled.
                    validatorPlotInfo.MediaMatchingPolicy = IsBribevoCustomMedia(canonicalMedia)
                        ? MatchingPolicy.MatchEnabledCustom
                        : MatchingPolicy.MatchEnabled;
                    // Validate completes the PlotInfo, which must be done before BeginDocument
                    // reads it.
                    validatorPlotInfo.Validate(plotInfo);
                }

                using (var engine = PlotFactory.CreatePublishEngine())
                {
                    PlotProgressDialog plotProgressDialog = null;
                    try
                    {
                        // BeginPlot needs a progress dialog, but it is kept hidden; it is
                        // destroyed in finally, after the plot or its failure.
                        plotProgressDialog = new PlotProgressDialog(false, 1, true);
                        plotProgressDialog.OnBeginPlot();
                        plotProgressDialog.IsVisible = false;

                        engine.BeginPlot(plotProgressDialog, null);
                        // The last two arguments send the output to a file at outputPath.
                        engine.BeginDocument(plotInfo, document.Name, null, 1, true, outputPath);

                        var pageInfo = new PlotPageInfo();
                        // A single-page document: true marks this page as the last one.
                        engine.BeginPage(pageInfo, plotInfo, true, null);
                        engine.BeginGenerateGraphics(null);
                        engine.EndGenerateGraphics(null);
                        engine.EndPage(null);
                        engine.EndDocument(null);
                        engine.EndPlot(null);

                        // Cropping runs only after the completion wait, so the PDF has been
                        // written before it is opened.
                        WaitForPlotCompletion();
                        FinalizeExtendedPdfOutputIfNeeded(outputPath, job, settings);
                    }
                    finally
                    {
                        if (plotProgressDialog != null)
                        {
                            plotProgressDialog.Destroy();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plots the batch with one publish engine and one hidden progress dialog. BeginPlot runs
        /// once, each sheet gets its own BeginDocument and EndDocument inside PlotRecordFast, and
        /// EndPlot follows the last job. Device and style are resolved once and reused through
        /// PlotBatchCache. BACKGROUNDPLOT is forced to 0 for the batch and restored in finally.
        /// </summary>
        private static int ExecuteWithForegroundPlotFast(
            Document document,
            IReadOnlyList<SmartPrintJob> jobs,
            SmartPrintSettings settings,
            ISmartPrintProgressSink progressSink,
            string deviceName,
            Dictionary<string, string> mediaCache,
            bool preferUploadedAutoCadPlotter)
        {
            short? originalBackgroundPlot = null;
            var overrideBackgroundPlot = false;
            try
            {
                overrideBackgroundPlot = TryOverrideBackgroundPlot(out originalBackgroundPlot);
                if (overrideBackgroundPlot)
                {
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint temporarily set BACKGROUNDPLOT=0 for batch plotting.");
                }

                // ExecuteMergedFast applies its own override too; by then the value is already 0,
                // so its restore writes 0 and this method's finally restores the original value.
                if (settings != null && settings.MergePdf && IsPdfOutput(settings.OutputFormat))
                {
                    return ExecuteMergedFast(
                        document,
                        jobs,
                        settings,
                        progressSink,
                        deviceName,
                        mediaCache,
                        preferUploadedAutoCadPlotter);
                }

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead) as Layout;
                    if (modelLayout == null)
                    {
                        throw new InvalidOperationException("未找到 Model 布局，无法执行打印。");
                    }

                    // The engine is created only once the host reports that no plot is in
                    // progress.
                    WaitForPlotAvailability();
                    // A new cache for each batch, so a device found on the first pass is not
                    // reused by the retry pass.
                    var batchCache = new PlotBatchCache(SmartPrintPlotterAssetService.GetProfile(HostCadPlatform.AutoCad), preferUploadedAutoCadPlotter);
                    var successCount = 0;

                    using (var engine = PlotFactory.CreatePublishEngine())
                    using (var plotProgressDialog = new PlotProgressDialog(false, Math.Max(jobs.Count, 1), true))
                    {
                        plotProgressDialog.OnBeginPlot();
                        plotProgressDialog.IsVisible = false;
                        engine.BeginPlot(plotProgressDialog, null);

                        foreach (var job in jobs)
                        {
                            if (progressSink != null && progressSink.IsCancellationRequested)
                            {
                                job.Status = "已中止";
                                progressSink.UpdateJobStatus(job, job.Status);
                                continue;
                            }

                            var outputPath = job.OutputFilePath;
                            if (string.IsNullOrWhiteSpace(outputPath))
                            {
                                var ruleService = new SmartPrintRuleService();
                                var fileName = ruleService.BuildSingleFileName(job, GetOutputExtension(settings.OutputFormat), settings);
                                outputPath = Path.Combine(settings.OutputDirectory, fileName);
                            }

                            try
                            {
                                job.Status = "打印中";
                                if (progressSink != null)
                                {
                                    progressSink.UpdateJobStatus(job, job.Status);
                                }

                                EnsureOutputDirectory(outputPath);
                                SmartPrintDiagnosticLogService.Write(
                                    "SmartPrint plot job=" + job.SequenceText +
                                    ", device=" + deviceName +
                                    ", output=" + outputPath);

                                // Unlike PlotRecord, no completion wait runs between sheets; the
                                // next BeginDocument follows directly.
                                PlotRecordFast(engine, document, modelLayout, job, settings, outputPath, mediaCache, batchCache);
                                // For extended paper the crop waits for the file itself through
                                // WaitForFileReady, since nothing else here waits for the sheet to
                                // finish.
                                FinalizeExtendedPdfOutputIfNeeded(outputPath, job, settings);

                                job.Status = "打印成功";
                                if (progressSink != null)
                                {
                                    progressSink.UpdateJobStatus(job, job.Status);
                                }
                                successCount++;
                            }
                            catch (Exception exception)
                            {
                                job.Status = "打印失败，已跳过";
                                SmartPrintDiagnosticLogService.WriteException(
                                    "SmartPrint plot job " + job.SequenceText,
                                    exception);

                                if (progressSink != null)
                                {
                                    progressSink.UpdateJobStatus(job, job.Status);
                                }
                            }
                        }

                        // EndPlot closes the single plot session once every job has been handled,
                        // whether it plotted, failed or was cancelled.
                        engine.EndPlot(null);
                    }

                    // Completion is awaited after the engine and dialog are disposed and before
                    // the transaction commits.
                    WaitForPlotCompletionFast();
                    transaction.Commit();
                    return successCount;
                }
            }
            finally
            {
                RestoreBackgroundPlot(originalBackgroundPlot, overrideBackgroundPlot);
            }
        }

        /// <summary>
        /// Shared-engine version of ExecuteMerged. Every sheet is written to a temp PDF inside one
        /// plot session, waited on until its size is stable, cropped if oversized, and then all
        /// sheets that succeeded are merged. It overrides BACKGROUNDPLOT itself and restores it in
        /// finally, after the temp folder is deleted.
        /// </summary>
        private static int ExecuteMergedFast(
            Document document,
            IReadOnlyList<SmartPrintJob> jobs,
            SmartPrintSettings settings,
            ISmartPrintProgressSink progressSink,
            string deviceName,
            Dictionary<string, string> mediaCache,
            bool preferUploadedAutoCadPlotter)
        {
            var drawingName = Path.GetFileNameWithoutExtension(document.Name);
            var tempDirectory = Path.Combine(
                Path.GetTempPath(),
                "PelraLor",
                "smartprint",
                DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
            var tempPaths = new List<string>();
            var tempTitles = new List<string>();
            var mergedJobs = new List<SmartPrintJob>();
            var ruleService = new SmartPrintRuleService();
            short? originalBackgroundPlot = null;
            var overrideBackgroundPlot = false;
            SmartPrintDiagnosticLogService.Write(
                "SmartPrint merged executor begin, jobs=" + jobs.Count +
                ", device=" + deviceName);

            try
            {
                overrideBackgroundPlot = TryOverrideBackgroundPlot(out originalBackgroundPlot);
                if (overrideBackgroundPlot)
                {
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint temporarily set BACKGROUNDPLOT=0 for merged plotting.");
                }

                Directory.CreateDirectory(tempDirectory);
                WaitForPlotAvailability();

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // The added false opens the layout without including erased objects.
                    var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead, false) as Layout;
                    if (modelLayout == null)
                    {
                        throw new InvalidOperationException("未找到 Model 布局，无法执行打印。");
                    }

                    var batchCache = new PlotBatchCache(SmartPrintPlotterAssetService.GetProfile(HostCadPlatform.AutoCad), preferUploadedAutoCadPlotter);
                    using (var engine = PlotFactory.CreatePublishEngine())
                    using (var plotProgressDialog = new PlotProgressDialog(false, Math.Max(jobs.Count, 1), true))
                    {
                        plotProgressDialog.OnBeginPlot();
                        plotProgressDialog.IsVisible = false;
                        engine.BeginPlot(plotProgressDialog, null);

                        foreach (var job in jobs)
                        {
                            if (progressSink != null && progressSink.IsCancellationRequested)
                            {
                                job.Status = "已中止";
                                progressSink.UpdateJobStatus(job, job.Status);
                                continue;
                            }

                            var tempPath = Path.Combine(tempDirectory, ruleService.BuildMergedTempFileName(job.Sequence));
                            try
                            {
                                job.Status = "打印中";
                                if (progressSink != null)
                                {
                                    progressSink.UpdateJobStatus(job, job.Status);
                                }

                                SmartPrintDiagnosticLogService.Write(
                                    "SmartPrint merged plot job=" + job.SequenceText +
                                    ", output=" + tempPath);

                                PlotRecordFast(engine, document, modelLayout, job, settings, tempPath, mediaCache, batchCache);
                                // Each temp file must reach a stable size before it is recorded,
                                // because no completion wait runs between sheets and the merge
                                // reads these files after the session ends.
                                WaitForFileReady(tempPath);
                                FinalizeExtendedPdfOutputIfNeeded(tempPath, job, settings);
                                tempPaths.Add(tempPath);
                                mergedJobs.Add(job);
                                tempTitles.Add(ruleService.BuildMergedBookmarkTitle(job.Sequence));

                                job.Status = "打印成功";
                                if (progressSink != null)
                                {
                                    progressSink.UpdateJobStatus(job, job.Status);
                                }
                            }
                            catch (Exception exception)
                            {
                                job.Status = "打印失败，已跳过";
                                SmartPrintDiagnosticLogService.WriteException(
                                    "SmartPrint merged plot job " + job.SequenceText,
                                    exception);

                                if (progressSink != null)
                                {
                                    progressSink.UpdateJobStatus(job, job.Status);
                                }
                            }
                        }

                        engine.EndPlot(null);
                    }

                    WaitForPlotCompletionFast();
                    transaction.Commit();
                }

                // As in ExecuteMerged, a run in which every sheet failed throws rather than
                // returning 0.
                if (tempPaths.Count == 0)
                {
                    throw new InvalidOperationException("所有打印任务均失败，未生成可合并的临时 PDF。");
                }

                var finalPath = Path.Combine(settings.OutputDirectory, ruleService.BuildMergedFileName(drawingName));
                new SmartPrintPdfMergeService().Merge(tempPaths, tempTitles, mergedJobs, finalPath);
                SmartPrintDiagnosticLogService.Write(
                    "SmartPrint merge success, pages=" + tempPaths.Count +
                    ", output=" + finalPath);
                return mergedJobs.Count;
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException("SmartPrint merge", exception);
                throw;
            }
            finally
            {
                // Temp files are removed before BACKGROUNDPLOT is restored; both steps run whether
                // the merge succeeded or threw.
                DeleteTemporaryFiles(tempDirectory);
                RestoreBackgroundPlot(originalBackgroundPlot, overrideBackgroundPlot);
            }
        }

        /// <summary>
        /// Plots one sheet into a plot session that has already begun. ConfigurePlotRecord prepares
        /// and validates the settings, then a single-page document is written to outputPath. The
        /// caller owns BeginPlot, EndPlot and any completion wait.
        /// </summary>
        private static void PlotRecordFast(
            PlotEngine engine,
            Document document,
            Layout modelLayout,
            SmartPrintJob job,
            SmartPrintSettings settings,
            string outputPath,
            Dictionary<string, string> mediaCache,
            PlotBatchCache batchCache)
        {
            using (var plotInfo = new PlotInfo())
            using (var plotSettings = new PlotSettings(modelLayout.ModelType))
            {
                ConfigurePlotRecord(document, modelLayout, job, settings, mediaCache, batchCache, plotInfo, plotSettings);

                engine.BeginDocument(plotInfo, document.Name, null, 1, true, outputPath);

                var pageInfo = new PlotPageInfo();
                engine.BeginPage(pageInfo, plotInfo, true, null);
                engine.BeginGenerateGraphics(null);
                engine.EndGenerateGraphics(null);
                engine.EndPage(null);
                engine.EndDocument(null);
            }
        }

        /// <summary>
        /// Fills plotSettings and plotInfo for one sheet, following PlotRecord's steps but reusing
        /// the cached device and style and checking plotter support files only once per batch.
        /// Media go through ApplyCanonicalMediaForDeviceFast, which sets the name directly and
        /// rebinds the device only when that fails. plotInfo is left validated and ready for
        /// BeginDocument.
        /// </summary>
        private static void ConfigurePlotRecord(
            Document document,
            Layout modelLayout,
            SmartPrintJob job,
            SmartPrintSettings settings,
            Dictionary<string, string> mediaCache,
            PlotBatchCache batchCache,
            PlotInfo plotInfo,
            PlotSettings plotSettings)
        {
            LayoutManager.Current.CurrentLayout = "Model";

            plotSettings.CopyFrom(modelLayout);

            var validator = PlotSettingsValidator.Current;
            validator.RefreshLists(plotSettings);
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint refreshed plot device/style lists before device selection.");

            var deviceName = ResolveOrApplyDeviceName(validator, plotSettings, settings, batchCache);
            var deviceChanged = false;
            // Support files are checked on the first sheet only; later sheets skip the reinstall
            // and the catalog refresh.
            if (!batchCache.PlotterSupportVerified)
            {
                EnsurePlotterSupportFiles(deviceName, batchCache.PlotterProfile);
                batchCache.PlotterSupportVerified = true;
                deviceChanged = true;
            }

            // Lists are refreshed only after that check, since the check can change the installed
            // plotter files.
            if (deviceChanged)
            {
                validator.RefreshLists(plotSettings);
            }

            // Returns deviceName unchanged; for extended paper it only logs that the device is
            // kept.
            deviceName = ApplyExtendedPaperDeviceOverride(
                validator,
                plotSettings,
                job,
                settings,
                deviceName,
                batchCache.PlotterProfile);
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint active plot device: " + deviceName);

            var canonicalMedia = ResolveCanonicalMediaName(plotSettings, validator, job, settings, deviceName, mediaCache);
            if (!string.IsNullOrWhiteSpace(canonicalMedia))
            {
                ApplyCanonicalMediaForDeviceFast(validator, plotSettings, deviceName, canonicalMedia);
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint canonical media: " + canonicalMedia);
            }

            // Applies the cached style when it still works; otherwise it searches again.
            var requestedPlotStyle = ResolveOrApplyPlotStyle(validator, plotSettings, settings, batchCache);
            if (!string.IsNullOrWhiteSpace(requestedPlotStyle))
            {
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint style sheet: " + requestedPlotStyle);
            }
            else
            {
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint style sheet skipped because no host-valid style was found.");
            }

            ApplyPlotVisibilityOptions(plotSettings);

            var window = BuildWindow(job, settings);
            validator.SetPlotWindowArea(plotSettings, window);
            validator.SetPlotType(plotSettings, PlotType.Window);
            validator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);
            var plotRotation = ResolvePlotRotationForMedia(canonicalMedia, job);
            validator.SetPlotRotation(plotSettings, plotRotation);
            validator.SetUseStandardScale(plotSettings, false);
            validator.SetCustomPrintScale(plotSettings, ResolveCustomPrintScale(job, settings));
            validator.SetPlotCentered(plotSettings, true);
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint window/rotation, job=" + job.SequenceText +
                ", frame=" + Math.Abs(job.Width).ToString("0.##") + "x" + Math.Abs(job.Height).ToString("0.##") +
                ", paper=" + job.PaperLongMm.ToString("0.##") + "x" + job.PaperShortMm.ToString("0.##") +
                ", media=" + (canonicalMedia ?? string.Empty) +
                ", rotation=" + plotRotation);

            plotInfo.Layout = modelLayout.ObjectId;
            plotInfo.OverrideSettings = plotSettings;

            using (var validatorPlotInfo = new PlotInfoValidator())
            {
                validatorPlotInfo.MediaMatchingPolicy = IsBribevoCustomMedia(canonicalMedia)
                    ? MatchingPolicy.MatchEnabledCustom
                    : MatchingPolicy.MatchEnabled;
                validatorPlotInfo.Validate(plotInfo);
            }
        }

        /// <summary>
        /// Rebinds each sheet's fresh PlotSettings to the device found for an earlier sheet. This
        /// is needed on every sheet because CopyFrom brings back the layout's own device. If
        /// reapplying throws, the cache is cleared and a full search runs, and its result is cached
        /// for later sheets.
        /// </summary>
        private static string ResolveOrApplyDeviceName(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            SmartPrintSettings settings,
            PlotBatchCache batchCache)
        {
            if (!string.IsNullOrWhiteSpace(batchCache.ResolvedDeviceName))
            {
                try
                {
                    validator.SetPlotConfigurationName(plotSettings, batchCache.ResolvedDeviceName, null);
                    return batchCache.ResolvedDeviceName;
                }
                catch (Exception exception)
                {
                    SmartPrintDiagnosticLogService.WriteException(
                        "AutoCAD SmartPrint reuse plot device " + batchCache.ResolvedDeviceName,
                        exception);
                    batchCache.ResolvedDeviceName = null;
                }
            }

            var preferredDeviceName = ResolveDeviceName(settings, batchCache.PlotterProfile);
            batchCache.ResolvedDeviceName = ResolveValidDeviceName(
                validator,
                plotSettings,
                preferredDeviceName,
                settings,
                batchCache.PlotterProfile,
                batchCache.PreferUploadedAutoCadPlotter);
            return batchCache.ResolvedDeviceName;
        }

        /// <summary>
        /// Always returns resolvedDeviceName unchanged. For paper that IsRequestedExtendedPaper
        /// accepts, it only logs that the device is kept and that the sheet may be plotted on a
        /// larger medium and cropped.
        /// </summary>
        private static string ApplyExtendedPaperDeviceOverride(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            SmartPrintJob job,
            SmartPrintSettings settings,
            string resolvedDeviceName,
            PlotterAssetProfile plotterProfile)
        {
            if (validator == null || plotSettings == null || job == null || plotterProfile == null)
            {
                return resolvedDeviceName;
            }

            double paperWidthMm;
            double paperHeightMm;
            ResolveRequestedPaperSize(job, out paperWidthMm, out paperHeightMm);
            if (!IsRequestedExtendedPaper(paperWidthMm, paperHeightMm))
            {
                return resolvedDeviceName;
            }

            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint extended paper " +
                paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##") +
                " will retain the selected plotter and use an exact custom medium when available; otherwise it will plot to a larger built-in medium and crop the final PDF.");

            return resolvedDeviceName;
        }

        /// <summary>
        /// Same reuse rule as ResolveOrApplyDeviceName, for the style sheet: the cached name is
        /// reapplied first, and on an exception the cache is cleared and ResolveValidPlotStyleSheet
        /// searches again. An empty search result leaves the cache blank, so the next sheet
        /// searches again.
        /// </summary>
        private static string ResolveOrApplyPlotStyle(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            SmartPrintSettings settings,
            PlotBatchCache batchCache)
        {
            if (!string.IsNullOrWhiteSpace(batchCache.ResolvedPlotStyle))
            {
                try
                {
                    validator.SetCurrentStyleSheet(plotSettings, batchCache.ResolvedPlotStyle);
                    return batchCache.ResolvedPlotStyle;
                }
                catch (Exception exception)
                {
                    SmartPrintDiagnosticLogService.WriteException(
                        "AutoCAD SmartPrint reuse plot style " + batchCache.ResolvedPlotStyle,
                        exception);
                    batchCache.ResolvedPlotStyle = null;
                }
            }

            batchCache.ResolvedPlotStyle = ResolveValidPlotStyleSheet(validator, plotSettings, settings == null ? null : settings.PlotStyleTable);
            return batchCache.ResolvedPlotStyle;
        }

        /// <summary>
        /// Polls every 100 ms for up to 5 s until the file exists with a non-zero length that stays
        /// the same on two checks after the first reading of that length. For example, readings of
        /// 0, 40000, 40000, 40000 bytes return on the fourth poll. IO errors while polling count as
        /// not ready, and a timeout is only logged, so callers go on with whatever file is there.
        /// </summary>
        private static void WaitForFileReady(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }

            const int timeoutMs = 5000;
            const int pollMs = 100;
            const int stableReadsRequired = 2;

            var waited = 0;
            long lastLength = -1;
            var stableReads = 0;
            while (waited < timeoutMs)
            {
                try
                {
                    if (File.Exists(outputPath))
                    {
                        var length = new FileInfo(outputPath).Length;
                        if (length > 0 && length == lastLength)
                        {
                            stableReads++;
                            if (stableReads >= stableReadsRequired)
                            {
                                return;
                            }
                        }
                        else
                        {
                            stableReads = 0;
                            lastLength = length;
                        }
                    }
                }
                catch
                {
                }

                System.Threading.Thread.Sleep(pollMs);
                waited += pollMs;
            }

            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint file ready wait timeout=" + outputPath +
                ", waited=" + waited.ToString() + "ms");
        }

        /// <summary>
        /// Crops the written PDF only when the output is PDF and the requested paper counts as
        /// extended; the crop is centered and brings the page to the requested paper size. Margins
        /// appear only in the log, because they were already applied when the window and scale were
        /// built.
        /// </summary>
        private static void FinalizeExtendedPdfOutputIfNeeded(string outputPath, SmartPrintJob job, SmartPrintSettings settings)
        {
            if (!IsPdfOutput(settings == null ? null : settings.OutputFormat) ||
                string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }

            double paperWidthMm;
            double paperHeightMm;
            // Paper size is resolved the same way as for media selection, so the crop matches the
            // size asked of the device.
            ResolveRequestedPaperSize(job, out paperWidthMm, out paperHeightMm);
            if (!IsRequestedExtendedPaper(paperWidthMm, paperHeightMm))
            {
                return;
            }

            WaitForFileReady(outputPath);
            new SmartPrintPdfCropService().CropCenteredToFramePaper(outputPath, paperWidthMm, paperHeightMm);

            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint extended PDF crop completed: " +
                paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##") +
                " physical paper mm, margins L/R/T/B=" +
                ResolveMarginMm(settings == null ? 0 : settings.MarginLeftMm).ToString("0.##") + "/" +
                ResolveMarginMm(settings == null ? 0 : settings.MarginRightMm).ToString("0.##") + "/" +
                ResolveMarginMm(settings == null ? 0 : settings.MarginTopMm).ToString("0.##") + "/" +
                ResolveMarginMm(settings == null ? 0 : settings.MarginBottomMm).ToString("0.##") +
                ", output=" + outputPath);
        }

        /// <summary>
        /// In background mode this only sleeps 200 ms. In foreground mode it polls ProcessPlotState
        /// every 100 ms for at most 1.5 s and returns even if a plot is still running; readiness of
        /// each sheet is checked by WaitForFileReady instead.
        /// </summary>
        private static void WaitForPlotCompletionFast()
        {
            if (GetBackgroundPlotMode() != 0)
            {
                System.Threading.Thread.Sleep(200);
                SmartPrintDiagnosticLogService.Write("AutoCAD SmartPrint fast completion wait skipped in background mode.");
                return;
            }

            var waited = 0;
            while (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting && waited < 1500)
            {
                System.Threading.Thread.Sleep(100);
                waited += 100;
            }

            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint fast foreground completion wait=" + waited.ToString() + "ms");
        }

        /// <summary>
        /// A bare file name has no directory part, so nothing is created for it.
        /// </summary>
        private static void EnsureOutputDirectory(string outputPath)
        {
            var directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Removes the temp folder and everything in it; a failure is logged and swallowed so
        /// cleanup never replaces the batch's result or exception.
        /// </summary>
        private static void DeleteTemporaryFiles(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }

            try
            {
                Directory.Delete(directory, true);
            }
            catch
            {
                SmartPrintDiagnosticLogService.Write(
                    "SmartPrint temporary cleanup skipped: " + directory);
            }
        }

        /// <summary>
        /// Widens the frame's model-space extents by the paper margins converted to drawing units.
        /// With a 10 mm left margin and a scale denominator of 100, the window starts 1000 units
        /// left of MinPoint.X. A denominator of zero or below counts as 1, and negative margins
        /// count as 0.
        /// </summary>
        private static Extents2d BuildWindow(SmartPrintJob job, SmartPrintSettings settings)
        {
            var scaleDenominator = job.PaperScaleDenominator > 0 ? job.PaperScaleDenominator : 1d;
            var marginLeft = ConvertPaperMarginToCadUnits(ResolveMarginMm(settings == null ? 0 : settings.MarginLeftMm), scaleDenominator);
            var marginBottom = ConvertPaperMarginToCadUnits(ResolveMarginMm(settings == null ? 0 : settings.MarginBottomMm), scaleDenominator);
            var marginRight = ConvertPaperMarginToCadUnits(ResolveMarginMm(settings == null ? 0 : settings.MarginRightMm), scaleDenominator);
            var marginTop = ConvertPaperMarginToCadUnits(ResolveMarginMm(settings == null ? 0 : settings.MarginTopMm), scaleDenominator);
            return new Extents2d(
                job.MinPoint.X - marginLeft,
                job.MinPoint.Y - marginBottom,
                job.MaxPoint.X + marginRight,
                job.MaxPoint.Y + marginTop);
        }

        /// <summary>
        /// Returns 1 mm of paper to N drawing units, where N is the larger of frame width over
        /// usable paper width and frame height over usable paper height, so the frame plus margins
        /// fits. For a 42000 x 29700 frame on 420 x 297 paper with 10 mm margins, 42000/400 = 105
        /// and 29700/277 ≈ 107.2, so the scale is 1:107.2. Unknown paper falls back to the job's
        /// denominator, and N is never below 1.
        /// </summary>
        private static CustomScale ResolveCustomPrintScale(
            SmartPrintJob job,
            SmartPrintSettings settings)
        {
            var fallbackScale = Math.Max(job.PaperScaleDenominator, 1d);

            double paperWidthMm;
            double paperHeightMm;
            ResolveRequestedPaperSize(job, out paperWidthMm, out paperHeightMm);
            if (paperWidthMm <= 0d || paperHeightMm <= 0d)
            {
                return new CustomScale(1d, fallbackScale);
            }

            var leftMm = ResolveMarginMm(settings == null ? 0 : settings.MarginLeftMm);
            var rightMm = ResolveMarginMm(settings == null ? 0 : settings.MarginRightMm);
            var topMm = ResolveMarginMm(settings == null ? 0 : settings.MarginTopMm);
            var bottomMm = ResolveMarginMm(settings == null ? 0 : settings.MarginBottomMm);
            var usableWidthMm = paperWidthMm - leftMm - rightMm;
            var usableHeightMm = paperHeightMm - topMm - bottomMm;
            // Margins that use up the whole paper would give a zero or negative usable size, so
            // they throw and fail this sheet.
            if (usableWidthMm <= 0d || usableHeightMm <= 0d)
            {
                throw new InvalidOperationException("智慧打印边距之和不能大于或等于图纸纸张尺寸。");
            }

            var frameWidthCad = Math.Abs(job.Width);
            var frameHeightCad = Math.Abs(job.Height);
            var marginScale = Math.Max(frameWidthCad / usableWidthMm, frameHeightCad / usableHeightMm);
            // A zero-size frame gives 0 here, and the job's denominator is used instead.
            if (marginScale <= 0d || double.IsInfinity(marginScale) || double.IsNaN(marginScale))
            {
                marginScale = fallbackScale;
            }

            return new CustomScale(1d, Math.Max(marginScale, 1d));
        }

        /// <summary>
        /// Negative configured margins are treated as no margin.
        /// </summary>
        private static double ResolveMarginMm(double configuredMarginMm)
        {
            return Math.Max(configuredMarginMm, 0d);
        }

        /// <summary>
        /// Paper millimetres times the scale denominator gives drawing units; a denominator below 1
        /// counts as 1.
        /// </summary>
        private static double ConvertPaperMarginToCadUnits(double marginMm, double scaleDenominator)
        {
            if (marginMm <= 0d)
            {
                return 0d;
            }

            return marginMm * Math.Max(scaleDenominator, 1d);
        }

        /// <summary>
        /// Turns on plot styles and lineweights so the chosen style sheet affects the output; a
        /// failure is logged and the plot goes on with the copied values.
        /// </summary>
        private static void ApplyPlotVisibilityOptions(PlotSettings plotSettings)
        {
            if (plotSettings == null)
            {
                return;
            }

            try
            {
                plotSettings.PlotPlotStyles = true;
                plotSettings.ShowPlotStyles = true;
                plotSettings.PrintLineweights = true;
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException(
                    "AutoCAD SmartPrint apply plot visibility options",
                    exception);
            }
        }

        /// <summary>
        /// Chooses the medium for one sheet and may leave it already applied to plotSettings; a
        /// cached result for the same device and size returns at once. Extended paper tries, in
        /// order, native DWG To PDF matching, the generated custom names, custom sizes listed by
        /// the device, and the smallest larger built-in medium. If none applies, it logs the scored
        /// list and throws so the sheet is not printed on a wrong size. Other paper uses
        /// SetClosestMediaName first and the scored list second, and may return an empty string.
        /// </summary>
        private static string ResolveCanonicalMediaName(
            PlotSettings plotSettings,
            PlotSettingsValidator validator,
            SmartPrintJob job,
            SmartPrintSettings settings,
            string deviceName,
            Dictionary<string, string> mediaCache)
        {
            double paperWidthMm;
            double paperHeightMm;
            ResolveRequestedPaperSize(job, out paperWidthMm, out paperHeightMm);

            // The key joins the device file name with the rounded width and height, for example
            // "DWG To PDF.pc3|1189|420".
            var cacheKey = BuildMediaCacheKey(settings, deviceName, paperWidthMm, paperHeightMm);
            string cachedMedia;
            if (mediaCache.TryGetValue(cacheKey, out cachedMedia))
            {
                return cachedMedia;
            }

            var requiresExtendedPaper = IsRequestedExtendedPaper(paperWidthMm, paperHeightMm);

            if (IsNativeDwgToPdfDevice(deviceName) && requiresExtendedPaper)
            {
                // Resolve against DWG To PDF's own canonical/localized media names first.
                // AutoCAD's "P_" IDs and "UserDefinedMetric" names are valid for BRIBEVO profiles,
                // but using them as the native DWG To PDF selection can leave AutoCAD on
                // CopyPaper/ANSI B even after PlotPaperSize reaches the requested size.
                var nativeExactCustomMedia = TryResolveNativeDwgToPdfExactCustomMediaName(plotSettings, validator, job);
                if (string.IsNullOrWhiteSpace(nativeExactCustomMedia))
                {
                    nativeExactCustomMedia = TryResolveNativeDwgToPdfMediaName(plotSettings, validator, job);
                }

                if (!string.IsNullOrWhiteSpace(nativeExactCustomMedia))
                {
                    mediaCache[cacheKey] = nativeExactCustomMedia;
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint DWG To PDF native media matched: " + nativeExactCustomMedia +
                        " for " + paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##"));
                    return nativeExactCustomMedia;
                }

                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint DWG To PDF native media unresolved for extended paper " +
                    paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##") +
                    "; falling back to standard media matching.");
            }

            if (requiresExtendedPaper)
            {
                // The custom names that the P_ and UserDefinedMetric builders produce from this
                // size are tried directly, in both orientations.
                var directCustomMedia = TryResolveDirectCustomMediaName(plotSettings, validator, job);
                if (!string.IsNullOrWhiteSpace(directCustomMedia))
                {
                    mediaCache[cacheKey] = directCustomMedia;
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint direct custom media matched: " + directCustomMedia +
                        " for " + paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##"));
                    return directCustomMedia;
                }

                // Next comes any listed medium whose canonical or localized name parses to the
                // requested size within 0.25 mm.
                var generatedCustomMedia = TryResolveGeneratedCustomMediaName(plotSettings, validator, job);
                if (!string.IsNullOrWhiteSpace(generatedCustomMedia))
                {
                    mediaCache[cacheKey] = generatedCustomMedia;
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint generated custom media matched: " + generatedCustomMedia +
                        " for " + paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##"));
                    return generatedCustomMedia;
                }

                // Last resort for extended paper: a larger standard medium, after which
                // FinalizeExtendedPdfOutputIfNeeded crops the PDF to the requested size.
                var containingFallbackMedia = TryResolveContainingFallbackMediaName(
                    plotSettings,
                    validator,
                    paperWidthMm,
                    paperHeightMm);
                if (!string.IsNullOrWhiteSpace(containingFallbackMedia))
                {
                    mediaCache[cacheKey] = containingFallbackMedia;
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint extended paper fallback media selected: " + containingFallbackMedia +
                        " for " + paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##") +
                        "; final PDF will be center-cropped to the exact paper size.");
                    return containingFallbackMedia;
                }

                // The scoring here only feeds the log before the exception, to record which media
                // the device offered.
                var scoredMedia = EnumerateScoredMedia(validator, plotSettings, paperWidthMm, paperHeightMm);
                LogMediaCandidates(paperWidthMm, paperHeightMm, scoredMedia);
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint extended media unresolved before closest-media fallback; exact/custom paper required for " +
                    paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##"));
                throw new InvalidOperationException(
                    "AutoCAD 未加载与识别图幅一致的自定义纸张 " +
                    paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##") +
                    "，已阻止使用其他纸张打印。请重新加载 YC_输出PDF.pc3。");
            }

            // Regular paper: the host picks its closest medium, which is kept as returned.
            var closestMedia = TryResolveClosestMediaName(validator, plotSettings, paperWidthMm, paperHeightMm, requiresExtendedPaper);
            if (!string.IsNullOrWhiteSpace(closestMedia))
            {
                mediaCache[cacheKey] = closestMedia;
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint closest media matched: " + closestMedia +
                    " for " + paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##"));
                return closestMedia;
            }

            // If the host method is absent or gives nothing, the lowest-scoring listed medium is
            // taken.
            var scoredMediaCandidates = EnumerateScoredMedia(validator, plotSettings, paperWidthMm, paperHeightMm);
            MediaScore matchedMedia = null;
            foreach (var item in scoredMediaCandidates.OrderBy(item => item.Score))
            {
                if (!requiresExtendedPaper || IsAcceptableMediaMatch(item.CanonicalName, item.ScoringText, paperWidthMm, paperHeightMm))
                {
                    matchedMedia = item;
                    break;
                }
            }

            if (requiresExtendedPaper)
            {
                LogMediaCandidates(paperWidthMm, paperHeightMm, scoredMediaCandidates);
            }

            if (matchedMedia != null && !string.IsNullOrWhiteSpace(matchedMedia.CanonicalName))
            {
                mediaCache[cacheKey] = matchedMedia.CanonicalName;
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint scored media matched: " + matchedMedia.CanonicalName +
                    " for " + paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##"));
            }
            else if (requiresExtendedPaper)
            {
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint extended media unresolved; exact/custom paper required for " +
                    paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##"));
                throw new InvalidOperationException(
                    "AutoCAD 未加载与识别图幅一致的自定义纸张 " +
                    paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##") +
                    "，已阻止使用其他纸张打印。请重新加载 YC_输出PDF.pc3。");
            }

            // An empty string means no medium was found; the caller then leaves the copied
            // layout's medium in place.
            return matchedMedia == null ? string.Empty : matchedMedia.CanonicalName;
        }

        /// <summary>
        /// Finds built-in media large enough to hold the paper in either orientation, within 0.1
        /// mm, and applies the one with the least extra area. Rotated fits get 1,000,000 added so a
        /// medium of the same orientation wins. For 1189 x 420 paper, a 1189 x 841 medium scores
        /// 1189*841 − 1189*420 = 500,569, and an 841 x 1189 medium scores 1,500,569. Custom media
        /// and names without a size are skipped.
        /// </summary>
        private static string TryResolveContainingFallbackMediaName(
            PlotSettings plotSettings,
            PlotSettingsValidator validator,
            double frameWidthMm,
            double frameHeightMm)
        {
            if (plotSettings == null || validator == null || frameWidthMm <= 0 || frameHeightMm <= 0)
            {
                return string.Empty;
            }

            var frameWidth = frameWidthMm;
            var frameHeight = frameHeightMm;
            var candidates = new List<MediaScore>();
            validator.RefreshLists(plotSettings);

            foreach (string canonicalMedia in validator.GetCanonicalMediaNameList(plotSettings))
            {
                if (string.IsNullOrWhiteSpace(canonicalMedia) ||
                    IsBribevoCustomMedia(canonicalMedia) ||
                    !TryGetMediaSize(canonicalMedia, out var mediaWidth, out var mediaHeight))
                {
                    continue;
                }

                var containsPortrait = mediaWidth + 0.1 >= frameWidth && mediaHeight + 0.1 >= frameHeight;
                var containsLandscape = mediaWidth + 0.1 >= frameHeight && mediaHeight + 0.1 >= frameWidth;
                if (!containsPortrait && !containsLandscape)
                {
                    continue;
                }

                var portraitArea = containsPortrait
                    ? (mediaWidth * mediaHeight) - (frameWidth * frameHeight)
                    : double.MaxValue / 4d;
                var landscapeArea = containsLandscape
                    ? (mediaWidth * mediaHeight) - (frameWidth * frameHeight) + 1000000d
                    : double.MaxValue / 4d;

                candidates.Add(new MediaScore(
                    canonicalMedia,
                    canonicalMedia,
                    Math.Min(portraitArea, landscapeArea)));
            }

            // Candidates are tried in score order until one is accepted and read back by
            // TryApplyCanonicalMediaName.
            foreach (var candidate in candidates.OrderBy(item => item.Score))
            {
                if (TryApplyCanonicalMediaName(plotSettings, validator, candidate.CanonicalName))
                {
                    return candidate.CanonicalName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Scans the device's media list for any canonical or localized name that parses to the
        /// requested size within 0.25 mm, in either orientation, so a custom size defined in the
        /// device configuration is found whatever its name. UserDefinedMetric names sort first
        /// through a score of −0.25, and the first one the validator accepts is returned.
        /// </summary>
        private static string TryResolveGeneratedCustomMediaName(
            PlotSettings plotSettings,
            PlotSettingsValidator validator,
            SmartPrintJob job)
        {
            if (plotSettings == null || validator == null || job == null)
            {
                return string.Empty;
            }

            double paperWidthMm;
            double paperHeightMm;
            ResolveRequestedPaperSize(job, out paperWidthMm, out paperHeightMm);
            if (paperWidthMm <= 0 || paperHeightMm <= 0)
            {
                return string.Empty;
            }

            var enumerator = validator.GetCanonicalMediaNameList(plotSettings).GetEnumerator();
            var candidates = new List<MediaScore>();
            while (enumerator.MoveNext())
            {
                var canonicalMedia = enumerator.Current;
                if (string.IsNullOrWhiteSpace(canonicalMedia))
                {
                    continue;
                }

                var localizedMedia = TryGetLocaleMediaName(validator, plotSettings, canonicalMedia);
                var matchesRequested =
                    IsMediaSizeMatch(canonicalMedia, paperWidthMm, paperHeightMm) ||
                    IsMediaSizeMatch(canonicalMedia, paperHeightMm, paperWidthMm) ||
                    IsMediaSizeMatch(localizedMedia, paperWidthMm, paperHeightMm) ||
                    IsMediaSizeMatch(localizedMedia, paperHeightMm, paperWidthMm);
                if (!matchesRequested)
                {
                    continue;
                }

                var score = 0d;
                if (canonicalMedia.StartsWith("UserDefinedMetric", StringComparison.OrdinalIgnoreCase))
                {
                    score -= 0.25;
                }

                candidates.Add(new MediaScore(canonicalMedia, localizedMedia, score));
            }

            foreach (var candidate in candidates.OrderBy(item => item.Score))
            {
                if (TryApplyCanonicalMediaName(plotSettings, validator, candidate.CanonicalName))
                {
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint native custom media matched: " + candidate.CanonicalName +
                        ", localized=" + candidate.ScoringText +
                        " for " + paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##"));
                    return candidate.CanonicalName;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries the custom names built from the size, without reading the media list; the first
        /// that SetCanonicalMediaName accepts and reads back wins.
        /// </summary>
        private static string TryResolveDirectCustomMediaName(
            PlotSettings plotSettings,
            PlotSettingsValidator validator,
            SmartPrintJob job)
        {
            if (plotSettings == null || validator == null || job == null)
            {
                return string.Empty;
            }

            double paperWidthMm;
            double paperHeightMm;
            ResolveRequestedPaperSize(job, out paperWidthMm, out paperHeightMm);
            if (paperWidthMm <= 0 || paperHeightMm <= 0)
            {
                return string.Empty;
            }

            var candidateNames = EnumerateAutoCadCustomMediaCandidates(paperWidthMm, paperHeightMm);
            foreach (var canonicalMedia in candidateNames)
            {
                if (TryApplyCanonicalMediaName(plotSettings, validator, canonicalMedia))
                {
                    return canonicalMedia;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Yields the P_ name and the UserDefinedMetric name for width x height. Both are then
        /// repeated for height x width unless the two sides differ by 0.01 mm or less. For 1189 x
        /// 420 the first name is "P_(1189.00_x_420.00_MM)".
        /// </summary>
        private static IEnumerable<string> EnumerateAutoCadCustomMediaCandidates(double widthMm, double heightMm)
        {
            yield return BuildAutoCadPStyleMediaName(widthMm, heightMm);
            yield return BuildAutoCadPhysicalMediaName(widthMm, heightMm);

            if (Math.Abs(widthMm - heightMm) > 0.01d)
            {
                yield return BuildAutoCadPStyleMediaName(heightMm, widthMm);
                yield return BuildAutoCadPhysicalMediaName(heightMm, widthMm);
            }
        }

        private static string BuildAutoCadPStyleMediaName(double widthMm, double heightMm)
        {
            return "P_(" + FormatPaperNumber(widthMm) + "_x_" + FormatPaperNumber(heightMm) + "_MM)";
        }

        private static string BuildAutoCadPhysicalMediaName(double widthMm, double heightMm)
        {
            return "UserDefinedMetric (" + FormatPaperNumber(widthMm) + " x " + FormatPaperNumber(heightMm) + "毫米)";
        }

        /// <summary>
        /// Strict 0.25 mm check on the size parsed from a name, in the given orientation only;
        /// callers test both orientations.
        /// </summary>
        private static bool IsMediaSizeMatch(string mediaName, double expectedWidthMm, double expectedHeightMm)
        {
            double actualWidthMm;
            double actualHeightMm;
            if (!TryGetMediaSize(mediaName, out actualWidthMm, out actualHeightMm))
            {
                return false;
            }

            return Math.Abs(actualWidthMm - expectedWidthMm) <= 0.25d &&
                Math.Abs(actualHeightMm - expectedHeightMm) <= 0.25d;
        }

        /// <summary>
        /// Sets a medium and reports success only if the settings then hold exactly that canonical
        /// name, ignoring case. When the set call throws, the previous medium is put back before
        /// false is returned.
        /// </summary>
        private static bool TryApplyCanonicalMediaName(PlotSettings plotSettings, PlotSettingsValidator validator, string canonicalMedia)
        {
            if (string.IsNullOrWhiteSpace(canonicalMedia) || plotSettings == null || validator == null)
            {
                return false;
            }

            var originalCanonicalMedia = GetPlotSettingsCanonicalMediaName(plotSettings);
            try
            {
                validator.SetCanonicalMediaName(plotSettings, canonicalMedia);
                return string.Equals(GetPlotSettingsCanonicalMediaName(plotSettings), canonicalMedia, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                TryRestoreCanonicalMediaName(validator, plotSettings, originalCanonicalMedia);
                return false;
            }
        }

        /// <summary>
        /// Slower route: rebinds the device with the medium passed to SetPlotConfigurationName,
        /// then sets the medium again. Lists are refreshed between steps so each call sees the
        /// device's current media. Exceptions are not caught here and fail the sheet.
        /// </summary>
        private static void ApplyCanonicalMediaForDevice(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string deviceName,
            string canonicalMedia)
        {
            if (validator == null || plotSettings == null || string.IsNullOrWhiteSpace(canonicalMedia))
            {
                return;
            }

            validator.RefreshLists(plotSettings);
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                validator.SetPlotConfigurationName(plotSettings, deviceName, canonicalMedia);
                validator.RefreshLists(plotSettings);
            }

            validator.SetCanonicalMediaName(plotSettings, canonicalMedia);
            validator.RefreshLists(plotSettings);
        }

        /// <summary>
        /// Sets the medium directly and uses the device rebinding only when that throws, so the
        /// extra device reload happens only on failure.
        /// </summary>
        private static void ApplyCanonicalMediaForDeviceFast(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string deviceName,
            string canonicalMedia)
        {
            if (validator == null || plotSettings == null || string.IsNullOrWhiteSpace(canonicalMedia))
            {
                return;
            }

            try
            {
                validator.SetCanonicalMediaName(plotSettings, canonicalMedia);
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException(
                    "AutoCAD SmartPrint direct canonical media failed; retry with refreshed device binding " + canonicalMedia,
                    exception);
                ApplyCanonicalMediaForDevice(validator, plotSettings, deviceName, canonicalMedia);
            }
        }

        private static string BuildAutoCadCanonicalMediaName(
            DrawingFrameDefinition frame,
            double width,
            double height)
        {
            var safeFrameName = (frame == null ? string.Empty : frame.Name)
                .Replace("+", "_PLUS_")
                .Replace("/", "_");
            return "BRIBEVO_" + safeFrameName + "_(" + FormatPaperNumber(width) + "_x_" + FormatPaperNumber(height) + "_MM)";
        }

        /// <summary>
        /// Two decimals in the invariant culture, so generated names such as "420.00" never get a
        /// comma as the decimal separator.
        /// </summary>
        private static string FormatPaperNumber(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Recognises the generated custom media families by prefix. These get custom-size matching
        /// during validation and are skipped as containing-fallback candidates.
        /// </summary>
        private static bool IsBribevoCustomMedia(string canonicalMedia)
        {
            return !string.IsNullOrWhiteSpace(canonicalMedia) &&
                (canonicalMedia.StartsWith("BRIBEVO_", StringComparison.OrdinalIgnoreCase) ||
                 canonicalMedia.StartsWith("P_(", StringComparison.OrdinalIgnoreCase) ||
                 canonicalMedia.StartsWith("UserDefinedMetric", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compares only the file name, so a full path to the native PDF device also matches.
        /// </summary>
        private static bool IsNativeDwgToPdfDevice(string deviceName)
        {
            return string.Equals(
                NormalizeDeviceName(deviceName),
                "DWG To PDF.pc3",
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAutoCadSessionPlotterDevice(string deviceName)
        {
            return NormalizeDeviceName(deviceName).StartsWith("YC_PDF_SESSION_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and drops any directory, so paths and bare names compare equal; null or blank
        /// becomes an empty string.
        /// </summary>
        private static string NormalizeDeviceName(string deviceName)
        {
            return string.IsNullOrWhiteSpace(deviceName)
                ? string.Empty
                : Path.GetFileName(deviceName.Trim());
        }

        /// <summary>
        /// Finds SetClosestMediaName by reflection, taking the first public overload with 4 or 5
        /// parameters, and builds arguments to fit whichever is found. It asks for the paper size
        /// first and the printable area second. A result is kept only when the produced medium's
        /// parsed size is exact within IsExactMediaSize tolerances, and every rejection or failure
        /// puts the original medium back.
        /// </summary>
        private static string TryResolveNativeDwgToPdfMediaName(
            PlotSettings plotSettings,
            PlotSettingsValidator validator,
            SmartPrintJob job)
        {
            if (plotSettings == null || validator == null || job == null)
            {
                return string.Empty;
            }

            double paperWidthMm;
            double paperHeightMm;
            ResolveRequestedPaperSize(job, out paperWidthMm, out paperHeightMm);
            if (paperWidthMm <= 0 || paperHeightMm <= 0)
            {
                return string.Empty;
            }

            var originalMedia = GetPlotSettingsCanonicalMediaName(plotSettings);
            MethodInfo setClosestMedia = null;
            foreach (var method in validator.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!string.Equals(method.Name, "SetClosestMediaName", StringComparison.Ordinal))
                {
                    continue;
                }

                var count = method.GetParameters().Length;
                if (count == 4 || count == 5)
                {
                    setClosestMedia = method;
                    break;
                }
            }

            if (setClosestMedia == null)
            {
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint native DWG To PDF media setter is unavailable.");
                return string.Empty;
            }

            try
            {
                // Units are set to millimetres before probing, since the sizes passed are in
                // millimetres.
                validator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);
                validator.RefreshLists(plotSettings);

                var parameters = setClosestMedia.GetParameters();
                foreach (var usePrintableArea in new[] { false, true })
                {
                    object[] arguments;
                    if (parameters.Length == 5)
                    {
                        arguments = new object[]
                        {
                            plotSettings,
                            paperWidthMm,
                            paperHeightMm,
                            PlotPaperUnit.Millimeters,
                            usePrintableArea
                        };
                    }
                    else if (parameters.Length == 4)
                    {
                        arguments = new object[]
                        {
                            plotSettings,
                            paperWidthMm,
                            paperHeightMm,
                            usePrintableArea
                        };
                    }
                    else
                    {
                        return string.Empty;
                    }

                    try
                    {
                        setClosestMedia.Invoke(validator, arguments);
                        validator.RefreshLists(plotSettings);
                    }
                    catch (Exception exception)
                    {
                        SmartPrintDiagnosticLogService.WriteException(
                            "AutoCAD SmartPrint native DWG To PDF SetClosestMediaName " +
                            (usePrintableArea ? "printable-area" : "paper-size"),
                            exception);
                        TryRestoreCanonicalMediaName(validator, plotSettings, originalMedia);
                        continue;
                    }

                    var canonicalMedia = GetPlotSettingsCanonicalMediaName(plotSettings);
                    var localizedMedia = TryGetLocaleMediaName(validator, plotSettings, canonicalMedia);
                    // The canonical and localized names are joined because the size may be
                    // readable in only one of them.
                    var scoringMedia = string.IsNullOrWhiteSpace(localizedMedia)
                        ? canonicalMedia
                        : canonicalMedia + " " + localizedMedia;

                    // We need the produced page, not AutoCAD's nearest preset.
                    // CopyPaper/ANSI B also contains "b" and would fool the fuzzy acceptance rule.
                    if (IsExactNativeMediaMatch(scoringMedia, paperWidthMm, paperHeightMm))
                    {
                        SmartPrintDiagnosticLogService.Write(
                            "AutoCAD SmartPrint native DWG To PDF paper applied. requested=" +
                            paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##") +
                            " mm, canonical=" + canonicalMedia + ", pageSize=" + GetPlotPaperSizeText(plotSettings));
                        return canonicalMedia;
                    }

                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint rejected native DWG To PDF media. requested=" +
                        paperWidthMm.ToString("0.##") + "x" + paperHeightMm.ToString("0.##") +
                        " mm, resolved=" + scoringMedia);
                    // The original medium is restored before the next mode is tried, so a rejected
                    // preset does not stay in plotSettings.
                    TryRestoreCanonicalMediaName(validator, plotSettings, originalMedia);
                }
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException(
                    "AutoCAD SmartPrint native DWG To PDF paper setup",
                    exception);
                TryRestoreCanonicalMediaName(validator, plotSettings, originalMedia);
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries only UserDefinedMetric names, in both orientations, for the native device; a name
        /// counts when the host reads the same name back.
        /// </summary>
        private static string TryResolveNativeDwgToPdfExactCustomMediaName(
            PlotSettings plotSettings,
            PlotSettingsValidator validator,
            SmartPrintJob job)
        {
            if (plotSettings == null || validator == null || job == null)
            {
                return string.Empty;
            }

            double paperWidthMm;
            double paperHeightMm;
            ResolveRequestedPaperSize(job, out paperWidthMm, out paperHeightMm);
            if (paperWidthMm <= 0 || paperHeightMm <= 0)
            {
                return string.Empty;
            }

            foreach (var candidate in EnumerateNativeDwgToPdfExactCustomCandidates(paperWidthMm, paperHeightMm))
            {
                if (TryApplyCanonicalMediaName(plotSettings, validator, candidate))
                {
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint DWG To PDF exact custom media accepted: " + candidate);
                    return candidate;
                }
            }

            return string.Empty;
        }

        private static IEnumerable<string> EnumerateNativeDwgToPdfExactCustomCandidates(double widthMm, double heightMm)
        {
            yield return BuildAutoCadPhysicalMediaName(widthMm, heightMm);
            if (Math.Abs(widthMm - heightMm) > 0.01d)
            {
                yield return BuildAutoCadPhysicalMediaName(heightMm, widthMm);
            }
        }

        /// <summary>
        /// Exact within IsExactMediaSize tolerances in either orientation; a name without a
        /// parsable size never matches.
        /// </summary>
        private static bool IsExactNativeMediaMatch(string mediaName, double widthMm, double heightMm)
        {
            double actualWidthMm;
            double actualHeightMm;
            if (!TryGetMediaSize(mediaName, out actualWidthMm, out actualHeightMm))
            {
                return false;
            }

            return IsExactMediaSize(actualWidthMm, actualHeightMm, widthMm, heightMm) ||
                IsExactMediaSize(actualWidthMm, actualHeightMm, heightMm, widthMm);
        }

        /// <summary>
        /// Reads PlotPaperSize by reflection for logging only, formatted as XxY; any failure gives
        /// an empty string.
        /// </summary>
        private static string GetPlotPaperSizeText(PlotSettings plotSettings)
        {
            if (plotSettings == null)
            {
                return string.Empty;
            }

            try
            {
                var property = plotSettings.GetType().GetProperty(
                    "PlotPaperSize",
                    BindingFlags.Instance | BindingFlags.Public);
                var value = property == null ? null : property.GetValue(plotSettings, null);
                if (value == null)
                {
                    return string.Empty;
                }

                var xProperty = value.GetType().GetProperty("X", BindingFlags.Instance | BindingFlags.Public);
                var yProperty = value.GetType().GetProperty("Y", BindingFlags.Instance | BindingFlags.Public);
                var x = xProperty == null ? string.Empty : Convert.ToString(xProperty.GetValue(value, null));
                var y = yProperty == null ? string.Empty : Convert.ToString(yProperty.GetValue(value, null));
                return x + "x" + y;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses the same reflection lookup as the native probe, but tries printable area before
        /// paper size. It takes the first non-empty medium unless strictExtendedPaper requires
        /// IsAcceptableMediaMatch. A match stays applied to plotSettings, rejected or failed probes
        /// restore the original medium, and any other exception is logged and gives an empty
        /// string.
        /// </summary>
        private static string TryResolveClosestMediaName(PlotSettingsValidator validator, PlotSettings plotSettings, double widthMm, double heightMm, bool strictExtendedPaper)
        {
            if (validator == null || plotSettings == null || widthMm <= 0 || heightMm <= 0)
            {
                return string.Empty;
            }

            try
            {
                // SetClosestMediaName changes CanonicalMediaName during probing. Keep the caller's
                // host media selection unless the produced page is a strict match for the frame.
                var originalCanonicalMedia = GetPlotSettingsCanonicalMediaName(plotSettings);
                MethodInfo setClosestMedia = null;
                foreach (var method in validator.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!string.Equals(method.Name, "SetClosestMediaName", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var count = method.GetParameters().Length;
                    if (count == 4 || count == 5)
                    {
                        setClosestMedia = method;
                        break;
                    }
                }

                if (setClosestMedia == null)
                {
                    return string.Empty;
                }

                // Printable-area matching comes first here, the reverse of the native DWG To PDF
                // probe.
                var probeModes = new[] { true, false };
                var parameters = setClosestMedia.GetParameters();
                foreach (var usePrintableArea in probeModes)
                {
                    object[] args;
                    if (parameters.Length == 5)
                    {
                        args = new object[]
                        {
                            plotSettings,
                            widthMm,
                            heightMm,
                            PlotPaperUnit.Millimeters,
                            usePrintableArea
                        };
                    }
                    else if (parameters.Length == 4)
                    {
                        args = new object[]
                        {
                            plotSettings,
                            widthMm,
                            heightMm,
                            usePrintableArea
                        };
                    }
                    else
                    {
                        return string.Empty;
                    }

                    try
                    {
                        setClosestMedia.Invoke(validator, args);
                        validator.RefreshLists(plotSettings);
                    }
                    catch (Exception exception)
                    {
                        SmartPrintDiagnosticLogService.WriteException(
                            "AutoCAD SmartPrint SetClosestMediaName " + (usePrintableArea ? "printable-area" : "physical-size"),
                            exception);
                        TryRestoreCanonicalMediaName(validator, plotSettings, originalCanonicalMedia);
                        continue;
                    }

                    var canonicalMediaName = GetPlotSettingsCanonicalMediaName(plotSettings);
                    if (!string.IsNullOrWhiteSpace(canonicalMediaName))
                    {
                        var localizedMedia = TryGetLocaleMediaName(validator, plotSettings, canonicalMediaName);
                        var scoreText = string.IsNullOrWhiteSpace(localizedMedia)
                            ? canonicalMediaName
                            : canonicalMediaName + " " + localizedMedia;

                        if (!strictExtendedPaper || IsAcceptableMediaMatch(canonicalMediaName, scoreText, widthMm, heightMm))
                        {
                            SmartPrintDiagnosticLogService.Write(
                                "AutoCAD SmartPrint closest media resolved by " +
                                (usePrintableArea ? "printable-area" : "physical-size") +
                                ": " + canonicalMediaName);
                            return canonicalMediaName;
                        }

                        SmartPrintDiagnosticLogService.Write(
                            "AutoCAD SmartPrint rejected closest media for extended paper: " +
                            canonicalMediaName + ", target=" +
                            widthMm.ToString("0.##") + "x" + heightMm.ToString("0.##"));
                        TryRestoreCanonicalMediaName(validator, plotSettings, originalCanonicalMedia);
                    }
                }

                return string.Empty;
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException(
                    "AutoCAD SmartPrint SetClosestMediaName",
                    exception);
                return string.Empty;
            }
        }

        /// <summary>
        /// Read by reflection so a host without the property gives an empty string instead of
        /// failing.
        /// </summary>
        private static string GetPlotSettingsCanonicalMediaName(PlotSettings plotSettings)
        {
            if (plotSettings == null)
            {
                return string.Empty;
            }

            try
            {
                var property = plotSettings.GetType().GetProperty(
                    "CanonicalMediaName",
                    BindingFlags.Instance | BindingFlags.Public);
                return property == null ? string.Empty : Convert.ToString(property.GetValue(plotSettings, null));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Puts a medium back without reporting. An empty name means there is nothing to restore,
        /// and errors are ignored because this runs on failure paths.
        /// </summary>
        private static void TryRestoreCanonicalMediaName(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string canonicalMediaName)
        {
            if (validator == null || plotSettings == null || string.IsNullOrWhiteSpace(canonicalMediaName))
            {
                return;
            }

            try
            {
                validator.SetCanonicalMediaName(plotSettings, canonicalMediaName);
                validator.RefreshLists(plotSettings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up GetLocaleMediaName(PlotSettings, string) by reflection. If the method is absent
        /// or throws, the localized name is empty and callers rely on the canonical name alone.
        /// </summary>
        private static string TryGetLocaleMediaName(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string canonicalMediaName)
        {
            if (validator == null || plotSettings == null || string.IsNullOrWhiteSpace(canonicalMediaName))
            {
                return string.Empty;
            }

            try
            {
                var method = validator.GetType().GetMethod(
                    "GetLocaleMediaName",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(PlotSettings), typeof(string) },
                    null);
                return method == null
                    ? string.Empty
                    : Convert.ToString(method.Invoke(validator, new object[] { plotSettings, canonicalMediaName }));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Paper counts as extended when both sides are within 3 mm of a frame definition whose
        /// name contains "+", or when the long side is more than 1.5 times the short side. For
        /// example, 420 x 297 has a ratio of about 1.41 and is not extended unless a "+" frame
        /// matches, while 1189 x 420 has a ratio of about 2.83 and is. A zero or negative side is
        /// never extended.
        /// </summary>
        private static bool IsRequestedExtendedPaper(double widthMm, double heightMm)
        {
            var longMm = Math.Max(widthMm, heightMm);
            var shortMm = Math.Min(widthMm, heightMm);
            if (shortMm <= 0)
            {
                return false;
            }

            foreach (var frame in DrawingFrameDefinition.All)
            {
                if (frame.Name.IndexOf("+", StringComparison.Ordinal) < 0)
                {
                    continue;
                }

                var longTolerance = 3d;
                var shortTolerance = 3d;
                if (Math.Abs(frame.LongSideMm - longMm) <= longTolerance &&
                    Math.Abs(frame.ShortSideMm - shortMm) <= shortTolerance)
                {
                    return true;
                }
            }

            return longMm / shortMm > 1.5d;
        }

        /// <summary>
        /// When scoringText carries a size, only an exact size in either orientation is accepted.
        /// Without a size, a name containing user, custom or the localized custom keyword passes,
        /// so custom media without a size in the name are not rejected outright.
        /// </summary>
        private static bool IsAcceptableMediaMatch(string canonicalMediaName, string scoringText, double widthMm, double heightMm)
        {
            double actualWidthMm;
            double actualHeightMm;
            if (TryGetMediaSize(scoringText, out actualWidthMm, out actualHeightMm))
            {
                return IsExactMediaSize(actualWidthMm, actualHeightMm, widthMm, heightMm) ||
                    IsExactMediaSize(actualWidthMm, actualHeightMm, heightMm, widthMm);
            }

            var combined = ((canonicalMediaName ?? string.Empty) + " " + (scoringText ?? string.Empty)).ToLowerInvariant();
            return combined.Contains("user") || combined.Contains("custom") || combined.Contains("自定义") || combined.Contains("customsize");
        }

        /// <summary>
        /// The tolerance for each side is the larger of 3 mm and 1% of the target. For a 1189 mm
        /// side that is 11.89 mm, so 1180 passes and 1175 does not.
        /// </summary>
        private static bool IsExactMediaSize(double mediaWidth, double mediaHeight, double targetWidth, double targetHeight)
        {
            var widthTolerance = Math.Max(3d, targetWidth * 0.01d);
            var heightTolerance = Math.Max(3d, targetHeight * 0.01d);
            return Math.Abs(mediaWidth - targetWidth) <= widthTolerance &&
                Math.Abs(mediaHeight - targetHeight) <= heightTolerance;
        }

        /// <summary>
        /// Scores every listed medium against the paper size after refreshing the lists; the scored
        /// text joins canonical and localized names, and lower scores are better.
        /// </summary>
        private static IReadOnlyList<MediaScore> EnumerateScoredMedia(PlotSettingsValidator validator, PlotSettings plotSettings, double widthMm, double heightMm)
        {
            var scored = new List<MediaScore>();
            if (validator == null || plotSettings == null)
            {
                return scored;
            }

            validator.RefreshLists(plotSettings);
            var enumerator = validator.GetCanonicalMediaNameList(plotSettings).GetEnumerator();
            while (enumerator.MoveNext())
            {
                var canonicalMedia = enumerator.Current;
                var localizedMedia = TryGetLocaleMediaName(validator, plotSettings, canonicalMedia);
                var scoringText = string.IsNullOrWhiteSpace(localizedMedia)
                    ? canonicalMedia
                    : canonicalMedia + " " + localizedMedia;
                scored.Add(new MediaScore(canonicalMedia, scoringText, ScoreMedia(scoringText, widthMm, heightMm)));
            }

            return scored;
        }

        /// <summary>
        /// Logs the twelve best-scoring candidates, or a note when the list is empty.
        /// </summary>
        private static void LogMediaCandidates(double widthMm, double heightMm, IReadOnlyList<MediaScore> scoredMedia)
        {
            if (scoredMedia == null || scoredMedia.Count == 0)
            {
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint media candidates empty for " + widthMm.ToString("0.##") + "x" + heightMm.ToString("0.##"));
                return;
            }

            var top = scoredMedia.OrderBy(item => item.Score).Take(12)
                .Select(item => item.CanonicalName + "=" + item.Score.ToString("0.##"));
            var summary = string.Join(" | ", top);
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint media candidates for " + widthMm.ToString("0.##") + "x" + heightMm.ToString("0.##") + ": " + summary);
        }

        /// <summary>
        /// A blank device name falls back to the device the settings resolve to, so keys built with
        /// and without a name stay comparable.
        /// </summary>
        private static string BuildMediaCacheKey(SmartPrintSettings settings, string deviceName, double widthMm, double heightMm)
        {
            var plotterProfile = SmartPrintPlotterAssetService.GetProfile(HostCadPlatform.AutoCad);
            var normalizedDevice = string.IsNullOrWhiteSpace(deviceName)
                ? ResolveDeviceName(settings, plotterProfile)
                : deviceName;
            return string.Format(
                "{0}|{1}|{2}",
                NormalizeDeviceName(normalizedDevice) ?? string.Empty,
                Math.Round(widthMm, 2).ToString("0.##"),
                Math.Round(heightMm, 2).ToString("0.##"));
        }

        /// <summary>
        /// Lower is better. The base is the name length, plus the smaller of the two orientation
        /// extra-area scores when a size can be parsed. A name holding both rounded paper numbers
        /// gets −1,000,000 and one holding either gets −100,000. ISO or A-size tokens give −1000,
        /// full bleed −20,000, expand or oversize −5000, and margin or printable +5000. These are
        /// substring tests, so a 420 token also matches text such as 1420.
        /// </summary>
        private static double ScoreMedia(string mediaName, double widthMm, double heightMm)
        {
            if (string.IsNullOrWhiteSpace(mediaName))
            {
                return double.MaxValue;
            }

            var text = mediaName.ToLowerInvariant();
            var score = (double)Math.Abs(mediaName.Length);

            double mediaWidth;
            double mediaHeight;
            if (TryGetMediaSize(mediaName, out mediaWidth, out mediaHeight))
            {
                var sameOrientationScore = MediaExtraAreaScore(mediaWidth, mediaHeight, widthMm, heightMm);
                var rotatedScore = MediaExtraAreaScore(mediaWidth, mediaHeight, heightMm, widthMm);
                score += Math.Min(sameOrientationScore, rotatedScore);
            }

            var widthToken = Math.Round(widthMm).ToString("0");
            var heightToken = Math.Round(heightMm).ToString("0");
            if (text.Contains(widthToken) && text.Contains(heightToken))
            {
                score -= 1000000d;
            }
            else if (text.Contains(widthToken) || text.Contains(heightToken))
            {
                score -= 100000d;
            }

            if (text.Contains("iso") || text.Contains("a0") || text.Contains("a1") || text.Contains("a2") || text.Contains("a3") || text.Contains("a4"))
            {
                score -= 1000d;
            }

            if (text.Contains("full_bleed") || text.Contains("full bleed"))
            {
                score -= 20000d;
            }
            else if (text.Contains("expand") || text.Contains("oversize"))
            {
                score -= 5000d;
            }

            if (text.Contains("margin") || text.Contains("printable"))
            {
                score += 5000d;
            }

            return score;
        }

        /// <summary>
        /// A medium that holds the target within 0.5 mm scores its extra width times the medium
        /// height, plus its extra height times the target width, plus 100 per mm of width
        /// difference. One that does not hold it scores at least 50,000,000. For a 600 x 400 medium
        /// and a 590 x 400 target: 10*400 + 0 + 10*100 = 5000.
        /// </summary>
        private static double MediaExtraAreaScore(double mediaWidth, double mediaHeight, double targetWidth, double targetHeight)
        {
            var containsTarget =
                mediaWidth + 0.5d >= targetWidth &&
                mediaHeight + 0.5d >= targetHeight;
            var widthDiff = Math.Abs(mediaWidth - targetWidth);
            var heightDiff = Math.Abs(mediaHeight - targetHeight);
            if (!containsTarget)
            {
                return 50000000d + (widthDiff * 10000d) + (heightDiff * 10000d);
            }

            var extraWidth = Math.Max(mediaWidth - targetWidth, 0d);
            var extraHeight = Math.Max(mediaHeight - targetHeight, 0d);
            return (extraWidth * mediaHeight) + (extraHeight * targetWidth) + (widthDiff * 100d);
        }

        /// <summary>
        /// Converts the frame from drawing units to paper millimetres and compares how well it fits
        /// the medium upright and turned; it rotates 90 degrees only when the turned fit is better
        /// by more than 0.01. For a frame of 420 x 297 mm after scaling on a medium named 297 x
        /// 420, the upright fit misses and scores 1,246,000 while the turned fit scores 0, so
        /// Degrees090 is chosen. Without a parsable medium size the requested paper size is used,
        /// and with neither there is no rotation.
        /// </summary>
        private static PlotRotation ResolvePlotRotationForMedia(string canonicalMedia, SmartPrintJob job)
        {
            var scaleDenominator = Math.Max(job == null ? 1d : job.PaperScaleDenominator, 1d);
            var frameWidth = Math.Abs(job == null ? 0d : job.Width) / scaleDenominator;
            var frameHeight = Math.Abs(job == null ? 0d : job.Height) / scaleDenominator;
            if (frameWidth <= 0 || frameHeight <= 0)
            {
                return PlotRotation.Degrees000;
            }

            double mediaWidth;
            double mediaHeight;
            if (TryGetMediaSize(canonicalMedia, out mediaWidth, out mediaHeight))
            {
                var portraitFit = ScoreOrientationFit(frameWidth, frameHeight, mediaWidth, mediaHeight);
                var landscapeFit = ScoreOrientationFit(frameHeight, frameWidth, mediaWidth, mediaHeight);
                return landscapeFit + 0.01d < portraitFit ? PlotRotation.Degrees090 : PlotRotation.Degrees000;
            }

            double paperWidth;
            double paperHeight;
            ResolveRequestedPaperSize(job, out paperWidth, out paperHeight);
            if (paperWidth > 0 && paperHeight > 0)
            {
                var portraitFit = ScoreOrientationFit(frameWidth, frameHeight, paperWidth, paperHeight);
                var landscapeFit = ScoreOrientationFit(frameHeight, frameWidth, paperWidth, paperHeight);
                return landscapeFit + 0.01d < portraitFit ? PlotRotation.Degrees090 : PlotRotation.Degrees000;
            }

            return PlotRotation.Degrees000;
        }

        /// <summary>
        /// Uses the job's paper sides when both are positive. The short side goes into width when
        /// the frame is taller than wide, and the long side goes there otherwise. For a 29700-wide,
        /// 42000-tall frame on 420/297 paper that gives 297 x 420. Without paper sizes it returns
        /// the frame's absolute width and height.
        /// </summary>
        private static void ResolveRequestedPaperSize(SmartPrintJob job, out double widthMm, out double heightMm)
        {
            var frameWidth = Math.Abs(job == null ? 0d : job.Width);
            var frameHeight = Math.Abs(job == null ? 0d : job.Height);
            var frameIsLandscape = frameHeight > frameWidth;

            if (job != null && job.PaperLongMm > 0 && job.PaperShortMm > 0)
            {
                var paperMax = Math.Max(job.PaperLongMm, job.PaperShortMm);
                var paperMin = Math.Min(job.PaperLongMm, job.PaperShortMm);
                widthMm = frameIsLandscape ? paperMin : paperMax;
                heightMm = frameIsLandscape ? paperMax : paperMin;
                return;
            }

            widthMm = frameWidth;
            heightMm = frameHeight;
        }

        /// <summary>
        /// Zero means an exact fit. Content that fits within 0.5 mm scores the sum of the side
        /// differences, and content that does not fit scores at least 1,000,000 plus 1000 per mm of
        /// difference.
        /// </summary>
        private static double ScoreOrientationFit(double contentWidth, double contentHeight, double mediaWidth, double mediaHeight)
        {
            var containsTarget =
                mediaWidth + 0.5d >= contentWidth &&
                mediaHeight + 0.5d >= contentHeight;
            var widthDiff = Math.Abs(mediaWidth - contentWidth);
            var heightDiff = Math.Abs(mediaHeight - contentHeight);
            if (!containsTarget)
            {
                return 1000000d + (widthDiff * 1000d) + (heightDiff * 1000d);
            }

            return widthDiff + heightDiff;
        }

        /// <summary>
        /// Parses the first W x H or W_x_H pair that follows an opening bracket, an underscore,
        /// whitespace or the start of the name. "P_(1189.00_x_420.00_MM)" gives 1189 and 420, and
        /// so does a UserDefinedMetric name built from the same size. A name without such a pair
        /// returns false with both sizes 0.
        /// </summary>
        private static bool TryGetMediaSize(string mediaName, out double widthMm, out double heightMm)
        {
            widthMm = 0d;
            heightMm = 0d;
            if (string.IsNullOrWhiteSpace(mediaName))
            {
                return false;
            }

            var match = Regex.Match(
                mediaName,
                @"(?:\(|^|_|\s)(?<width>\d+(?:\.\d+)?)\s*(?:x|X|_x_)\s*(?<height>\d+(?:\.\d+)?)",
                RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            // The parse uses the invariant culture, like FormatPaperNumber.
            return double.TryParse(match.Groups["width"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out widthMm) &&
                double.TryParse(match.Groups["height"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out heightMm);
        }

        /// <summary>
        /// A null OutputFormat is treated as PDF, and a blank PdfDeviceName falls back to the
        /// profile's device.
        /// </summary>
        private static string ResolveDeviceName(SmartPrintSettings settings, PlotterAssetProfile plotterProfile)
        {
            // DWF output always uses "DWF6 ePlot.pc3"; PdfDeviceName applies to PDF only.
            if (string.Equals(settings.OutputFormat ?? "PDF", "DWF", StringComparison.OrdinalIgnoreCase))
            {
                return "DWF6 ePlot.pc3";
            }

            // A configured "BRIBEVO_输出PDF.pc3" is redirected to the profile's device name.
            if (string.Equals(NormalizeDeviceName(settings.PdfDeviceName), "BRIBEVO_输出PDF.pc3", StringComparison.OrdinalIgnoreCase))
            {
                return plotterProfile.DeviceName;
            }

            return string.IsNullOrWhiteSpace(settings.PdfDeviceName)
                ? plotterProfile.DeviceName
                : settings.PdfDeviceName;
        }

        /// <summary>
        /// Tries style candidates in priority order and keeps the first one SetCurrentStyleSheet
        /// accepts without throwing, which leaves it applied to plotSettings. Each rejection is
        /// logged, and an empty string means none worked.
        /// </summary>
        private static string ResolveValidPlotStyleSheet(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string preferredPlotStyle)
        {
            var hostStyles = GetHostPlotStyleSheets(validator);
            var syncedStyles = SmartPrintStyleAssetService.GetAvailableStyleNames(HostCadPlatform.AutoCad);
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint resolving plot style, preferred=" + (preferredPlotStyle ?? string.Empty) +
                ", hostStyles=" + string.Join(" | ", hostStyles) +
                ", syncedStyles=" + string.Join(" | ", syncedStyles));

            foreach (var candidate in EnumeratePlotStyleCandidates(preferredPlotStyle, hostStyles, syncedStyles))
            {
                try
                {
                    validator.SetCurrentStyleSheet(plotSettings, candidate);
                    return candidate;
                }
                catch (Exception exception)
                {
                    SmartPrintDiagnosticLogService.WriteException(
                        "AutoCAD SmartPrint invalid plot style " + candidate,
                        exception);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Calls GetPlotStyleSheetList by reflection and accepts a StringCollection or an
        /// IEnumerable&lt;string&gt;; blank entries are dropped, and the rest are de-duplicated
        /// ignoring case and sorted. Any other return type or any failure gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> GetHostPlotStyleSheets(PlotSettingsValidator validator)
        {
            try
            {
                var method = validator.GetType().GetMethod(
                    "GetPlotStyleSheetList",
                    BindingFlags.Instance | BindingFlags.Public);
                if (method == null)
                {
                    return Array.Empty<string>();
                }

                var raw = method.Invoke(validator, null);
                if (raw is StringCollection collection)
                {
                    return collection
                        .Cast<string>()
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                if (raw is IEnumerable<string> enumerable)
                {
                    return enumerable
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException("AutoCAD SmartPrint GetPlotStyleSheetList", exception);
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Orders the style candidates. First come the preferred style as the host spells it, the
        /// preferred value itself, and the preferred style as the synced list spells it. Then come
        /// monochrome, acad and grayscale CTB files from the host and synced lists, then every
        /// remaining host and synced style. Duplicates by file name are dropped and the first
        /// spelling is kept, so a preferred "styles\mono.ctb" that the host lists as "Mono.ctb" is
        /// tried only as "Mono.ctb".
        /// </summary>
        private static IEnumerable<string> EnumeratePlotStyleCandidates(
            string preferredPlotStyle,
            IReadOnlyList<string> hostStyles,
            IReadOnlyList<string> syncedStyles)
        {
            var candidates = new List<string>();

            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle(preferredPlotStyle, hostStyles));
            AddPlotStyleCandidate(candidates, preferredPlotStyle);
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle(preferredPlotStyle, syncedStyles));
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle("monochrome.ctb", hostStyles));
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle("acad.ctb", hostStyles));
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle("grayscale.ctb", hostStyles));
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle("monochrome.ctb", syncedStyles));
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle("acad.ctb", syncedStyles));
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle("grayscale.ctb", syncedStyles));

            if (hostStyles != null)
            {
                foreach (var candidate in hostStyles)
                {
                    AddPlotStyleCandidate(candidates, candidate);
                }
            }

            if (syncedStyles != null)
            {
                foreach (var candidate in syncedStyles)
                {
                    AddPlotStyleCandidate(candidates, candidate);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Returns the list's own spelling of the style whose file name equals the preferred one,
        /// ignoring case; empty when there is none.
        /// </summary>
        private static string TryMatchHostPlotStyle(string preferredPlotStyle, IReadOnlyList<string> hostStyles)
        {
            var normalizedPreferred = NormalizePlotStyleName(preferredPlotStyle);
            if (string.IsNullOrWhiteSpace(normalizedPreferred) || hostStyles == null)
            {
                return string.Empty;
            }

            foreach (var candidate in hostStyles)
            {
                if (string.Equals(NormalizePlotStyleName(candidate), normalizedPreferred, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Keeps only the trimmed file name, so a full path and a bare name compare equal.
        /// </summary>
        private static string NormalizePlotStyleName(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Path.GetFileName(text).Trim();
        }

        /// <summary>
        /// The trimmed original value is stored, not its normalized form, so a full path stays a
        /// full path when it is the first spelling seen.
        /// </summary>
        private static void AddPlotStyleCandidate(List<string> candidates, string value)
        {
            var normalized = NormalizePlotStyleName(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (!candidates.Exists(item => string.Equals(NormalizePlotStyleName(item), normalized, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(value.Trim());
            }
        }

        /// <summary>
        /// Walks the device candidates in order and binds the first one SetPlotConfigurationName
        /// accepts, leaving it applied to plotSettings. Names ending in .pc3 that
        /// FindInstalledDevicePath cannot find are skipped without being tried, and other names are
        /// tried as host devices. When every candidate fails this throws, which fails the sheet.
        /// </summary>
        private static string ResolveValidDeviceName(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string preferredDeviceName,
            SmartPrintSettings settings,
            PlotterAssetProfile plotterProfile,
            bool preferUploadedAutoCadPlotter = true)
        {
            validator.RefreshLists(plotSettings);
            var installedDevices = SmartPrintPlotterAssetService.GetInstalledDeviceNames(HostCadPlatform.AutoCad);
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint resolving plot device, preferred=" + (preferredDeviceName ?? string.Empty) +
                ", installed=" + string.Join(" | ", installedDevices) +
                ", preferUploadedAutoCadPlotter=" + preferUploadedAutoCadPlotter.ToString() +
                ", candidates=" + string.Join(" | ", EnumerateDeviceCandidates(preferredDeviceName, settings, installedDevices, plotterProfile, preferUploadedAutoCadPlotter)));

            foreach (var candidate in EnumerateDeviceCandidates(preferredDeviceName, settings, installedDevices, plotterProfile, preferUploadedAutoCadPlotter))
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                var installedPath = SmartPrintPlotterAssetService.FindInstalledDevicePath(
                    candidate,
                    HostCadPlatform.AutoCad);
                if (candidate.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(installedPath))
                {
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint skip missing plotter file: " + candidate);
                    continue;
                }

                try
                {
                    validator.RefreshLists(plotSettings);
                    validator.SetPlotConfigurationName(plotSettings, candidate, null);
                    SmartPrintDiagnosticLogService.Write(
                        "AutoCAD SmartPrint resolved plot device: " + candidate +
                        ", path=" + (string.IsNullOrWhiteSpace(installedPath) ? "<host-native>" : installedPath));
                    return candidate;
                }
                catch (Exception exception)
                {
                    SmartPrintDiagnosticLogService.WriteException(
                        "AutoCAD SmartPrint invalid plot device " + candidate,
                        exception);
                }
            }

            throw new InvalidOperationException("未找到 AutoCAD 当前宿主可用的 PDF 打印机，请检查 Plotters 目录中的 PC3 配置。");
        }

        /// <summary>
        /// Builds an ordered list with case-insensitive de-duplication. For DWF it holds the
        /// preferred device, then DWF6 ePlot.pc3. For PDF it holds the preferUploadedAutoCadPlotter
        /// device when requested and the preferred device unless it is blank or one of three
        /// default names. Next come the profile's device, a fixed list of PDF PC3 names ending with
        /// the built-in DWG To PDF and AutoCAD PDF devices, and DWF6 ePlot.pc3. Every installed
        /// device is appended in both cases.
        /// </summary>
        private static IEnumerable<string> EnumerateDeviceCandidates(
            string preferredDeviceName,
            SmartPrintSettings settings,
            IReadOnlyList<string> installedDevices,
            PlotterAssetProfile plotterProfile,
            bool preferUploadedAutoCadPlotter = true)
        {
            var candidates = new List<string>();
            var preferredIsHostPdf =
                string.IsNullOrWhiteSpace(preferredDeviceName) ||
                string.Equals(NormalizeDeviceName(preferredDeviceName), "HC_输出PDF.pc3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(NormalizeDeviceName(preferredDeviceName), "YC_输出PDF.pc3", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(NormalizeDeviceName(preferredDeviceName), "BRIBEVO_输出PDF.pc3", StringComparison.OrdinalIgnoreCase);

            if (string.Equals(settings?.OutputFormat ?? "PDF", "DWF", StringComparison.OrdinalIgnoreCase))
            {
                AddDeviceCandidate(candidates, preferredDeviceName);
                AddDeviceCandidate(candidates, "DWF6 ePlot.pc3");
            }
            else
            {
                if (preferUploadedAutoCadPlotter)
                {
                    AddDeviceCandidate(candidates, "YC_CAD_输出PDF.pc3");
                }
                if (!preferredIsHostPdf)
                {
                    AddDeviceCandidate(candidates, preferredDeviceName);
                }
                AddDeviceCandidate(candidates, plotterProfile.DeviceName);
                AddDeviceCandidate(candidates, "YC_输出PDF.pc3");
                AddDeviceCandidate(candidates, "BRIBEVO_输出PDF.pc3");
                AddDeviceCandidate(candidates, "DWG To PDF.pc3");
                AddDeviceCandidate(candidates, "AutoCAD PDF (General Documentation).pc3");
                AddDeviceCandidate(candidates, "AutoCAD PDF (High Quality Print).pc3");
                AddDeviceCandidate(candidates, "DWF6 ePlot.pc3");
            }

            if (installedDevices != null)
            {
                foreach (var installedDevice in installedDevices)
                {
                    AddDeviceCandidate(candidates, installedDevice);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Reinstalls plotter assets, refreshes the catalog and logs the device file. Only for the
        /// profile's own device does it then require a PMP file, main or fallback, and it throws
        /// when neither is found; any other device returns after the log.
        /// </summary>
        private static void EnsurePlotterSupportFiles(string deviceName, PlotterAssetProfile plotterProfile)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return;
            }

            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(HostCadPlatform.AutoCad);
            RefreshAutoCadPlotterCatalog();

            var deviceFilePath = SmartPrintPlotterAssetService.FindInstalledDevicePath(
                deviceName,
                HostCadPlatform.AutoCad);
            if (!string.IsNullOrWhiteSpace(deviceFilePath))
            {
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint confirmed plotter file: " + deviceFilePath);
            }

            if (!string.Equals(deviceName, plotterProfile.DeviceName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var pmpPaths = SmartPrintPlotterAssetService.FindInstalledPmpPaths(
                plotterProfile.PmpFileName,
                HostCadPlatform.AutoCad);
            var fallbackPmpPaths = SmartPrintPlotterAssetService.FindInstalledPmpPaths(
                plotterProfile.FallbackPmpFileName,
                HostCadPlatform.AutoCad);
            if (pmpPaths.Count == 0 && fallbackPmpPaths.Count == 0)
            {
                throw new InvalidOperationException(
                    "AutoCAD 打印缺少 " + plotterProfile.PmpFileName +
                    " 对应的 PMP 文件，请检查 Plotters 和 PMP Files 目录。");
            }

            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint PMP check, bribevo=" +
                string.Join(" | ", pmpPaths) +
                ", fallback=" + string.Join(" | ", fallbackPmpPaths));
            SmartPrintDiagnosticLogService.Write(
                "AutoCAD SmartPrint plotter binding. " +
                SmartPrintPlotterAssetService.BuildAutoCadPlotterBindingSummary(
                    deviceName,
                    plotterProfile.PmpFileName));
        }

        /// <summary>
        /// A failed catalog refresh is logged and ignored, and plotting goes on with the catalog as
        /// it was.
        /// </summary>
        private static void RefreshAutoCadPlotterCatalog()
        {
            try
            {
                PlotConfigManager.RefreshList(RefreshCode.All);
                SmartPrintDiagnosticLogService.Write("AutoCAD SmartPrint refreshed PlotConfigManager catalog.");
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException(
                    "AutoCAD SmartPrint refresh PlotConfigManager catalog",
                    exception);
            }
        }

        /// <summary>
        /// Trims the name and skips blanks and names already present, ignoring case, so earlier
        /// entries keep their priority.
        /// </summary>
        private static void AddDeviceCandidate(List<string> candidates, string deviceName)
        {
            var value = (deviceName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!candidates.Exists(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(value);
            }
        }

        /// <summary>
        /// Anything other than DWF or DWG, null included, gets .pdf.
        /// </summary>
        private static string GetOutputExtension(string outputFormat)
        {
            if (string.Equals(outputFormat, "DWF", StringComparison.OrdinalIgnoreCase))
            {
                return ".dwf";
            }

            if (string.Equals(outputFormat, "DWG", StringComparison.OrdinalIgnoreCase))
            {
                return ".dwg";
            }

            return ".pdf";
        }

        /// <summary>
        /// Only the text PDF, in any case, counts; null is not PDF.
        /// </summary>
        private static bool IsPdfOutput(string outputFormat)
        {
            return string.Equals(outputFormat, "PDF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Polls ProcessPlotState every 200 ms for up to 60 s and throws if a plot is still
        /// running, so no new plot session begins on top of another.
        /// </summary>
        private static void WaitForPlotAvailability()
        {
            var waited = 0;
            while (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting && waited < 60000)
            {
                System.Threading.Thread.Sleep(200);
                waited += 200;
            }

            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                throw new InvalidOperationException("CAD 当前仍有后台打印任务，请等待现有打印完成后再试。");
            }

            if (waited > 0)
            {
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint plot availability wait=" + waited.ToString() + "ms");
            }
        }

        /// <summary>
        /// In background mode this only sleeps 300 ms. Otherwise it polls every 200 ms for up to 30
        /// s and returns without error even if the plot is still running.
        /// </summary>
        private static void WaitForPlotCompletion()
        {
            if (GetBackgroundPlotMode() != 0)
            {
                System.Threading.Thread.Sleep(300);
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint background plot mode detected, completion wait skipped, buffer=" +
                    300.ToString() + "ms");
                return;
            }

            var waited = 0;
            while (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting && waited < 30000)
            {
                System.Threading.Thread.Sleep(200);
                waited += 200;
            }

            if (waited > 0)
            {
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint foreground completion wait=" + waited.ToString() + "ms");
            }
        }

        /// <summary>
        /// Records BACKGROUNDPLOT and sets it to 0 when it is not already 0. It returns true
        /// whenever the value was read, even if no change was needed, so RestoreBackgroundPlot
        /// writes the original back in each such case. A read or write failure is logged and
        /// returns false, which skips the restore.
        /// </summary>
        private static bool TryOverrideBackgroundPlot(out short? originalValue)
        {
            originalValue = null;
            try
            {
                var raw = Application.GetSystemVariable("BACKGROUNDPLOT");
                if (raw == null)
                {
                    return false;
                }

                var current = Convert.ToInt16(raw);
                originalValue = current;
                if (current != 0)
                {
                    Application.SetSystemVariable("BACKGROUNDPLOT", 0);
                }

                return true;
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException(
                    "AutoCAD SmartPrint override BACKGROUNDPLOT",
                    exception);
                return false;
            }
        }

        /// <summary>
        /// Failures and null read as 0, so the completion waits then take their foreground polling
        /// branch.
        /// </summary>
        private static short GetBackgroundPlotMode()
        {
            try
            {
                var raw = Application.GetSystemVariable("BACKGROUNDPLOT");
                return raw == null ? (short)0 : Convert.ToInt16(raw);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Restores only a value recorded by TryOverrideBackgroundPlot. Failures are logged, not
        /// thrown, so they never replace an exception from the batch.
        /// </summary>
        private static void RestoreBackgroundPlot(short? originalValue, bool wasOverridden)
        {
            if (!wasOverridden || !originalValue.HasValue)
            {
                return;
            }

            try
            {
                Application.SetSystemVariable("BACKGROUNDPLOT", originalValue.Value);
                SmartPrintDiagnosticLogService.Write(
                    "AutoCAD SmartPrint restored BACKGROUNDPLOT=" + originalValue.Value.ToString());
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException(
                    "AutoCAD SmartPrint restore BACKGROUNDPLOT",
                    exception);
            }
        }

        /// <summary>
        /// Per-batch state for the shared-engine path. The plotter profile and the device
        /// preference are fixed, while device, style and the support check are filled in by the
        /// first sheet and reused by later ones. Each batch creates its own instance.
        /// </summary>
        private sealed class PlotBatchCache
        {
            public PlotBatchCache(PlotterAssetProfile plotterProfile, bool preferUploadedAutoCadPlotter)
            {
                PlotterProfile = plotterProfile;
                PreferUploadedAutoCadPlotter = preferUploadedAutoCadPlotter;
            }

            public PlotterAssetProfile PlotterProfile { get; }
            public bool PreferUploadedAutoCadPlotter { get; }
            /// <summary>
            /// Cleared when reapplying it throws, which forces a full device search on that sheet.
            /// </summary>
            public string ResolvedDeviceName { get; set; }
            public string ResolvedPlotStyle { get; set; }
            /// <summary>
            /// Set after the first sheet's EnsurePlotterSupportFiles; later sheets skip that check
            /// and the list refresh that follows it.
            /// </summary>
            public bool PlotterSupportVerified { get; set; }
        }

        /// <summary>
        /// A candidate medium with the text it was scored on; lower Score sorts first, and null
        /// names are stored as empty strings.
        /// </summary>
        private sealed class MediaScore
        {
            public MediaScore(string canonicalName, string scoringText, double score)
            {
                CanonicalName = canonicalName ?? string.Empty;
                ScoringText = scoringText ?? string.Empty;
                Score = score;
            }

            public string CanonicalName { get; }
            public string ScoringText { get; }
            public double Score { get; }
        }
    }
}
