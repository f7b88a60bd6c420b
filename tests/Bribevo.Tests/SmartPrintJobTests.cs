/*
 * Exercises the smart-print commands end to end on each host. Sheets draws closed rectangular
 * frames side by side. It then saves print settings to the default path with a fresh output
 * folder, the merge choice and right-to-left order, and runs title-block recognition. Every later
 * print command therefore reads those settings and the recognised frames. The tests inspect the
 * files written to the output folder, page sizes read back with PdfSharp, the echoed output, or
 * the settings reloaded from disk.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.Printing;
using Bribevo.Core.Ui;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Bribevo.Tests
{
    /// <summary>
    /// Two A3 sheets at 1:100 and an A2 sheet on their right, recognised as frames; the print
    /// settings point at a folder of the test's own and order the sheets right to left.
    /// </summary>
    public class SmartPrintJobTests
    {
        /// <summary>
        /// Returns the run together with its output folder. Sizes are width and height in drawing
        /// units and default to two 42000x29700 sheets and one 59400x42000 sheet.
        /// </summary>
        private static (HostRun Run, string Output) Sheets(string host, string prefix, bool merge = false, (double, double)[] sizes = null)
        {
            sizes = sizes ?? new[] { (42000d, 29700d), (42000d, 29700d), (59400d, 42000d) };
            // This HostRun overload takes a callback that draws entities into the given space.
            var run = new HostRun(host, (layers, space, handles) =>
            {
                var x = 0d;
                foreach (var (width, height) in sizes)
                {
                    var sheet = new Polyline { Closed = true };
                    sheet.AddVertexAt(0, new Point2d(x, 0), 0, 0, 0);
                    sheet.AddVertexAt(1, new Point2d(x + width, 0), 0, 0, 0);
                    sheet.AddVertexAt(2, new Point2d(x + width, height), 0, 0, 0);
                    sheet.AddVertexAt(3, new Point2d(x, height), 0, 0, 0);
                    space.AppendEntity(sheet);
                    // A 10000 gap separates the frames. With the defaults they start at x = 0,
                    // 52000 and 104000.
                    x += width + 10000;
                }
            });
            // A new GUID folder per call keeps each test's PDFs apart.
            var output = Path.Combine(Path.GetTempPath(), "bribevo-tests", System.Guid.NewGuid().ToString("N"));
            var settings = SmartPrintSettings.CreateDefault();
            settings.OutputDirectory = output;
            settings.MergePdf = merge;
            settings.OrderMode = SmartPrintOrderMode.RightToLeftTopToBottom;
            // The settings are saved before recognition and before the print commands, which read
            // them from this default path.
            new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath()).Save(settings);
            run.Type(prefix + "TITLEBLOCK_RECOGNIZE");
            return (run, output);
        }

        private static string[] PageSizes(string file)
        {
            var pdf = PdfReader.Open(file, PdfDocumentOpenMode.Import);
            // Sizes are rounded to whole millimetres, so an A3 landscape page reads 420x297.
            return pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(page => System.Math.Round(page.Width.Millimeter) + "x" + System.Math.Round(page.Height.Millimeter)).ToArray();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void ExecuteWritesOnePdfPerFrameOfTheFramesPaperNamedByTheRule(string host, string prefix)
        {
            var (run, output) = Sheets(host, prefix);
            run.Type(prefix + "SMARTPRINT_EXECUTE");

            var files = Directory.GetFiles(output, "*.pdf").Select(Path.GetFileName).OrderBy(name => name).ToArray();
            // Right-to-left order puts the rightmost frame, the A2 sheet, first. Each name is
            // three two-digit fields followed by the frame's paper name.
            Assert.Equal(new[] { "01_01_01_A2.pdf", "02_02_02_A3.pdf", "03_03_03_A3.pdf" }, files);
            // Each PDF takes its own frame's paper: 594x420 for A2 and 420x297 for A3.
            Assert.Equal(new[] { "594x420" }, PageSizes(Path.Combine(output, "01_01_01_A2.pdf")));
            Assert.Equal(new[] { "420x297" }, PageSizes(Path.Combine(output, "03_03_03_A3.pdf")));
        }

        [Fact]
        public void APortraitFrameIsPlottedUprightOnPortraitMedia()
        {
            // A single frame that is taller than wide must come out as a portrait 297x420 page.
            var (run, output) = Sheets("ZWCAD", "BRIBEVO_ZW_", sizes: new[] { (29700d, 42000d) });
            run.Type("BRIBEVO_ZW_SMARTPRINT_EXECUTE");

            Assert.Equal(new[] { "297x420" }, PageSizes(Directory.GetFiles(output, "*.pdf").Single()));
        }

        [Fact]
        public void TheModeAfterTheFullOneNamesFilesWithoutTheSequence()
        {
            var (run, output) = Sheets("AutoCAD", "BRIBEVO_");
            // NAMING switches the single-file mode once before printing, and the names lose one
            // field, e.g. 01_01_A2.
            run.Type("BRIBEVO_SMARTPRINT_NAMING", "BRIBEVO_SMARTPRINT_EXECUTE");

            var files = Directory.GetFiles(output, "*.pdf").Select(Path.GetFileName).OrderBy(name => name).ToArray();
            Assert.Equal(new[] { "01_01_A2.pdf", "02_02_A3.pdf", "03_03_A3.pdf" }, files);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void MergedExecuteWritesOnePdfWithAPagePerFrameInTheChosenOrder(string host, string prefix)
        {
            var (run, output) = Sheets(host, prefix, merge: true);
            run.Type(prefix + "SMARTPRINT_EXECUTE");

            var merged = Directory.GetFiles(output, "*.pdf").Single();
            // Merging leaves one PDF named site.pdf. Its pages follow the same right-to-left order
            // as the separate files.
            Assert.Equal("site.pdf", Path.GetFileName(merged));
            Assert.Equal(new[] { "594x420", "420x297", "420x297" }, PageSizes(merged));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void ExportAndPlanListTheJobsInTheChosenOrder(string host, string prefix)
        {
            var (run, output) = Sheets(host, prefix);
            // EXPORT writes the package list and JSON manifest, and PLAN writes the plan list,
            // both in the chosen order.
            run.Type(prefix + "SMARTPRINT_EXPORT", prefix + "SMARTPRINT_PLAN");

            var package = File.ReadAllLines(Path.Combine(output, "smartprint_package.txt"));
            Assert.Contains("Count: 3", package);
            Assert.Contains(package, line => line.StartsWith("01.") && line.EndsWith("_A2.pdf"));
            using (var json = File.OpenRead(Path.Combine(output, "smartprint_package.json")))
            {
                // The manifest deserialises to SmartPrintJobManifest, and its frame names confirm
                // the order A2, A3, A3.
                var manifest = (SmartPrintJobManifest)new DataContractJsonSerializer(typeof(SmartPrintJobManifest)).ReadObject(json);
                Assert.Equal(new[] { "A2", "A3", "A3" }, manifest.Jobs.Select(job => job.FrameName));
            }
            var plan = File.ReadAllLines(Path.Combine(output, "smartprint_plan.txt"));
            Assert.Contains(plan, line => line.StartsWith("01.") && line.EndsWith("01_01_01_A2.pdf"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void SingleBatchAndNamingWorkOnEveryHost(string host, string prefix)
        {
            var (run, output) = Sheets(host, prefix);
            // Three commands run in one session, and each leaves its own trace: the single jobs
            // file, A-10 in the batch list, and the switch message.
            run.Type(prefix + "SMARTPRINT_SINGLE", prefix + "SMARTPRINT_BATCH", prefix + "SMARTPRINT_NAMING");

            Assert.True(File.Exists(Path.Combine(output, "single_output_jobs.txt")));
            Assert.Contains("A-10", File.ReadAllText(Path.Combine(output, "batch_output_jobs.txt")));
            Assert.Contains("已切换命名模式。", run.Output);
            // After NAMING, the stored mode no longer equals SequenceDrawingNoNameFrame, so the
            // switch was written to the settings file.
            Assert.NotEqual(SmartPrintSingleFileNameMode.SequenceDrawingNoNameFrame, new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath()).LoadOrCreateDefault().SingleFileNameMode);
        }

        [Fact]
        public void PanelShowsTheHostsDevicesAndSavesSettings()
        {
            var (run, output) = Sheets("ZWCAD", "BRIBEVO_ZW_");
            run.Type("BRIBEVO_ZW_SMARTPRINT");
            var panel = HostRun.OpenForm<SmartPrintDialogBase>();
            // The device and plot-style lists offer this host's assets, YC_输出PDF.pc3 and
            // zwcad.ctb.
            Assert.Contains("YC_输出PDF.pc3", ((ComboBox)panel.Controls.Find("deviceComboBox", true).Single()).Items.Cast<object>().Select(item => item.ToString()));
            Assert.Contains("zwcad.ctb", ((ComboBox)panel.Controls.Find("plotStyleComboBox", true).Single()).Items.Cast<object>().Select(item => item.ToString()));

            ((CheckBox)panel.Controls.Find("mergePdfCheckBox", true).Single()).Checked = true;
            // Save writes the ticked merge box to the default settings file, which is checked by
            // reloading it below.
            HostRun.Click(panel, "saveButton");
            panel.Close();

            Assert.True(new SmartPrintSettingsService(SmartPrintConfigurationCatalog.GetDefaultSettingsPath()).LoadOrCreateDefault().MergePdf);
        }

        [Fact]
        public void ADrawingWithoutFramesReportsThatNothingWasFound()
        {
            // No frames are drawn and no recognition runs. Both the export command and the panel's
            // export button must then report that nothing printable was found.
            var run = new HostRun("GstarCAD", new[] { "ZT-道路" });
            run.Type("BRIBEVO_GCAD_SMARTPRINT_EXPORT", "BRIBEVO_GCAD_SMARTPRINT");
            var panel = HostRun.OpenForm<SmartPrintDialogBase>();
            HostRun.Click(panel, "exportButton");
            var result = HostRun.TextOf(panel, "resultTextBox");
            panel.Close();

            Assert.Contains("未找到可打印的智慧图签识别框。", run.Output);
            Assert.Equal("未找到可打印的智慧图签识别框。", result);
        }
    }
}
