/*
 * Checks frame insertion: the dialog-driven command in each host build, a cancelled dialog, and
 * the drawing service called directly for portrait orientation, scale fallback and an unknown
 * sheet size.
 */
using System.IO;
using System.Linq;
using Bribevo.Core.InsertFrame;
using Bribevo.Core.Ui;
using Bribevo.Host.AutoCAD;
using Xunit;

namespace Bribevo.Tests
{
    public class InsertFrameTests
    {
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void ChosenFrameIsDrawnAtThePickedPointTimesTheScale(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            HostRun.WhenShown<InsertFrameDialogBase>(dialog =>
            {
                // Choose takes the first item whose text starts with "A1 (", so the rest of the
                // label doesn't matter.
                HostRun.Choose(dialog, "frameComboBox", "A1 (");
                HostRun.Choose(dialog, "orientationComboBox", InsertFrameDrawingService.OrientationLandscape);
                HostRun.SetText(dialog, "scaleTextBox", "100");
                HostRun.Click(dialog, "okButton");
            });
            run.Type(prefix + "INSERTFRAME", "1000,2000");

            var frame = File.ReadAllLines(run.Save()).Single(line => line.StartsWith("Polyline\t"));
            Assert.Contains("layer=BRIBEVO-INSERT-FRAME", frame);
            Assert.Contains("closed=1", frame);
            // A1 is 841 by 594; at scale 100 that is 84100 by 59400. From the picked top-left
            // corner 1000,2000, x runs to 85100 and y down to -57400.
            Assert.Contains("vertices=1000,2000,0;85100,2000,0;85100,-57400,0;1000,-57400,0", frame);
            Assert.Contains("已插入图幅: A1 1:100 横向", run.Output);
        }

        [Fact]
        public void CancellingTheDialogInsertsNothing()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路" });
            HostRun.WhenShown<InsertFrameDialogBase>(dialog => HostRun.Click(dialog, "cancelButton"));
            run.Type("BRIBEVO_INSERTFRAME");

            Assert.DoesNotContain(File.ReadAllLines(run.Save()), line => line.StartsWith("Polyline\t"));
            // Cancelling must also leave the frame layer uncreated, not just the polyline undrawn.
            Assert.False(run.SavedLayers().ContainsKey("BRIBEVO-INSERT-FRAME"));
        }

        [Fact]
        public void PortraitSwapsTheSidesAndANonPositiveScaleFallsBackTo100()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路" });
            var service = new InsertFrameDrawingService(new AutoCadHostEnvironment());
            run.Queue("0,0");

            Assert.True(service.InsertFrame("a3", 0, InsertFrameDrawingService.OrientationPortrait));
            // Only one point is queued; B9 is no known size, so the call returns false, reports
            // it, and adds no second polyline.
            Assert.False(service.InsertFrame("B9", 100, null));

            var frame = File.ReadAllLines(run.Save()).Single(line => line.StartsWith("Polyline\t"));
            // Lower-case a3 is found. Scale 0 falls back to 100, and portrait puts the 297 side
            // across and the 420 side down, giving 29700 by 42000.
            Assert.Contains("vertices=0,0,0;29700,0,0;29700,-42000,0;0,-42000,0", frame);
            Assert.Contains("未找到对应图幅: B9", run.Output);
        }
    }
}
