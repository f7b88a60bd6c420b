/*
 * Plots each smart-print job's frame from model space through the ZWCAD publish engine, either to
 * its own file or to temporary PDFs that are merged into one bookmarked file. Execute installs
 * plotter and style assets, creates the output directory and resolves the device name, then takes
 * the per-file or the merged path. Both paths lock the document, read the Model layout in one
 * transaction and call PlotRecord for each job, recording each job's status and skipping jobs that
 * fail. PlotRecord builds override settings: paper chosen by scoring the device's media names, a
 * window of frame plus margins, a rotation, and a custom scale that fits the frame inside a 2 mm
 * border. A media cache keyed by device and paper size lasts for one Execute call, and each plot
 * first waits for the engine to be idle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.PlottingServices;
using ZwSoft.ZwCAD.Runtime;
using CadApplication = ZwSoft.ZwCAD.ApplicationServices.Application;

namespace Bribevo.Host.ZWCAD;

internal sealed class ZwCadSmartPrintExecutor
{
    /// <summary>
    /// Minimum border in paper millimetres. Configured margins below it are raised to it, and the
    /// scale calculation keeps this much free on each side of the sheet.
    /// </summary>
    private const double RequiredFrameMarginMm = 2.0;

    /// <summary>
    /// Returns how many jobs plotted successfully; failed and cancelled jobs are not counted. A
    /// null or empty list returns 0 before the document or any assets are touched.
    /// </summary>
    public int Execute(IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings, ISmartPrintProgressSink? progressSink = null)
    {
        if (jobs == null || jobs.Count == 0)
        {
            return 0;
        }

        var document = CadApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
        {
            throw new InvalidOperationException("当前没有可用图纸。");
        }

        // Assets are installed before the device name is used, because the device and style table
        // must exist for the validator calls in PlotRecord.
        SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(HostCadPlatform.ZWCAD);
        SmartPrintStyleAssetService.EnsureSynchronized(HostCadPlatform.ZWCAD);
        Directory.CreateDirectory(settings.OutputDirectory);

        var deviceName = ResolveDeviceName(settings);
        // Created for each call, so media lookups are reused across the jobs of one run but not
        // across runs.
        var mediaCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Merging applies only to PDF output; DWF or DWG output with MergePdf set still takes the
        // per-file path below.
        if (settings?.MergePdf == true && IsPdfOutput(settings.OutputFormat))
        {
            return ExecuteMerged(document, jobs, settings, progressSink, deviceName, mediaCache);
        }

        // The lock and transaction stay open for the whole job loop and are disposed when the
        // method returns.
        using var docLock = document.LockDocument();
        using var transaction = document.Database.TransactionManager.StartTransaction();

        var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead) as Layout;
        if (modelLayout == null)
        {
            throw new InvalidOperationException("未找到 Model 布局，无法执行打印。");
        }

        var count = 0;
        foreach (var job in jobs)
        {
            // Cancellation does not break the loop: each remaining job is marked as aborted in
            // turn, so the sink gets a final status for every job.
            if (progressSink?.IsCancellationRequested == true)
            {
                job.Status = "已中止";
                progressSink.UpdateJobStatus(job, job.Status);
                continue;
            }

            // A preset output path on the job wins. Otherwise the rule service builds a file name
            // with the extension of the chosen format, placed in the output directory.
            var outputPath = job.OutputFilePath;
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                var fileName = new SmartPrintRuleService().BuildSingleFileName(job, GetOutputExtension(settings.OutputFormat), settings);
                outputPath = Path.Combine(settings.OutputDirectory, fileName);
            }

            try
            {
                job.Status = "打印中";
                progressSink?.UpdateJobStatus(job, job.Status);
                // Done for each job because a preset output path may point outside the output
                // directory.
                EnsureOutputDirectory(outputPath);
                PlotRecord(document, modelLayout, job, settings, outputPath, mediaCache, deviceName);
                job.Status = "打印成功";
                progressSink?.UpdateJobStatus(job, job.Status);
                count++;
            }
            catch (Exception ex)
            {
                // The failure is logged and the job marked as skipped, so the rest of the batch
                // still runs.
                SmartPrintDiagnosticLogService.WriteException($"SmartPrint plot job {job.SequenceText}", ex);
                job.Status = "打印失败，已跳过";
                progressSink?.UpdateJobStatus(job, job.Status);
            }
        }

        // Committed even when some or all jobs failed; the transaction is only used to read the
        // Model layout.
        transaction.Commit();
        return count;
    }

    /// <summary>
    /// Plots the jobs to temporary PDFs and merges them. Returns the number of merged pages, or
    /// throws when no job produced a file.
    /// </summary>
    private static int ExecuteMerged(Document document, IReadOnlyList<SmartPrintJob> jobs, SmartPrintSettings settings,
        ISmartPrintProgressSink? progressSink, string deviceName, Dictionary<string, string> mediaCache)
    {
        var drawingName = Path.GetFileNameWithoutExtension(document.Name);
        // The millisecond timestamp keeps separate runs in separate folders; the finally block
        // deletes the whole folder.
        var tempDirectory = Path.Combine(Path.GetTempPath(), "PelraLor", "smartprint", DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
        // tempFiles, bookmarkTitles and successJobs are filled together and only for successful
        // jobs, so index i in each list refers to the same page when they are handed to the merge
        // service.
        var tempFiles = new List<string>();
        var bookmarkTitles = new List<string>();
        var successJobs = new List<SmartPrintJob>();
        var ruleService = new SmartPrintRuleService();

        SmartPrintDiagnosticLogService.Write($"SmartPrint merged executor begin, jobs={jobs.Count}, device={deviceName}");

        try
        {
            Directory.CreateDirectory(tempDirectory);

            using (var docLock = document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var modelLayout = transaction.GetObject(LayoutManager.Current.GetLayoutId("Model"), OpenMode.ForRead, false) as Layout;
                if (modelLayout == null)
                {
                    throw new InvalidOperationException("未找到 Model 布局，无法执行打印。");
                }

                foreach (var job in jobs)
                {
                    if (progressSink?.IsCancellationRequested == true)
                    {
                        job.Status = "已中止";
                        progressSink.UpdateJobStatus(job, job.Status);
                        continue;
                    }

                    var tempPath = Path.Combine(tempDirectory, ruleService.BuildMergedTempFileName(job.Sequence));
                    try
                    {
                        job.Status = "打印中";
                        progressSink?.UpdateJobStatus(job, job.Status);
                        SmartPrintDiagnosticLogService.Write($"SmartPrint merged plot job={job.SequenceText}, output={tempPath}");
                        PlotRecord(document, modelLayout, job, settings, tempPath, mediaCache, deviceName);
                        // Added only after PlotRecord returns, so a job that throws leaves no
                        // entry in any of the three lists.
                        tempFiles.Add(tempPath);
                        successJobs.Add(job);
                        bookmarkTitles.Add(ruleService.BuildMergedBookmarkTitle(job.Sequence));
                        job.Status = "打印成功";
                        progressSink?.UpdateJobStatus(job, job.Status);
                    }
                    catch (Exception ex)
                    {
                        job.Status = "打印失败，已跳过";
                        SmartPrintDiagnosticLogService.WriteException($"SmartPrint merged plot job {job.SequenceText}", ex);
                        progressSink?.UpdateJobStatus(job, job.Status);
                    }
                }

                transaction.Commit();
            }

            // Also reached when every job was cancelled. The exception is logged by the catch
            // below and rethrown.
            if (tempFiles.Count == 0)
            {
                throw new InvalidOperationException("所有打印任务均失败，未生成可合并的临时 PDF。");
            }

            // The merged file is named from the drawing name and written to the configured output
            // directory, not the temp folder.
            var finalPath = Path.Combine(settings.OutputDirectory, ruleService.BuildMergedFileName(drawingName));
            var mergeService = new SmartPrintPdfMergeService();
            mergeService.Merge(tempFiles, bookmarkTitles, successJobs, finalPath);
            SmartPrintDiagnosticLogService.Write($"SmartPrint merge success, pages={tempFiles.Count}, output={finalPath}");
            return successJobs.Count;
        }
        catch (Exception ex)
        {
            SmartPrintDiagnosticLogService.WriteException("SmartPrint merge", ex);
            throw;
        }
        finally
        {
            // Runs on success and on failure, after the merge has read the temporary PDFs.
            DeleteTemporaryFiles(tempDirectory);
        }
    }

    /// <summary>
    /// Plots one job as one page. Settings are copied from the Model layout into a new PlotSettings
    /// and passed as OverrideSettings, so the layout itself is not changed.
    /// </summary>
    private static void PlotRecord(Document document, Layout modelLayout, SmartPrintJob job, SmartPrintSettings settings, string outputPath, Dictionary<string, string> mediaCache, string deviceName)
    {
        // Throws if an earlier background plot is still running after about 15 seconds.
        WaitForPlotAvailability();
        LayoutManager.Current.CurrentLayout = "Model";

        using var plotInfo = new PlotInfo();
        using var originalSettings = new PlotSettings(modelLayout.ModelType);
        originalSettings.CopyFrom(modelLayout);

        var plotSettings = originalSettings;
        var validator = PlotSettingsValidator.Current;
        // The device is set and the lists refreshed before media is chosen, because the canonical
        // media names come from the current device.
        validator.SetPlotConfigurationName(plotSettings, deviceName, null);
        validator.RefreshLists(plotSettings);

        // If no media name is found, the paper copied from the layout stays in place, and rotation
        // falls back to the frame's own orientation.
        var canonicalMedia = ResolveCanonicalMediaName(plotSettings, validator, job, settings, mediaCache);
        if (!string.IsNullOrWhiteSpace(canonicalMedia))
        {
            validator.SetCanonicalMediaName(plotSettings, canonicalMedia);
        }

        if (!string.IsNullOrWhiteSpace(settings.PlotStyleTable))
        {
            validator.SetCurrentStyleSheet(plotSettings, settings.PlotStyleTable);
        }

        // Window corners are in drawing units: the frame extents widened by the margins from
        // BuildWindow.
        var window = BuildWindow(job, settings);
        validator.SetPlotWindowArea(plotSettings, window);
        validator.SetPlotType(plotSettings, PlotType.Window);
        validator.SetPlotPaperUnits(plotSettings, PlotPaperUnit.Millimeters);

        validator.SetPlotRotation(plotSettings, ResolvePlotRotationForMedia(canonicalMedia, job));
        validator.SetUseStandardScale(plotSettings, false);
        // The scale is 1 paper millimetre to N drawing units, with N from ResolveCustomPrintScale;
        // centring places the window in the middle of the sheet.
        validator.SetCustomPrintScale(plotSettings, ResolveCustomPrintScale(job));
        validator.SetPlotCentered(plotSettings, true);

        plotInfo.Layout = modelLayout.ObjectId;
        plotInfo.OverrideSettings = plotSettings;

        using (var plotInfoValidator = new PlotInfoValidator())
        {
            plotInfoValidator.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
            // Any exception raised here reaches the caller's per-job catch, so only this job is
            // skipped.
            plotInfoValidator.Validate(plotInfo);
        }

        using var engine = PlotFactory.CreatePublishEngine();
        PlotProgressDialog? plotProgress = null;
        try
        {
            // BeginPlot is handed this dialog, which is kept hidden here; it is destroyed in
            // finally even if a stage throws.
            plotProgress = new PlotProgressDialog(false, 1, true);
            plotProgress.OnBeginPlot();
            plotProgress.IsVisible = false;
            engine.BeginPlot(plotProgress, null);
            // In merged mode outputPath is the temporary PDF rather than the final file.
            engine.BeginDocument(plotInfo, document.Name, null, 1, true, outputPath);

            var pageInfo = new PlotPageInfo();
            engine.BeginPage(pageInfo, plotInfo, true, null);
            // The begin and end calls keep this nesting: plot, document, page and graphics are
            // opened in order and closed in reverse.
            engine.BeginGenerateGraphics(null);
            engine.EndGenerateGraphics(null);
            engine.EndPage(null);
            engine.EndDocument(null);
            engine.EndPlot(null);
            // Gives the engine up to 4.5 seconds (30 × 150 ms) to become idle again. It does not
            // throw if the engine is still busy; the next job's availability wait covers that.
            WaitForPlotCompletion();
        }
        finally
        {
            plotProgress?.Destroy();
        }
    }

    /// <summary>
    /// Creates a folder only when the path has a directory part; a bare file name has nothing to
    /// create.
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
    /// Deletes the folder recursively. A failure is logged and swallowed, so it cannot replace the
    /// merge result or its exception.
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
            SmartPrintDiagnosticLogService.Write($"SmartPrint temporary cleanup skipped: {directory}");
        }
    }

    /// <summary>
    /// Margins are in paper millimetres and are turned into drawing units with the scale
    /// denominator. Example: a configured 1 mm left margin is raised to 2 mm; with a denominator of
    /// 100 it becomes 200 units, so the window starts 200 units left of the frame.
    /// </summary>
    private static Extents2d BuildWindow(SmartPrintJob job, SmartPrintSettings settings)
    {
        // A denominator of zero or less counts as 1.
        var scaleDenominator = job.PaperScaleDenominator > 0 ? job.PaperScaleDenominator : 1.0;
        var marginLeft = ConvertPaperMarginToCadUnits(ResolveEffectiveMarginMm(settings.MarginLeftMm), scaleDenominator);
        var marginBottom = ConvertPaperMarginToCadUnits(ResolveEffectiveMarginMm(settings.MarginBottomMm), scaleDenominator);
        var marginRight = ConvertPaperMarginToCadUnits(ResolveEffectiveMarginMm(settings.MarginRightMm), scaleDenominator);
        var marginTop = ConvertPaperMarginToCadUnits(ResolveEffectiveMarginMm(settings.MarginTopMm), scaleDenominator);

        return new Extents2d(
            job.MinPoint.X - marginLeft,
            job.MinPoint.Y - marginBottom,
            job.MaxPoint.X + marginRight,
            job.MaxPoint.Y + marginTop);
    }

    /// <summary>
    /// Chooses how many drawing units print per paper millimetre so the frame fits the sheet less
    /// its border. Example: a 420 × 297 sheet has printable sides max(416, 399) = 416 and max(293,
    /// 282.15) = 293. A 42000 × 29700 frame gives max(100.96, 101.37), so the scale is 1:101.37.
    /// </summary>
    private static CustomScale ResolveCustomPrintScale(SmartPrintJob job)
    {
        var fallback = Math.Max(job.PaperScaleDenominator, 1.0);
        var sheetLongMm = Math.Max(job.PaperLongMm, job.PaperShortMm);
        var sheetShortMm = Math.Min(job.PaperLongMm, job.PaperShortMm);
        // Without a known sheet size, the job's own denominator is used, at least 1.
        if (sheetLongMm <= 0 || sheetShortMm <= 0)
        {
            return new CustomScale(1.0, fallback);
        }

        const double requiredMarginMm = RequiredFrameMarginMm;
        // The border takes at most 5% of each side, so on small sheets the printable length never
        // falls below 95%.
        var printableLongMm = Math.Max(sheetLongMm - requiredMarginMm * 2, sheetLongMm * 0.95);
        var printableShortMm = Math.Max(sheetShortMm - requiredMarginMm * 2, sheetShortMm * 0.95);

        // Long side is compared with long side, so the result does not depend on the frame's
        // orientation.
        var contentLongCad = Math.Max(Math.Abs(job.Width), Math.Abs(job.Height));
        var contentShortCad = Math.Min(Math.Abs(job.Width), Math.Abs(job.Height));
        var requiredScale = Math.Max(contentLongCad / printableLongMm, contentShortCad / printableShortMm);

        // A zero-size frame gives 0 and falls back to the job's denominator.
        if (requiredScale <= 0 || double.IsInfinity(requiredScale) || double.IsNaN(requiredScale))
        {
            requiredScale = fallback;
        }

        // Never below 1, so a frame smaller than the sheet is not enlarged beyond 1:1.
        return new CustomScale(1.0, Math.Max(requiredScale, 1.0));
    }

    private static double ResolveEffectiveMarginMm(double configuredMarginMm)
    {
        return Math.Max(configuredMarginMm, RequiredFrameMarginMm);
    }

    private static double ConvertPaperMarginToCadUnits(double marginMm, double scaleDenominator)
    {
        return marginMm <= 0 ? 0 : marginMm * Math.Max(scaleDenominator, 1.0);
    }

    /// <summary>
    /// Picks the device media whose name scores lowest for the target paper, and caches the choice
    /// by device and size. If the job has no paper size, its frame width and height are used as the
    /// target.
    /// </summary>
    private static string? ResolveCanonicalMediaName(PlotSettings plotSettings, PlotSettingsValidator validator, SmartPrintJob job, SmartPrintSettings settings, Dictionary<string, string> mediaCache)
    {
        var targetLongMm = job.PaperLongMm > 0 ? Math.Max(job.PaperLongMm, job.PaperShortMm) : Math.Max(job.Width, job.Height);
        var targetShortMm = job.PaperShortMm > 0 ? Math.Min(job.PaperLongMm, job.PaperShortMm) : Math.Min(job.Width, job.Height);
        // Sizes are rounded to two decimals, so nearly equal sizes share an entry, for example
        // device|420|297.
        var cacheKey = BuildMediaCacheKey(settings, targetLongMm, targetShortMm);
        if (mediaCache.TryGetValue(cacheKey, out var cachedMedia))
        {
            return cachedMedia;
        }

        string? bestMatch = null;
        var bestScore = double.MaxValue;

        foreach (var mediaName in validator.GetCanonicalMediaNameList(plotSettings))
        {
            var score = ScoreMedia(mediaName, targetLongMm, targetShortMm);
            if (score < bestScore)
            {
                bestScore = score;
                bestMatch = mediaName;
            }
        }

        // Only a found name is cached, so an empty media list is searched again for the next job.
        if (!string.IsNullOrWhiteSpace(bestMatch))
        {
            mediaCache[cacheKey] = bestMatch;
        }

        return bestMatch;
    }

    private static string BuildMediaCacheKey(SmartPrintSettings settings, double widthMm, double heightMm)
    {
        return $"{ResolveDeviceName(settings)}|{Math.Round(widthMm, 2):0.##}|{Math.Round(heightMm, 2):0.##}";
    }

    /// <summary>
    /// Lower scores are better. The score starts at the name length and adds the extra-area penalty
    /// for the better orientation when a size can be parsed. Name tokens then adjust it: bonuses
    /// for the target sides, ISO or A0–A4 names, and full bleed or oversize names, and a penalty
    /// for margin or printable names.
    /// </summary>
    private static double ScoreMedia(string mediaName, double widthMm, double heightMm)
    {
        if (string.IsNullOrWhiteSpace(mediaName))
        {
            return double.MaxValue;
        }

        var normalized = mediaName.ToLowerInvariant();
        double score = Math.Abs(mediaName.Length);

        if (TryGetMediaSize(mediaName, out var mediaWidthMm, out var mediaHeightMm))
        {
            var scoreNormal = MediaExtraAreaScore(mediaWidthMm, mediaHeightMm, widthMm, heightMm);
            var scoreRotated = MediaExtraAreaScore(mediaWidthMm, mediaHeightMm, heightMm, widthMm);
            score += Math.Min(scoreNormal, scoreRotated);
        }

        // Tokens are whole millimetres, such as 420 and 297, matched as plain substrings of the
        // lower-cased name.
        var widthToken = Math.Round(widthMm).ToString("0");
        var heightToken = Math.Round(heightMm).ToString("0");
        if (normalized.Contains(widthToken) && normalized.Contains(heightToken))
        {
            score -= 1_000_000;
        }
        else if (normalized.Contains(widthToken) || normalized.Contains(heightToken))
        {
            score -= 100_000;
        }

        if (normalized.Contains("iso") || normalized.Contains("a0") || normalized.Contains("a1") || normalized.Contains("a2") || normalized.Contains("a3") || normalized.Contains("a4"))
        {
            score -= 1_000;
        }

        if (normalized.Contains("full_bleed") || normalized.Contains("full bleed"))
        {
            score -= 20_000;
        }
        else if (normalized.Contains("expand") || normalized.Contains("oversize"))
        {
            score -= 5_000;
        }

        if (normalized.Contains("margin") || normalized.Contains("printable"))
        {
            score += 5_000;
        }

        return score;
    }

    /// <summary>
    /// A fit allows 0.5 mm of tolerance. Paper that is too small scores above 50,000,000, so any
    /// fitting size beats it. Example: 420 × 297 paper for a 400 × 280 target gives 20×297 + 17×400
    /// + 20×100 = 14,740; an exact match gives 0.
    /// </summary>
    private static double MediaExtraAreaScore(double mediaWidth, double mediaHeight, double targetWidth, double targetHeight)
    {
        var fits = mediaWidth + 0.5 >= targetWidth && mediaHeight + 0.5 >= targetHeight;
        var widthDiff = Math.Abs(mediaWidth - targetWidth);
        var heightDiff = Math.Abs(mediaHeight - targetHeight);

        if (!fits)
        {
            return 50_000_000 + widthDiff * 10_000 + heightDiff * 10_000;
        }

        var extraWidth = Math.Max(mediaWidth - targetWidth, 0);
        var extraHeight = Math.Max(mediaHeight - targetHeight, 0);
        return extraWidth * mediaHeight + extraHeight * targetWidth + widthDiff * 100;
    }

    /// <summary>
    /// Rotates 90 degrees when frame and paper orientations differ and the turned sheet still fits
    /// the paper within 0.5 mm; matching orientations give 0 degrees. If the size is unknown or the
    /// turned sheet does not fit, a portrait frame is rotated 90 degrees and a landscape frame is
    /// not.
    /// </summary>
    private static PlotRotation ResolvePlotRotationForMedia(string? canonicalMedia, SmartPrintJob job)
    {
        var jobIsVertical = job.Height > job.Width;

        if (TryGetMediaSize(canonicalMedia, out var mediaWidthMm, out var mediaHeightMm))
        {
            var mediaIsVertical = mediaHeightMm > mediaWidthMm;
            var sheetLongMm = Math.Max(job.PaperLongMm, job.PaperShortMm);
            var sheetShortMm = Math.Min(job.PaperLongMm, job.PaperShortMm);

            if (!jobIsVertical && mediaIsVertical && mediaHeightMm + 0.5 >= sheetLongMm && mediaWidthMm + 0.5 >= sheetShortMm)
            {
                return PlotRotation.Degrees090;
            }

            if (jobIsVertical && !mediaIsVertical && mediaWidthMm + 0.5 >= sheetLongMm && mediaHeightMm + 0.5 >= sheetShortMm)
            {
                return PlotRotation.Degrees090;
            }

            if (jobIsVertical == mediaIsVertical)
            {
                return PlotRotation.Degrees000;
            }
        }

        return jobIsVertical ? PlotRotation.Degrees090 : PlotRotation.Degrees000;
    }

    private static bool TryGetMediaSize(string? mediaName, out double widthMm, out double heightMm)
    {
        widthMm = 0;
        heightMm = 0;
        if (string.IsNullOrWhiteSpace(mediaName))
        {
            return false;
        }

        // Reads the first bracketed pair of numbers separated by x, X or _x_, so "(420.00 x 297.00
        // MM)" gives 420 and 297. Names without such a pair return false with both sizes 0.
        var match = Regex.Match(mediaName, @"\((?<width>\d+(?:\.\d+)?)\s*(?:x|X|_x_)\s*(?<height>\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return false;
        }

        // Parsing uses the invariant culture, as the pattern only accepts '.' as the decimal
        // separator.
        return double.TryParse(match.Groups["width"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out widthMm)
            && double.TryParse(match.Groups["height"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out heightMm);
    }

    /// <summary>
    /// DWF always plots on DWF6 ePlot.pc3; for PDF a configured device name wins. The legacy
    /// default HC_输出PDF.pc3 is no ZWCAD device and counts as blank for PDF.
    /// </summary>
    private static string ResolveDeviceName(SmartPrintSettings settings)
    {
        if (string.Equals(settings.OutputFormat, "DWF", StringComparison.OrdinalIgnoreCase))
        {
            return "DWF6 ePlot.pc3";
        }

        // Trim applies only to the comparison; a configured name is returned as entered.
        return string.IsNullOrWhiteSpace(settings.PdfDeviceName)
            || string.Equals(settings.PdfDeviceName.Trim(), "HC_输出PDF.pc3", StringComparison.OrdinalIgnoreCase)
            ? "YC_输出PDF.pc3"
            : settings.PdfDeviceName;
    }

    private static bool IsPdfOutput(string? outputFormat)
    {
        return string.Equals(outputFormat, "PDF", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or unknown formats get .pdf.
    /// </summary>
    private static string GetOutputExtension(string? outputFormat)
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
    /// Polls every 200 ms, with i counting elapsed milliseconds. After at most 75 waits (about 15
    /// seconds) the state is checked once more, and the method throws if the engine is still busy.
    /// </summary>
    private static void WaitForPlotAvailability()
    {
        for (var i = 0; i < 15000 && PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting; i += 200)
        {
            Thread.Sleep(200);
        }

        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
        {
            throw new InvalidOperationException("CAD 当前仍有后台打印任务，请等待现有打印完成后再试。");
        }
    }

    private static void WaitForPlotCompletion()
    {
        for (var i = 0; i < 30 && PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting; i++)
        {
            Thread.Sleep(150);
        }
    }
}
