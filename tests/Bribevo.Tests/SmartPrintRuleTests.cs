/*
 * Checks the print rules and PDF services without a host: building jobs from frame records, file
 * naming, paper matching, merging and cropping PDFs, and installing a host's plotter and style
 * assets. Frame builds a record from an origin and a size in drawing units. NewDirectory gives
 * each file test its own temp folder, which the finally block deletes. WritePdf makes the one-page
 * input files.
 */
using System;
using System.IO;
using System.Linq;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartPrintRuleTests
    {
        [Fact]
        public void BuildJobsDropsNearDuplicateFramesAndNumbersTheRest()
        {
            // b repeats a shifted by 2 units; c is the next sheet to the right.
            var records = new[]
            {
                Frame("c", 50000, 0, 42000, 29700),
                Frame("a", 0, 0, 42000, 29700),
                Frame("b", 2, 1, 42000, 29700)
            };

            // The surviving frames a and c come back in left-to-right order and are numbered from
            // 1. A 42000x29700 frame is named A3.
            var jobs = new SmartPrintRuleService().BuildJobs(records, SmartPrintOrderMode.TopBottomLeftRight);

            Assert.Equal(new[] { "a", "c" }, jobs.Select(job => job.FrameHandle).ToArray());
            Assert.Equal(new[] { 1, 2 }, jobs.Select(job => job.Sequence).ToArray());
            Assert.Equal("A3", jobs[0].FrameName);
        }

        [Fact]
        public void SingleFileNameUsesThePatternThenTheModeAndSanitises()
        {
            var rules = new SmartPrintRuleService();
            var job = new SmartPrintJob { Sequence = 3, DrawingNo = "A-1", DrawingName = "Plan/Section", FrameName = "A3" };
            // Each call builds a fresh settings object with only the pattern and the mode set.
            Func<string, SmartPrintSingleFileNameMode, string> name = (pattern, mode) =>
                rules.BuildSingleFileName(job, ".pdf", new SmartPrintSettings { SingleFileNamePattern = pattern, SingleFileNameMode = mode });

            // The pattern wins over the mode; separators collapse to one underscore, '/' is replaced.
            Assert.Equal("03_A_1_Plan_Section_A3.pdf", name("{序号} - {图号} {图名}__{图幅}", SmartPrintSingleFileNameMode.SequenceOnly));
            // A pattern that expands to nothing falls back to the mode.
            job.FrameName = string.Empty;
            // With FrameName emptied, {图幅} expands to nothing, so DrawingNoNameFrame applies.
            // There A-1 keeps its '-', and the empty frame part leaves no trailing separator.
            Assert.Equal("A-1_Plan_Section.pdf", name("{图幅}", SmartPrintSingleFileNameMode.DrawingNoNameFrame));
            // With no pattern, SequenceOnly gives just the padded sequence, so 3 becomes 03.
            Assert.Equal("03.pdf", name(null, SmartPrintSingleFileNameMode.SequenceOnly));
        }

        [Fact]
        public void PaperResolverMatchesAStandardSheetOrKeepsTheDrawnSize()
        {
            var resolver = new SmartPrintPaperResolverService();

            // 42000x29700 matches A3 at 1:100: 42000/100 = 420 mm and 29700/100 = 297 mm.
            var a3 = resolver.Resolve(Frame("a", 0, 0, 42000, 29700));
            Assert.Equal(("A3", 420d, 297d, 100d), (a3.FrameName, a3.PaperLongMm, a3.PaperShortMm, a3.ScaleDenominator));

            // No sheet has this aspect ratio, so the drawn size is the paper at 1:1.
            var custom = resolver.Resolve(Frame("b", 0, 0, 10000, 12345.678));
            // The longer side comes first and is rounded to two decimals, so 12345.678 becomes
            // 12345.68.
            Assert.Equal(("Custom", 12345.68, 10000d, 1d), (custom.FrameName, custom.PaperLongMm, custom.PaperShortMm, custom.ScaleDenominator));
        }

        [Fact]
        public void MergeKeepsInputOrderBookmarksEachFileAndTurnsPortraitSheets()
        {
            var directory = NewDirectory();
            try
            {
                var rules = new SmartPrintRuleService();
                var widths = new[] { 300d, 400d, 500d };
                // The inputs are 300, 400 and 500 points wide and all 200 high. They are named by
                // BuildMergedTempFileName with indexes 1 to 3.
                var inputs = widths.Select((width, i) => WritePdf(Path.Combine(directory, rules.BuildMergedTempFileName(i + 1)), width, 200)).ToList();
                var titles = Enumerable.Range(1, 3).Select(rules.BuildMergedBookmarkTitle).ToList();
                // Only the second slot has a job. Its MaxPoint of 297,420 makes it taller than
                // wide; the other slots are null.
                var portrait = new SmartPrintJob { MaxPoint = new CadPoint(297, 420) };
                var output = Path.Combine(directory, "out", rules.BuildMergedFileName("site"));

                // Inputs, titles and jobs are parallel lists matched by position.
                new SmartPrintPdfMergeService().Merge(inputs, titles, new[] { null, portrait, null }, output);

                using (var merged = PdfReader.Open(output, PdfDocumentOpenMode.Import))
                {
                    // Page widths keep the input order, only the portrait job's page is rotated
                    // 270, and each page has a bookmark titled with its two-digit index.
                    Assert.Equal(widths, merged.Pages.Cast<PdfPage>().Select(page => Math.Round(page.MediaBox.Width)).ToArray());
                    Assert.Equal(new[] { 0, 270, 0 }, merged.Pages.Cast<PdfPage>().Select(page => page.Rotate).ToArray());
                    Assert.Equal(new[] { "01", "02", "03" }, merged.Outlines.Select(outline => outline.Title).ToArray());
                }
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void CropKeepsACentredWindowOfThePaperSize()
        {
            var directory = NewDirectory();
            try
            {
                // An A3 landscape page cropped to A4 landscape.
                var pdf = WritePdf(Path.Combine(directory, "sheet.pdf"), 420 * 72 / 25.4, 297 * 72 / 25.4);

                // The paper is given in millimetres. The page was made in points as mm × 72 /
                // 25.4.
                new SmartPrintPdfCropService().CropCenteredToFramePaper(pdf, 297, 210);

                using (var cropped = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
                {
                    var box = cropped.Pages[0].CropBox;
                    // The crop is centred: (420 − 297) / 2 = 61.5 mm and (297 − 210) / 2 = 43.5 mm
                    // in from the edges, ending at 358.5 and 253.5. The corners are converted back
                    // to mm and rounded to 0.1.
                    Assert.Equal(new[] { 61.5, 43.5, 358.5, 253.5 }, new[] { box.X1, box.Y1, box.X2, box.Y2 }.Select(value => Math.Round(value * 25.4 / 72, 1)).ToArray());
                    // The media box is shrunk to the crop width as well, compared to 3 decimal
                    // places.
                    Assert.Equal(box.Width, cropped.Pages[0].MediaBox.Width, 3);
                }
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void AssetServicesInstallTheHostsPlotterAndStylesWhereTheyLookForThem()
        {
            var directory = NewDirectory();
            // Both variables are saved so the finally block can restore them even when an
            // assertion fails.
            var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var oldRuntime = Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR");
            // Under mono the user's ApplicationData folder is XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(directory, "config"));
            // Both variables point into the temp folder, so all installs and lookups stay inside
            // it.
            Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", Path.Combine(directory, "runtime-data"));
            try
            {
                var profile = SmartPrintPlotterAssetService.GetProfile(HostCadPlatform.ZWCAD);
                // Before Ensure runs, no device is installed.
                Assert.Empty(SmartPrintPlotterAssetService.GetInstalledDeviceNames(HostCadPlatform.ZwCad));

                SmartPrintPlotterAssetService.EnsureInstalledForCurrentUser(HostCadPlatform.ZwCad);
                SmartPrintStyleAssetService.EnsureSynchronized(HostCadPlatform.ZwCad);

                // After the two Ensure calls, exactly one device and two styles are found, and the
                // device file lies under the redirected config folder.
                Assert.Equal(new[] { "YC_输出PDF.pc3" }, SmartPrintPlotterAssetService.GetInstalledDeviceNames(HostCadPlatform.ZwCad));
                Assert.Equal(new[] { "Monochrome.ctb", "zwcad.ctb" }, SmartPrintStyleAssetService.GetAvailableStyleNames(HostCadPlatform.ZwCad));
                var devicePath = SmartPrintPlotterAssetService.FindInstalledDevicePath("YC_输出PDF", HostCadPlatform.ZwCad);
                Assert.StartsWith(Path.Combine(directory, "config"), devicePath);
                Assert.Contains("driver=PDF", File.ReadAllText(devicePath));
                // The profile's PMP file is found exactly once, and the device file also exists in
                // the asset source folder.
                Assert.Single(SmartPrintPlotterAssetService.FindInstalledPmpPaths(profile.PmpFileName, HostCadPlatform.ZwCad));
                Assert.True(File.Exists(Path.Combine(SmartPrintPlotterAssetService.GetAssetSourceDirectory(HostCadPlatform.ZwCad), profile.DeviceName)));
                Assert.DoesNotContain("未找到", SmartPrintPlotterAssetService.BuildPlotterDiagnosticSummary(HostCadPlatform.ZwCad));
                // The overload without a platform still reports no devices after this ZwCad
                // install.
                Assert.Empty(SmartPrintPlotterAssetService.GetInstalledDeviceNames());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", oldRuntime);
                Directory.Delete(directory, true);
            }
        }

        private static SmartPrintRecord Frame(string handle, double x, double y, double width, double height)
        {
            // The minimum point is the origin, and the maximum point is the origin plus the size.
            return new SmartPrintRecord { FrameHandle = handle, MinPoint = new CadPoint(x, y), MaxPoint = new CadPoint(x + width, y + height) };
        }

        private static string NewDirectory()
        {
            var directory = Path.Combine(Path.GetTempPath(), "bribevo-print-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// A one-page PDF of the given size in points with one line on it (no text: no font
        /// resolver is set).
        /// </summary>
        private static string WritePdf(string path, double width, double height)
        {
            using (var document = new PdfDocument())
            {
                var page = document.AddPage();
                // The media box sets the page size in points; the line only gives the page some
                // content.
                page.MediaBox = new PdfRectangle(new XPoint(0, 0), new XSize(width, height));
                using (var graphics = XGraphics.FromPdfPage(page))
                {
                    graphics.DrawLine(XPens.Black, 0, 0, width, height);
                }

                document.Save(path);
            }

            return path;
        }
    }
}
