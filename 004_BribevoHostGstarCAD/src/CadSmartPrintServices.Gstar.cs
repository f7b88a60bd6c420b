/*
 * Plots a list of print jobs from the Model layout of the active GstarCAD drawing, either to one
 * PDF or DWF file per job or, for merged PDF output, to temporary PDFs that are then joined into
 * one bookmarked file. Execute installs the plotter and style assets and picks a device name. It
 * then runs every job inside one document lock and one transaction, calling PlotRecord for each.
 * PlotRecord sets the device, media, plot style, window, rotation and scale through the
 * PlotSettingsValidator, in that order, and then drives a one-page publish engine. A
 * PlotRuntimeCache and a media dictionary last for one Execute call, so later jobs reuse the
 * device binding, style sheet and media that earlier jobs found. A failed job is logged and marked
 * skipped, and the remaining jobs still run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Bribevo.Core.Printing;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using GrxCAD.Internal;
using GrxCAD.PlottingServices;
using Application = GrxCAD.ApplicationServices.Application;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// Has no instance fields: every helper is static, and per-run state is passed down explicitly
    /// as the media dictionary and the PlotRuntimeCache that Execute creates.
    /// </summary>
    internal sealed class GcadCadSmartPrintExecutor
    {
        /// <summary>
        /// Remembers, for the rest of one run, what the host already accepted. An empty or null
        /// field means "resolve again"; the cached resolvers clear fields when a reuse attempt
        /// throws.
        /// </summary>
        private sealed class PlotRuntimeCache
        {
            /// <summary>
            /// The device candidate name that was accepted, as reported to callers and logs.
            /// </summary>
            public string ResolvedDeviceName { get; set; }
            /// <summary>
            /// The exact string that SetPlotConfigurationName accepted: the candidate name, its
            /// installed path or its full path. On reuse it is passed back unchanged.
            /// </summary>
            public string ResolvedDeviceBindingName { get; set; }
            /// <summary>
            /// Device for which EnsurePlotterSupportFiles last ran, so the PMP check is done once
            /// per device per run rather than once per job.
            /// </summary>
            public string PlotterSupportCheckedDeviceName { get; set; }
            /// <summary>
            /// Style sheet name that SetCurrentStyleSheet last accepted. It is tried first for
            /// every later job.
            /// </summary>
            public string ResolvedPlotStyle { get; set; }
        }

        /// <summary>
        /// Lower bound for each paper margin in BuildWindow. It is also the margin assumed on each
        /// side of the paper when ResolveCustomPrintScale computes the printable area.
        /// </summary>
        private const double RequiredFrameMarginMm = 2.0d;

        /// <summary>
        /// Returns how many jobs plotted successfully. A null or empty job list returns 0 before
        /// the document, the assets or the output directory are touched.
        /// </summary>
        public int Execute(
            IReadOnlyList<SmartPrintJob> jobs,
            SmartPrintSettings settings,
            ISmartPrintProgressSink progressSink = null)
        {
            if (jobs == null || jobs.Count == 0)
            {
                return 0;
            }

            // Plotting always targets the active document, and the method throws when there is
            // none.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                throw new InvalidOperationException("当前没有可用图纸。");
            }

            // The profile supplies the default device and PMP names. Plotter files are installed
            // and styles synchronized before any device or style is resolved, so the validator
            // lists refreshed later in PlotRecord can include them.
            var plotterProfile = SmartPrintPlotterAssetService.GetProfile(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            SmartPrintStyleAssetService.EnsureSynchronized(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            SmartPrintDiagnosticLogService.Write(
                "GstarCAD SmartPrint plotter bootstrap. " + SmartPrintPlotterAssetService.BuildPlotterDiagnosticSummary(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar));
            SmartPrintDiagnosticLogService.Write(
                "GstarCAD SmartPrint plotter profile. 璁惧\uE62C=" + plotterProfile.DeviceName + ", PMP=" + plotterProfile.PmpFileName + ", 璧勪骇鐩\uE1BC綍=" + SmartPrintPlotterAssetService.GetAssetSourceDirectory(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar));
            SmartPrintDiagnosticLogService.Write(
                "GstarCAD SmartPrint style bootstrap. 主源=" + SmartPrintStyleAssetService.GstarPrimaryPrintStylesDirectory +
                ", 同步目录=" + SmartPrintStyleAssetService.GetEmbeddedStyleDirectory(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar) +
                ", 样式数=" + SmartPrintStyleAssetService.GetAvailableStyleNames(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar).Count);
            // Created for both paths, because the merged file is also written into this directory.
            Directory.CreateDirectory(settings.OutputDirectory);

            // Resolved once per run from settings and profile. PlotRecord may still fall back to
            // another candidate if the host rejects this name.
            var deviceName = ResolveDeviceName(settings, plotterProfile);
            // Keys are device|width|height, built by BuildMediaCacheKey. Jobs with the same paper
            // size then reuse the media chosen for the first of them.
            var mediaCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var runtimeCache = new PlotRuntimeCache();

            // Merging applies only when MergePdf is set and the format is exactly "PDF". DWF or
            // DWG output with MergePdf set falls through to one file per job.
            if (settings != null && settings.MergePdf && IsPdfOutput(settings.OutputFormat))
            {
                return ExecuteMerged(document, jobs, settings, progressSink, deviceName, mediaCache, runtimeCache);
            }

            // A single lock and transaction cover all jobs. The transaction is committed after the
            // loop even when some jobs failed.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Every job is plotted as a window of Model space; no paper-space layout is used.
                var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead) as Layout;
                if (modelLayout == null)
                {
                    throw new InvalidOperationException("未找到 Model 布局，无法执行打印。");
                }

                var completedCount = 0;
                foreach (var job in jobs)
                {
                    // Cancellation does not break the loop: each remaining job is still visited
                    // and marked aborted, so the progress sink receives a final status for every
                    // job.
                    if (progressSink != null && progressSink.IsCancellationRequested)
                    {
                        job.Status = "已中止";
                        progressSink.UpdateJobStatus(job, job.Status);
                        continue;
                    }

                    // A preset OutputFilePath wins. Otherwise the rule service builds a name whose
                    // extension follows the output format, and the name is placed in the output
                    // directory.
                    var outputPath = job.OutputFilePath;
                    if (string.IsNullOrWhiteSpace(outputPath))
                    {
                        var fileName = new SmartPrintRuleService().BuildSingleFileName(job, GetOutputExtension(settings.OutputFormat), settings);
                        outputPath = Path.Combine(settings.OutputDirectory, fileName);
                    }

                    // Exceptions are caught per job: the job is logged and marked
                    // failed-and-skipped, the loop continues, and completedCount counts only jobs
                    // that reached the success status.
                    try
                    {
                        job.Status = "打印中";
                        progressSink?.UpdateJobStatus(job, job.Status);

                        EnsureOutputDirectory(outputPath);
                        PlotRecord(document, modelLayout, job, settings, outputPath, mediaCache, deviceName, runtimeCache);

                        job.Status = "打印成功";
                        progressSink?.UpdateJobStatus(job, job.Status);
                        completedCount++;
                    }
                    catch (Exception exception)
                    {
                        SmartPrintDiagnosticLogService.WriteException("SmartPrint plot job " + job.SequenceText, exception);
                        job.Status = "打印失败，已跳过";
                        progressSink?.UpdateJobStatus(job, job.Status);
                    }
                }

                // Commits even when every job failed; the return value is then 0.
                transaction.Commit();
                return completedCount;
            }
        }

        /// <summary>
        /// Plots each job to its own temporary PDF, then merges the successful ones into one file
        /// named after the drawing. Returns the number of merged jobs. Throws when no job produced
        /// a PDF. The temporary folder is deleted whether the run succeeds or throws.
        /// </summary>
        private static int ExecuteMerged(
            Document document,
            IReadOnlyList<SmartPrintJob> jobs,
            SmartPrintSettings settings,
            ISmartPrintProgressSink progressSink,
            string deviceName,
            Dictionary<string, string> mediaCache,
            PlotRuntimeCache runtimeCache)
        {
            var sourceDrawingName = Path.GetFileNameWithoutExtension(document.Name);
            // A timestamp down to milliseconds keeps the temporary folders of separate runs apart.
            var tempDirectory = Path.Combine(Path.GetTempPath(), "PelraLor", "smartprint", DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
            var tempPdfPaths = new List<string>();
            var bookmarkTitles = new List<string>();
            // tempPdfPaths, bookmarkTitles and successfulJobs are appended together only after a
            // plot succeeds, so index i in each list refers to the same job when they reach the
            // merge service.
            var successfulJobs = new List<SmartPrintJob>();
            var ruleService = new SmartPrintRuleService();

            SmartPrintDiagnosticLogService.Write("SmartPrint merged executor begin, jobs=" + jobs.Count + ", device=" + deviceName);

            try
            {
                Directory.CreateDirectory(tempDirectory);

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead, false) as Layout;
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

                        // Temporary file names come from the job sequence, so their order matches
                        // the job order.
                        var outputPath = Path.Combine(tempDirectory, ruleService.BuildMergedTempFileName(job.Sequence));
                        try
                        {
                            job.Status = "打印中";
                            progressSink?.UpdateJobStatus(job, job.Status);

                            SmartPrintDiagnosticLogService.Write("SmartPrint merged plot job=" + job.SequenceText + ", output=" + outputPath);
                            // If this throws, none of the three lists receives an entry for the
                            // job, so the job is simply absent from the merged file.
                            PlotRecord(document, modelLayout, job, settings, outputPath, mediaCache, deviceName, runtimeCache);
                            tempPdfPaths.Add(outputPath);
                            successfulJobs.Add(job);
                            bookmarkTitles.Add(ruleService.BuildMergedBookmarkTitle(job.Sequence));

                            job.Status = "打印成功";
                            progressSink?.UpdateJobStatus(job, job.Status);
                        }
                        catch (Exception exception)
                        {
                            job.Status = "打印失败，已跳过";
                            SmartPrintDiagnosticLogService.WriteException("SmartPrint merged plot job " + job.SequenceText, exception);
                            progressSink?.UpdateJobStatus(job, job.Status);
                        }
                    }

                    transaction.Commit();
                }

                // Reached when every job failed or was cancelled. The exception is logged and
                // rethrown by the outer catch, and the finally block still removes the temporary
                // folder.
                if (tempPdfPaths.Count == 0)
                {
                    throw new InvalidOperationException("所有打印任务均失败，未生成可合并的临时 PDF。");
                }

                var mergedOutputPath = Path.Combine(settings.OutputDirectory, ruleService.BuildMergedFileName(sourceDrawingName));
                var mergeService = new SmartPrintPdfMergeService();
                // Pages are merged in the order the jobs succeeded. The log below reports one page
                // per temporary PDF.
                mergeService.Merge(tempPdfPaths, bookmarkTitles, successfulJobs, mergedOutputPath);
                SmartPrintDiagnosticLogService.Write("SmartPrint merge success, pages=" + tempPdfPaths.Count + ", output=" + mergedOutputPath);

                return successfulJobs.Count;
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException("SmartPrint merge", exception);
                throw;
            }
            finally
            {
                // Runs after the merge has finished reading the temporary PDFs, so they are only
                // deleted once they are no longer needed.
                DeleteTemporaryFiles(tempDirectory);
            }
        }

        /// <summary>
        /// Configures and runs one plot. It waits for the host plotter to be idle, copies the Model
        /// layout's settings, then sets the device first, because the media and style choices
        /// depend on it. Media, style, window, rotation and scale follow, and a one-page publish to
        /// outputPath runs last. Any exception propagates to the caller's per-job catch.
        /// </summary>
        private static void PlotRecord(
            Document document,
            Layout modelLayout,
            SmartPrintJob job,
            SmartPrintSettings settings,
            string outputPath,
            Dictionary<string, string> mediaCache,
            string deviceName,
            PlotRuntimeCache runtimeCache)
        {
            var stopwatch = Stopwatch.StartNew();
            // Throws if a background plot is still running after about 15 seconds.
            WaitForPlotAvailability();
            // Makes Model current so the layout referenced by PlotInfo is the one being plotted.
            LayoutManager.Current.CurrentLayout = "Model";

            var plotterProfile = SmartPrintPlotterAssetService.GetProfile(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            using (var plotInfo = new PlotInfo())
            using (var plotSettings = new PlotSettings(modelLayout.ModelType))
            {
                // Starting from a copy of the layout keeps the drawing's own values for anything
                // this method does not set.
                plotSettings.CopyFrom(modelLayout);

                var validator = PlotSettingsValidator.Current;
                // Refreshing before device selection lets device and style files installed during
                // the bootstrap appear in the host lists.
                validator.RefreshLists(plotSettings);
                SmartPrintDiagnosticLogService.Write("SmartPrint refreshed plot device/style lists before device selection.");

                // May reuse the binding cached by an earlier job. Otherwise it tries candidates
                // and throws when none is accepted, which fails this job.
                var resolvedDeviceName = ResolveValidDeviceNameCached(validator, plotSettings, deviceName, settings, plotterProfile, runtimeCache);
                EnsurePlotterSupportFilesCached(resolvedDeviceName, plotterProfile, runtimeCache);
                // Refreshed again after the support-file check, so the media and style lists read
                // below belong to the chosen device.
                validator.RefreshLists(plotSettings);
                SmartPrintDiagnosticLogService.Write("SmartPrint active plot device: " + resolvedDeviceName + " (reuse validated binding)");

                // An empty result leaves whatever media the copied layout settings already held.
                var canonicalMedia = ResolveCanonicalMediaName(plotSettings, validator, job, settings, mediaCache);
                if (!string.IsNullOrWhiteSpace(canonicalMedia))
                {
                    validator.SetCanonicalMediaName(plotSettings, canonicalMedia);
                    SmartPrintDiagnosticLogService.Write("SmartPrint canonical media: " + canonicalMedia);
                }
                else
                {
                    SmartPrintDiagnosticLogService.Write("SmartPrint canonical media unresolved for job " + job.SequenceText);
                }

                // When no candidate is accepted, the style sheet is left as copied from the layout
                // and plotting continues.
                var resolvedPlotStyle = ResolveValidPlotStyleSheetCached(validator, plotSettings, settings?.PlotStyleTable, runtimeCache);
                if (!string.IsNullOrWhiteSpace(resolvedPlotStyle))
                {
                    SmartPrintDiagnosticLogService.Write("SmartPrint style sheet: " + resolvedPlotStyle);
                }
                else
                {
                    SmartPrintDiagnosticLogService.Write("SmartPrint style sheet skipped because no host-valid style was found.");
                }

                // The window is in drawing units: the job frame enlarged by each margin times the
                // scale denominator.
                var plotWindow = BuildWindow(job, settings);
                validator.SetPlotWindowArea(plotSettings, plotWindow);
                // The window area is set before switching the plot type to Window, and paper units
                // are fixed to millimetres before the custom scale is applied.
                validator.SetPlotType(plotSettings, PlotType.Window);
                validator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);
                // Uses the size parsed from the chosen media name. Without one, it falls back to
                // the job's paper size.
                var plotRotation = ResolvePlotRotationForMedia(canonicalMedia, job);
                validator.SetPlotRotation(plotSettings, plotRotation);
                // Standard scale is turned off first so that the custom 1:N scale below takes
                // effect.
                validator.SetUseStandardScale(plotSettings, false);
                validator.SetCustomPrintScale(plotSettings, ResolveCustomPrintScale(job));
                validator.SetPlotCentered(plotSettings, true);
                SmartPrintDiagnosticLogService.Write(
                    "SmartPrint window/rotation, job=" + job.SequenceText +
                    ", frame=" + Math.Abs(job.Width).ToString("0.##") + "x" + Math.Abs(job.Height).ToString("0.##") +
                    ", paper=" + job.PaperLongMm.ToString("0.##") + "x" + job.PaperShortMm.ToString("0.##") +
                    ", media=" + (canonicalMedia ?? string.Empty) +
                    ", rotation=" + plotRotation);

                // Plots the Model layout with plotSettings as an override, so the layout object
                // itself is opened read-only and not modified.
                plotInfo.Layout = modelLayout.ObjectId;
                plotInfo.OverrideSettings = plotSettings;

                using (var validator2 = new PlotInfoValidator())
                {
                    // MatchEnabled lets the validator substitute a matching media when the exact
                    // one is not available; validation failures throw into the caller's catch.
                    validator2.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                    validator2.Validate(plotInfo);
                }

                using (var engine = PlotFactory.CreatePublishEngine())
                {
                    PlotProgressDialog progress = null;
                    try
                    {
                        // The dialog is required by BeginPlot but is hidden. It is released in the
                        // finally block even when the engine throws.
                        progress = new PlotProgressDialog(false, 1, true);
                        progress.OnBeginPlot();
                        progress.IsVisible = false;

                        engine.BeginPlot(progress, null);
                        // One copy of one page, written to outputPath because the plot-to-file
                        // flag is true.
                        engine.BeginDocument(plotInfo, document.Name, null, 1, true, outputPath);
                        var pageInfo = new PlotPageInfo();
                        engine.BeginPage(pageInfo, plotInfo, true, null);
                        // No per-page work is done between these calls: the engine generates the
                        // graphics for the page itself.
                        engine.BeginGenerateGraphics(null);
                        engine.EndGenerateGraphics(null);
                        engine.EndPage(null);
                        engine.EndDocument(null);
                        engine.EndPlot(null);

                        // Gives the engine up to about 4.5 seconds to return to idle. It does not
                        // throw if the engine is still busy; the next job's availability wait
                        // covers that case.
                        WaitForPlotCompletion();
                        SmartPrintDiagnosticLogService.Write("SmartPrint Gstar plot job=" + job.SequenceText + " elapsed=" + stopwatch.ElapsedMilliseconds + "ms");
                    }
                    finally
                    {
                        ReleasePlotProgressDialogSafely(progress);
                    }
                }
            }
        }

        /// <summary>
        /// Releases the dialog without ever throwing. This runs in a finally block, so a throwing
        /// release would otherwise replace the plot's own outcome and could turn a successful job
        /// into a failed one.
        /// </summary>
        private static void ReleasePlotProgressDialogSafely(PlotProgressDialog progress)
        {
            if (progress == null)
            {
                return;
            }

            try
            {
                progress.Destroy();
                GC.SuppressFinalize(progress);
                SmartPrintDiagnosticLogService.Write("SmartPrint released GstarCAD plot progress dialog safely.");
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException("SmartPrint release GstarCAD plot progress dialog", exception);
            }
        }

        /// <summary>
        /// Creates the parent folder of outputPath. A bare file name has an empty directory part,
        /// and nothing is created for it.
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
        /// Recursively deletes the temporary folder. A missing folder is ignored, and a failed
        /// delete is only logged, so cleanup never masks the merge result or its exception.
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
                SmartPrintDiagnosticLogService.Write("SmartPrint temporary cleanup skipped: " + directory);
            }
        }

        /// <summary>
        /// Expands the job frame by the four margins, each raised to at least 2 mm and converted to
        /// drawing units. Example: denominator 100 and left margin 5 mm give 500 units; a
        /// configured 1 mm becomes 2 mm, or 200 units. A non-positive denominator is treated as 1.
        /// </summary>
        private static Extents2d BuildWindow(SmartPrintJob job, SmartPrintSettings settings)
        {
            var scale = job.PaperScaleDenominator > 0 ? job.PaperScaleDenominator : 1.0d;
            var marginLeft = ResolveEffectiveMarginMm(settings.MarginLeftMm);
            var marginBottom = ResolveEffectiveMarginMm(settings.MarginBottomMm);
            var marginRight = ResolveEffectiveMarginMm(settings.MarginRightMm);
            var marginTop = ResolveEffectiveMarginMm(settings.MarginTopMm);
            var left = ConvertPaperMarginToCadUnits(marginLeft, scale);
            var bottom = ConvertPaperMarginToCadUnits(marginBottom, scale);
            var right = ConvertPaperMarginToCadUnits(marginRight, scale);
            var top = ConvertPaperMarginToCadUnits(marginTop, scale);

            return new Extents2d(
                job.MinPoint.X - left,
                job.MinPoint.Y - bottom,
                job.MaxPoint.X + right,
                job.MaxPoint.Y + top);
        }

        /// <summary>
        /// Returns a 1:N scale, where N is the number of drawing units per paper millimetre needed
        /// to fit the frame. Example: paper 420x297 gives printable 416x293 (2 mm each side, but
        /// never below 95%). A frame of 42000x29700 then gives N = max(100.96, 101.37) = 101.37. N
        /// never drops below 1.
        /// </summary>
        private static CustomScale ResolveCustomPrintScale(SmartPrintJob job)
        {
            var scale = Math.Max(job.PaperScaleDenominator, 1.0d);
            var paperLong = Math.Max(job.PaperLongMm, job.PaperShortMm);
            var paperShort = Math.Min(job.PaperLongMm, job.PaperShortMm);
            // Without a usable paper size, the job's own scale denominator, floored at 1, is used
            // directly.
            if (paperLong <= 0.0d || paperShort <= 0.0d)
            {
                return new CustomScale(1.0d, scale);
            }

            var effectiveMarginMm = RequiredFrameMarginMm;
            var printableLong = Math.Max(paperLong - effectiveMarginMm * 2.0d, paperLong * 0.95d);
            var printableShort = Math.Max(paperShort - effectiveMarginMm * 2.0d, paperShort * 0.95d);
            // Long and short sides are compared with long and short sides, so the fit does not
            // depend on frame orientation; rotation is handled separately.
            var contentLong = Math.Max(Math.Abs(job.Width), Math.Abs(job.Height));
            var contentShort = Math.Min(Math.Abs(job.Width), Math.Abs(job.Height));
            var fitScale = Math.Max(contentLong / printableLong, contentShort / printableShort);
            // A zero-sized frame gives 0 here, and it is replaced by the job's scale denominator.
            if (fitScale <= 0.0d || double.IsInfinity(fitScale) || double.IsNaN(fitScale))
            {
                fitScale = scale;
            }

            return new CustomScale(1.0d, Math.Max(fitScale, 1.0d));
        }

        /// <summary>
        /// Raises any configured margin, including zero or a negative value, to the 2 mm minimum.
        /// </summary>
        private static double ResolveEffectiveMarginMm(double configuredMarginMm)
        {
            return Math.Max(configuredMarginMm, RequiredFrameMarginMm);
        }

        /// <summary>
        /// Turns paper millimetres into drawing units by multiplying by the scale denominator,
        /// floored at 1. Non-positive margins give 0, although callers in this class always pass at
        /// least 2 mm.
        /// </summary>
        private static double ConvertPaperMarginToCadUnits(double marginMm, double scaleDenominator)
        {
            if (marginMm <= 0.0d)
            {
                return 0.0d;
            }

            return marginMm * Math.Max(scaleDenominator, 1.0d);
        }

        /// <summary>
        /// Picks the media for a job in three steps: the per-run cache, the host's closest-media
        /// call found by reflection, and finally a score over the device's canonical media names.
        /// Only non-empty results are cached, so a size that found no media is looked up again for
        /// each job. Returns null when the media list is empty.
        /// </summary>
        private static string ResolveCanonicalMediaName(
            PlotSettings plotSettings,
            PlotSettingsValidator validator,
            SmartPrintJob job,
            SmartPrintSettings settings,
            Dictionary<string, string> mediaCache)
        {
            double preferredWidthMm;
            double preferredHeightMm;
            // Oriented to the content: tall frames request short x long, and other frames request
            // long x short.
            ResolveRequestedPaperSize(job, out preferredWidthMm, out preferredHeightMm);

            var cacheKey = BuildMediaCacheKey(settings, preferredWidthMm, preferredHeightMm);
            var cached = string.Empty;
            // A hit skips both the reflection call and the scoring; the cached name is applied to
            // the settings by the caller.
            if (mediaCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }

            var closestMediaName = TryResolveClosestMediaName(validator, plotSettings, preferredWidthMm, preferredHeightMm);
            if (!string.IsNullOrWhiteSpace(closestMediaName))
            {
                mediaCache[cacheKey] = closestMediaName;
                SmartPrintDiagnosticLogService.Write("SmartPrint closest media matched: " + closestMediaName + " for " + preferredWidthMm.ToString("0.##") + "x" + preferredHeightMm.ToString("0.##"));
                return closestMediaName;
            }

            // Fallback: the lowest ScoreMedia value wins, and when scores tie, the first name in
            // the host list is kept.
            var mediaNames = validator.GetCanonicalMediaNameList(plotSettings);
            string bestMedia = null;
            var bestScore = double.MaxValue;

            foreach (var mediaNameObj in mediaNames)
            {
                var mediaName = mediaNameObj;
                var score = ScoreMedia(mediaName, preferredWidthMm, preferredHeightMm);
                if (score < bestScore)
                {
                    bestScore = score;
                    bestMedia = mediaName;
                }
            }

            if (!string.IsNullOrWhiteSpace(bestMedia))
            {
                mediaCache[cacheKey] = bestMedia;
                SmartPrintDiagnosticLogService.Write("SmartPrint scored media matched: " + bestMedia + " for " + preferredWidthMm.ToString("0.##") + "x" + preferredHeightMm.ToString("0.##"));
            }

            return bestMedia;
        }

        /// <summary>
        /// Example key: "device|420|297.5". Sizes are rounded to two decimals. The device part
        /// comes from settings and profile, not from the binding the host actually accepted.
        /// </summary>
        private static string BuildMediaCacheKey(SmartPrintSettings settings, double widthMm, double heightMm)
        {
            var plotterProfile = SmartPrintPlotterAssetService.GetProfile(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            return string.Format(
                "{0}|{1}|{2}",
                ResolveDeviceName(settings, plotterProfile) ?? string.Empty,
                Math.Round(widthMm, 2).ToString("0.##"),
                Math.Round(heightMm, 2).ToString("0.##"));
        }

        /// <summary>
        /// Lower is better. The base score is the name length, so shorter names win otherwise-equal
        /// ties. When a size can be parsed from the name, the smaller extra-area score of the two
        /// orientations is added. Names containing both requested sizes, rounded to whole
        /// millimetres, as substrings get -1,000,000, and names containing one of them get
        /// -100,000. Names with iso or a0 to a4 get -1000, full bleed gets -20000, expand or
        /// oversize gets -5000, and margin or printable gets +5000.
        /// </summary>
        private static double ScoreMedia(string mediaName, double widthMm, double heightMm)
        {
            if (string.IsNullOrWhiteSpace(mediaName))
            {
                return double.MaxValue;
            }

            var normalizedMedia = mediaName.ToLowerInvariant();
            var score = (double)Math.Abs(mediaName.Length);

            double mediaWidth;
            double mediaHeight;
            if (TryGetMediaSize(mediaName, out mediaWidth, out mediaHeight))
            {
                var normalDelta = MediaExtraAreaScore(mediaWidth, mediaHeight, widthMm, heightMm);
                var rotatedDelta = MediaExtraAreaScore(mediaWidth, mediaHeight, heightMm, widthMm);
                score += Math.Min(normalDelta, rotatedDelta);
            }

            var widthText = Math.Round(widthMm).ToString("0");
            var heightText = Math.Round(heightMm).ToString("0");
            if (normalizedMedia.Contains(widthText) && normalizedMedia.Contains(heightText))
            {
                score -= 1000000.0;
            }
            else if (normalizedMedia.Contains(widthText) || normalizedMedia.Contains(heightText))
            {
                score -= 100000.0;
            }

            if (normalizedMedia.Contains("iso") || normalizedMedia.Contains("a0") || normalizedMedia.Contains("a1") || normalizedMedia.Contains("a2") || normalizedMedia.Contains("a3") || normalizedMedia.Contains("a4"))
            {
                score -= 1000.0;
            }

            if (normalizedMedia.Contains("full_bleed") || normalizedMedia.Contains("full bleed"))
            {
                score -= 20000.0;
            }
            else if (normalizedMedia.Contains("expand") || normalizedMedia.Contains("oversize"))
            {
                score -= 5000.0;
            }

            if (normalizedMedia.Contains("margin") || normalizedMedia.Contains("printable"))
            {
                score += 5000.0;
            }

            return score;
        }

        /// <summary>
        /// A sheet fits when each side is at least the target minus 0.5 mm. A sheet that does not
        /// fit scores above 50,000,000, so any fitting sheet ranks ahead. For a fitting sheet,
        /// media 594x420 and target 420x297 give 174*420 + 123*420 + 174*100 = 142,140, while an
        /// exact 420x297 gives 0.
        /// </summary>
        private static double MediaExtraAreaScore(double mediaWidth, double mediaHeight, double targetWidth, double targetHeight)
        {
            var fits = mediaWidth + 0.5 >= targetWidth && mediaHeight + 0.5 >= targetHeight;
            var widthDelta = Math.Abs(mediaWidth - targetWidth);
            var heightDelta = Math.Abs(mediaHeight - targetHeight);
            if (!fits)
            {
                return 50000000.0 + widthDelta * 10000.0 + heightDelta * 10000.0;
            }

            var extraWidth = Math.Max(mediaWidth - targetWidth, 0.0);
            var extraHeight = Math.Max(mediaHeight - targetHeight, 0.0);
            return (extraWidth * mediaHeight) + (extraHeight * targetWidth) + (widthDelta * 100.0);
        }

        /// <summary>
        /// Works in paper millimetres: the frame size divided by the scale denominator. Upright and
        /// swapped orientations are compared, and 90 degrees is chosen only when the swapped one
        /// scores more than 0.01 better. Example: content 410x287 on media 297x420 does not fit
        /// upright, but 287x410 fits with a score of 20, so the result is 90 degrees.
        /// </summary>
        private static PlotRotation ResolvePlotRotationForMedia(string canonicalMedia, SmartPrintJob job)
        {
            var scale = Math.Max(job == null ? 1.0 : job.PaperScaleDenominator, 1.0);
            var contentWidthMm = Math.Abs(job == null ? 0.0 : job.Width) / scale;
            var contentHeightMm = Math.Abs(job == null ? 0.0 : job.Height) / scale;
            // A missing job or an empty frame always plots unrotated.
            if (contentWidthMm <= 0.0 || contentHeightMm <= 0.0)
            {
                return PlotRotation.Degrees000;
            }

            double mediaWidth;
            double mediaHeight;
            if (TryGetMediaSize(canonicalMedia, out mediaWidth, out mediaHeight))
            {
                var portraitScore = ScoreOrientationFit(contentWidthMm, contentHeightMm, mediaWidth, mediaHeight);
                var landscapeScore = ScoreOrientationFit(contentHeightMm, contentWidthMm, mediaWidth, mediaHeight);
                return landscapeScore + 0.01d < portraitScore ? PlotRotation.Degrees090 : PlotRotation.Degrees000;
            }

            // Used when the media name holds no parsable size, including an unresolved (null)
            // media.
            double requestedLongMm;
            double requestedShortMm;
            ResolveRequestedPaperSize(job, out requestedLongMm, out requestedShortMm);
            if (requestedLongMm > 0.0d && requestedShortMm > 0.0d)
            {
                var portraitScore = ScoreOrientationFit(contentWidthMm, contentHeightMm, requestedLongMm, requestedShortMm);
                var landscapeScore = ScoreOrientationFit(contentHeightMm, contentWidthMm, requestedLongMm, requestedShortMm);
                return landscapeScore + 0.01d < portraitScore ? PlotRotation.Degrees090 : PlotRotation.Degrees000;
            }

            return PlotRotation.Degrees000;
        }

        /// <summary>
        /// Orients the job's paper to its frame. Example: paper 420/297 with a frame 1000 wide and
        /// 3000 tall gives 297x420. Without both paper sizes, it returns the raw frame size in
        /// drawing units, not divided by the scale.
        /// </summary>
        private static void ResolveRequestedPaperSize(SmartPrintJob job, out double widthMm, out double heightMm)
        {
            var contentWidthMm = Math.Abs(job == null ? 0.0 : job.Width);
            var contentHeightMm = Math.Abs(job == null ? 0.0 : job.Height);

            if (job != null && job.PaperLongMm > 0.0 && job.PaperShortMm > 0.0)
            {
                var selectedLong = Math.Max(job.PaperLongMm, job.PaperShortMm);
                var selectedShort = Math.Min(job.PaperLongMm, job.PaperShortMm);
                widthMm = contentHeightMm > contentWidthMm ? selectedShort : selectedLong;
                heightMm = contentHeightMm > contentWidthMm ? selectedLong : selectedShort;
                return;
            }

            widthMm = contentWidthMm;
            heightMm = contentHeightMm;
        }

        /// <summary>
        /// Applies the same 0.5 mm tolerance as MediaExtraAreaScore. A fitting orientation scores
        /// the total size difference, and a non-fitting one scores 1,000,000 plus 1000 per
        /// millimetre of difference.
        /// </summary>
        private static double ScoreOrientationFit(double contentWidth, double contentHeight, double mediaWidth, double mediaHeight)
        {
            var fits = mediaWidth + 0.5 >= contentWidth && mediaHeight + 0.5 >= contentHeight;
            var widthDelta = Math.Abs(mediaWidth - contentWidth);
            var heightDelta = Math.Abs(mediaHeight - contentHeight);
            if (!fits)
            {
                return 1000000.0 + widthDelta * 1000.0 + heightDelta * 1000.0;
            }

            return widthDelta + heightDelta;
        }

        /// <summary>
        /// Reads the first "(W x H" group in a media name, with x, X or _x_ between the numbers.
        /// Examples are "(420.00_x_297.00_MM)" and "(594 x 841". The unit that follows is not
        /// checked. Both outputs are 0 when this returns false.
        /// </summary>
        private static bool TryGetMediaSize(string mediaName, out double widthMm, out double heightMm)
        {
            widthMm = 0.0d;
            heightMm = 0.0d;
            if (string.IsNullOrWhiteSpace(mediaName))
            {
                return false;
            }

            var match = Regex.Match(
                mediaName,
                @"\((?<width>\d+(?:\.\d+)?)\s*(?:x|X|_x_)\s*(?<height>\d+(?:\.\d+)?)",
                RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return false;
            }

            // The invariant culture reads the decimal point whatever the current culture.
            return double.TryParse(match.Groups["width"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out widthMm)
                && double.TryParse(match.Groups["height"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out heightMm);
        }

        /// <summary>
        /// Calls the validator's SetClosestMediaName by reflection, taking the first public
        /// overload found with 4 or 5 parameters; the 5-parameter form also receives millimetres as
        /// the unit. The call is tried with its final flag true, then false. After each call,
        /// CanonicalMediaName is read back and the first non-empty value is returned. Bad input, a
        /// missing method or any exception returns an empty string, and the caller then falls back
        /// to scoring.
        /// </summary>
        private static string TryResolveClosestMediaName(PlotSettingsValidator validator, PlotSettings plotSettings, double widthMm, double heightMm)
        {
            if (validator == null || plotSettings == null || widthMm <= 0.0d || heightMm <= 0.0d)
            {
                return string.Empty;
            }

            try
            {
                MethodInfo method = null;
                foreach (var candidate in validator.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!string.Equals(candidate.Name, "SetClosestMediaName", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var parameters = candidate.GetParameters();
                    if (parameters.Length == 4 || parameters.Length == 5)
                    {
                        method = candidate;
                        break;
                    }
                }

                if (method == null)
                {
                    return string.Empty;
                }

                var parameterInfos = method.GetParameters();
                var attempts = new[] { true, false };
                for (int attemptIndex = 0; attemptIndex < attempts.Length; attemptIndex++)
                {
                    object[] arguments;
                    if (parameterInfos.Length == 5)
                    {
                        arguments = new object[]
                        {
                            plotSettings,
                            widthMm,
                            heightMm,
                            PlotPaperUnit.Millimeters,
                            attempts[attemptIndex]
                        };
                    }
                    else if (parameterInfos.Length == 4)
                    {
                        arguments = new object[]
                        {
                            plotSettings,
                            widthMm,
                            heightMm,
                            attempts[attemptIndex]
                        };
                    }
                    else
                    {
                        return string.Empty;
                    }

                    // The media is applied to plotSettings as a side effect, and the refreshed
                    // settings are read back instead of relying on a return value.
                    method.Invoke(validator, arguments);
                    validator.RefreshLists(plotSettings);
                    var property = plotSettings.GetType().GetProperty("CanonicalMediaName", BindingFlags.Public | BindingFlags.Instance);
                    var matchedMedia = property == null ? string.Empty : Convert.ToString(property.GetValue(plotSettings, null));
                    if (!string.IsNullOrWhiteSpace(matchedMedia))
                    {
                        SmartPrintDiagnosticLogService.Write("SmartPrint closest media resolved by " + (attempts[attemptIndex] ? "printable-area" : "physical-size") + ": " + matchedMedia);
                        return matchedMedia;
                    }
                }

                return string.Empty;
            }
            catch (Exception exception)
            {
                SmartPrintDiagnosticLogService.WriteException("SmartPrint SetClosestMediaName", exception);
                return string.Empty;
            }
        }

        /// <summary>
        /// A null format counts as PDF. DWG output also resolves to the PDF device here, and a
        /// blank PdfDeviceName falls back to the profile's device.
        /// </summary>
        private static string ResolveDeviceName(SmartPrintSettings settings, PlotterAssetProfile plotterProfile)
        {
            // DWF always prefers the DWF6 device; a configured PdfDeviceName applies to PDF only.
            if (string.Equals(settings.OutputFormat ?? "PDF", "DWF", StringComparison.OrdinalIgnoreCase))
            {
                return "DWF6 ePlot.pc3";
            }

            return string.IsNullOrWhiteSpace(settings.PdfDeviceName) ? plotterProfile.DeviceName : settings.PdfDeviceName;
        }

        /// <summary>
        /// Tries each candidate in turn; the first one SetCurrentStyleSheet accepts is returned and
        /// already applied to plotSettings. Each rejection is logged, and an empty string means
        /// nothing was accepted.
        /// </summary>
        private static string ResolveValidPlotStyleSheet(PlotSettingsValidator validator, PlotSettings plotSettings, string preferredPlotStyle)
        {
            var hostStyles = GetHostPlotStyleSheets(validator);
            var syncedStyles = SmartPrintStyleAssetService.GetAvailableStyleNames(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            SmartPrintDiagnosticLogService.Write("SmartPrint resolving plot style, preferred=" + (preferredPlotStyle ?? string.Empty) + ", hostStyles=" + string.Join(" | ", hostStyles) + ", syncedStyles=" + string.Join(" | ", syncedStyles));
            foreach (var candidate in EnumeratePlotStyleCandidates(preferredPlotStyle, hostStyles, syncedStyles))
            {
                try
                {
                    validator.SetCurrentStyleSheet(plotSettings, candidate);
                    return candidate;
                }
                catch (Exception exception)
                {
                    SmartPrintDiagnosticLogService.WriteException("SmartPrint invalid plot style " + candidate, exception);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reapplies the cached style first. If the host now rejects it, the cache entry is cleared
        /// and a full search runs. A null cache becomes a throwaway local instance, so nothing is
        /// remembered between jobs.
        /// </summary>
        private static string ResolveValidPlotStyleSheetCached(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string preferredPlotStyle,
            PlotRuntimeCache runtimeCache)
        {
            if (validator == null || plotSettings == null)
            {
                return string.Empty;
            }

            runtimeCache = runtimeCache ?? new PlotRuntimeCache();
            if (!string.IsNullOrWhiteSpace(runtimeCache.ResolvedPlotStyle))
            {
                try
                {
                    validator.SetCurrentStyleSheet(plotSettings, runtimeCache.ResolvedPlotStyle);
                    return runtimeCache.ResolvedPlotStyle;
                }
                catch (Exception exception)
                {
                    SmartPrintDiagnosticLogService.WriteException("SmartPrint cached Gstar plot style " + runtimeCache.ResolvedPlotStyle, exception);
                    runtimeCache.ResolvedPlotStyle = string.Empty;
                }
            }

            var resolvedPlotStyle = ResolveValidPlotStyleSheet(validator, plotSettings, preferredPlotStyle);
            if (!string.IsNullOrWhiteSpace(resolvedPlotStyle))
            {
                runtimeCache.ResolvedPlotStyle = resolvedPlotStyle;
            }

            return resolvedPlotStyle;
        }

        /// <summary>
        /// Reads the host's style-sheet list by reflection and accepts either a StringCollection or
        /// an IEnumerable&lt;string&gt;. Blanks are dropped and duplicates removed
        /// case-insensitively, and the result is sorted. Any other return type, a missing method or
        /// an exception yields an empty list.
        /// </summary>
        private static IReadOnlyList<string> GetHostPlotStyleSheets(PlotSettingsValidator validator)
        {
            try
            {
                var method = validator.GetType().GetMethod("GetPlotStyleSheetList", BindingFlags.Public | BindingFlags.Instance);
                if (method == null)
                {
                    return Array.Empty<string>();
                }

                var result = method.Invoke(validator, null);
                if (result is StringCollection collection)
                {
                    return collection.Cast<string>()
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                if (result is IEnumerable<string> enumerable)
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
                SmartPrintDiagnosticLogService.WriteException("SmartPrint GetPlotStyleSheetList", exception);
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Order of preference: the preferred style as the host spells it, as given, and as
        /// synchronized. Then named fallbacks in the host list, named fallbacks in the synchronized
        /// list, every host style, and every synchronized style. Duplicates by file name are
        /// dropped.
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
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle("gcad.ctb", syncedStyles));
            AddPlotStyleCandidate(candidates, TryMatchHostPlotStyle("Grayscale.ctb", syncedStyles));

            if (hostStyles != null)
            {
                foreach (var item in hostStyles)
                {
                    AddPlotStyleCandidate(candidates, item);
                }
            }

            if (syncedStyles != null)
            {
                foreach (var item in syncedStyles)
                {
                    AddPlotStyleCandidate(candidates, item);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Compares file-name parts case-insensitively and returns the list's own spelling. For
        /// example, a preferred "D:\styles\Mono.ctb" matches a host entry "monochrome.ctb" only if
        /// their file names are equal, and "mono.ctb" does match it.
        /// </summary>
        private static string TryMatchHostPlotStyle(string preferredPlotStyle, IReadOnlyList<string> hostStyles)
        {
            var normalizedPreferred = NormalizePlotStyleName(preferredPlotStyle);
            if (string.IsNullOrWhiteSpace(normalizedPreferred) || hostStyles == null)
            {
                return string.Empty;
            }

            foreach (var hostStyle in hostStyles)
            {
                if (string.Equals(NormalizePlotStyleName(hostStyle), normalizedPreferred, StringComparison.OrdinalIgnoreCase))
                {
                    return hostStyle;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Trims the value and drops any directory part, so full paths and bare names compare
        /// equal. Null becomes an empty string.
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
        /// Deduplicates by normalized file name but stores the trimmed original, so the first
        /// spelling added, path or bare name, is the one tried.
        /// </summary>
        private static void AddPlotStyleCandidate(List<string> candidates, string value)
        {
            var normalized = NormalizePlotStyleName(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (candidates.Exists(item => string.Equals(NormalizePlotStyleName(item), normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            candidates.Add(value.Trim());
        }

        /// <summary>
        /// Reapplies the cached binding when both the name and the binding are known. On failure,
        /// all three device fields are cleared, so the next steps re-resolve the device and recheck
        /// its support files.
        /// </summary>
        private static string ResolveValidDeviceNameCached(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string preferredDeviceName,
            SmartPrintSettings settings,
            PlotterAssetProfile plotterProfile,
            PlotRuntimeCache runtimeCache)
        {
            runtimeCache = runtimeCache ?? new PlotRuntimeCache();
            if (!string.IsNullOrWhiteSpace(runtimeCache.ResolvedDeviceName) &&
                !string.IsNullOrWhiteSpace(runtimeCache.ResolvedDeviceBindingName))
            {
                try
                {
                    validator.SetPlotConfigurationName(plotSettings, runtimeCache.ResolvedDeviceBindingName, null);
                    SmartPrintDiagnosticLogService.Write(
                        "SmartPrint reused Gstar plot device binding: " + runtimeCache.ResolvedDeviceName +
                        ", binding=" + runtimeCache.ResolvedDeviceBindingName);
                    return runtimeCache.ResolvedDeviceName;
                }
                catch (Exception exception)
                {
                    SmartPrintDiagnosticLogService.WriteException(
                        "SmartPrint cached Gstar plot device " + runtimeCache.ResolvedDeviceBindingName,
                        exception);
                    runtimeCache.ResolvedDeviceName = string.Empty;
                    runtimeCache.ResolvedDeviceBindingName = string.Empty;
                    runtimeCache.PlotterSupportCheckedDeviceName = string.Empty;
                }
            }

            var resolved = ResolveValidDeviceName(
                validator,
                plotSettings,
                preferredDeviceName,
                settings,
                plotterProfile,
                out var resolvedBindingName);
            runtimeCache.ResolvedDeviceName = resolved;
            runtimeCache.ResolvedDeviceBindingName = resolvedBindingName;
            return resolved;
        }

        /// <summary>
        /// Tries each candidate device and, for each, its binding forms. The first form
        /// SetPlotConfigurationName accepts returns the candidate and sets resolvedBindingName. A
        /// .pc3 candidate without an installed file is skipped, while other names are tried as
        /// host-native devices. Throws when every attempt fails.
        /// </summary>
        private static string ResolveValidDeviceName(
            PlotSettingsValidator validator,
            PlotSettings plotSettings,
            string preferredDeviceName,
            SmartPrintSettings settings,
            PlotterAssetProfile plotterProfile,
            out string resolvedBindingName)
        {
            resolvedBindingName = string.Empty;
            validator.RefreshLists(plotSettings);
            var installedDevices = SmartPrintPlotterAssetService.GetInstalledDeviceNames(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            SmartPrintDiagnosticLogService.Write("SmartPrint resolving plot device, preferred=" + (preferredDeviceName ?? string.Empty) + ", installed=" + string.Join(" | ", installedDevices) + ", candidates=" + string.Join(" | ", EnumerateDeviceCandidates(preferredDeviceName, settings, installedDevices, plotterProfile)));

            foreach (var candidate in EnumerateDeviceCandidates(preferredDeviceName, settings, installedDevices, plotterProfile))
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                var devicePath = SmartPrintPlotterAssetService.FindInstalledDevicePath(candidate, Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
                if (candidate.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(devicePath))
                {
                    SmartPrintDiagnosticLogService.Write("SmartPrint skip missing plotter file: " + candidate);
                    continue;
                }

                foreach (var bindingName in EnumerateDeviceBindingNames(candidate, devicePath))
                {
                    try
                    {
                        // The lists are refreshed before each attempt, so a failed attempt does
                        // not leave stale lists for the next one.
                        validator.RefreshLists(plotSettings);
                        validator.SetPlotConfigurationName(plotSettings, bindingName, null);
                        resolvedBindingName = bindingName;
                        SmartPrintDiagnosticLogService.Write("SmartPrint resolved plot device: " + candidate + ", binding=" + bindingName + ", path=" + (string.IsNullOrWhiteSpace(devicePath) ? "<host-native>" : devicePath));
                        return candidate;
                    }
                    catch (Exception exception)
                    {
                        SmartPrintDiagnosticLogService.WriteException("SmartPrint invalid plot device " + candidate + " via " + bindingName, exception);
                    }
                }
            }

            throw new InvalidOperationException("未找到浩辰当前宿主可用的 PDF 打印机，请检查 Plotters 目录中的 PC3 配置。");
        }

        /// <summary>
        /// Skips the check when the same device, compared case-insensitively, was already checked
        /// in this run. A null device is recorded as empty, so it is never treated as checked.
        /// </summary>
        private static void EnsurePlotterSupportFilesCached(
            string deviceName,
            PlotterAssetProfile plotterProfile,
            PlotRuntimeCache runtimeCache)
        {
            runtimeCache = runtimeCache ?? new PlotRuntimeCache();
            if (!string.IsNullOrWhiteSpace(runtimeCache.PlotterSupportCheckedDeviceName) &&
                string.Equals(runtimeCache.PlotterSupportCheckedDeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            EnsurePlotterSupportFiles(deviceName, plotterProfile);
            runtimeCache.PlotterSupportCheckedDeviceName = deviceName ?? string.Empty;
        }

        /// <summary>
        /// Preferred device first, then fixed file names for the format, then every installed
        /// device. Entries are trimmed and deduplicated case-insensitively, so a name listed twice
        /// is tried only once.
        /// </summary>
        private static IEnumerable<string> EnumerateDeviceCandidates(
            string preferredDeviceName,
            SmartPrintSettings settings,
            IReadOnlyList<string> installedDevices,
            PlotterAssetProfile plotterProfile)
        {
            var candidates = new List<string>();
            AddCandidate(candidates, preferredDeviceName);

            if (string.Equals(settings?.OutputFormat ?? "PDF", "DWF", StringComparison.OrdinalIgnoreCase))
            {
                AddCandidate(candidates, "TELVERIX_输出DWF.pc3");
                AddCandidate(candidates, "输出DWF.pc3");
                AddCandidate(candidates, "DWF6 ePlot.pc3");
            }
            else
            {
                AddCandidate(candidates, "输出PDF.pc3");
                AddCandidate(candidates, plotterProfile.DeviceName);
                AddCandidate(candidates, "TELVERIX_输出PDF.pc3");
                AddCandidate(candidates, "DWG To PDF.pc3");
                AddCandidate(candidates, "AutoCAD PDF (General Documentation).pc3");
                AddCandidate(candidates, "DWF6 ePlot.pc3");
                AddCandidate(candidates, "TELVERIX_输出PDF(HDI).pc3");
                AddCandidate(candidates, "TELVERIX_输出PDF(电子审图).pc3");
            }

            if (installedDevices != null)
            {
                foreach (var device in installedDevices)
                {
                    AddCandidate(candidates, device);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Binding forms to try in order: the name itself, the installed path as found, and its
        /// absolute form. Identical strings are added once.
        /// </summary>
        private static IEnumerable<string> EnumerateDeviceBindingNames(string candidate, string devicePath)
        {
            var bindings = new List<string>();
            AddCandidate(bindings, candidate);

            if (!string.IsNullOrWhiteSpace(devicePath))
            {
                AddCandidate(bindings, devicePath);
                AddCandidate(bindings, Path.GetFullPath(devicePath));
            }

            return bindings;
        }

        /// <summary>
        /// Reinstalls the plotter assets and logs the device file when found. The PMP check applies
        /// only to the profile's own device; for it, the method throws when neither the primary nor
        /// the fallback PMP file is installed.
        /// </summary>
        private static void EnsurePlotterSupportFiles(string deviceName, PlotterAssetProfile plotterProfile)
        {
            if (string.IsNullOrWhiteSpace(deviceName))
            {
                return;
            }

            SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            var installedDevicePath = SmartPrintPlotterAssetService.FindInstalledDevicePath(deviceName, Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            if (!string.IsNullOrWhiteSpace(installedDevicePath))
            {
                SmartPrintDiagnosticLogService.Write("SmartPrint confirmed plotter file: " + installedDevicePath);
            }

            if (!string.Equals(deviceName, plotterProfile.DeviceName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var primaryPmp = SmartPrintPlotterAssetService.FindInstalledPmpPaths(plotterProfile.PmpFileName, Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            var fallbackPmp = SmartPrintPlotterAssetService.FindInstalledPmpPaths(plotterProfile.FallbackPmpFileName, Bribevo.Cad.Abstractions.HostCadPlatform.Gstar);
            if (primaryPmp.Count == 0 && fallbackPmp.Count == 0)
            {
                throw new InvalidOperationException(
                    "浩辰打印缺少 " + plotterProfile.PmpFileName + " 对应的 PMP 文件。请检查 Plotters 和 PMP Files 下是否存在 " + plotterProfile.PmpFileName + "。");
            }

            SmartPrintDiagnosticLogService.Write("SmartPrint PMP check, bribevo=" + string.Join(" | ", primaryPmp) + ", fallback=" + string.Join(" | ", fallbackPmp));
        }

        /// <summary>
        /// Compares whole trimmed strings case-insensitively, unlike the style candidates, which
        /// compare file names only.
        /// </summary>
        private static void AddCandidate(List<string> candidates, string deviceName)
        {
            var normalized = (deviceName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (candidates.Exists(item => string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            candidates.Add(normalized);
        }

        /// <summary>
        /// A null format returns false here, so merging needs an explicit "PDF", even though
        /// ResolveDeviceName treats null as PDF.
        /// </summary>
        private static bool IsPdfOutput(string outputFormat)
        {
            return string.Equals(outputFormat, "PDF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any format other than DWF or DWG, including null, gets ".pdf".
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
        /// Polls every 200 ms. The counter tracks elapsed milliseconds up to 15000, which is about
        /// 75 sleeps. It throws if the host is still plotting after that.
        /// </summary>
        private static void WaitForPlotAvailability()
        {
            for (int attempt = 0; PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting && attempt < 15000; attempt += 200)
            {
                Thread.Sleep(200);
            }

            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                throw new InvalidOperationException("CAD 当前仍有后台打印任务，请等待现有打印完成后再试。");
            }
        }

        /// <summary>
        /// Waits at most 30 times 150 ms, or 4.5 seconds, and returns silently if plotting has
        /// still not finished.
        /// </summary>
        private static void WaitForPlotCompletion()
        {
            for (int attempt = 0; PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting && attempt < 30; attempt++)
            {
                Thread.Sleep(150);
            }
        }
    }
}
