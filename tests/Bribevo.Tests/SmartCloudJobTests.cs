/*
 * Runs the cloud-markup command on a host and checks the saved drawing dump. A hook fills in the
 * options dialog when it is shown, and the typed answers give the shape and the leader point. The
 * dump must then hold exactly one closed cloud polyline and one leader note, each on the layer for
 * the chosen review type. The guide shape must not be left on layer 0, and cancelling the dialog
 * or the pick must leave no cloud or note.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.Ui;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartCloudJobTests
    {
        /// <summary>
        /// Fills every field and presses OK. circle selects which radio button is checked, and the
        /// review type chosen here fixes the layer names the tests look for.
        /// </summary>
        private static void Fill(SmartCloudDialog dialog, bool circle)
        {
            ((RadioButton)dialog.Controls.Find(circle ? "circleRadioButton" : "rectangleRadioButton", true).Single()).Checked = true;
            HostRun.SetText(dialog, "annotationTextBox", "补充标高");
            HostRun.SetText(dialog, "reviewerTextBox", "张工");
            HostRun.SetText(dialog, "reviewDateTextBox", "2026-12-13");
            HostRun.Choose(dialog, "reviewTypeComboBox", "校对");
            HostRun.Click(dialog, "okButton");
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_", false)]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_", false)]
        [InlineData("ZWCAD", "BRIBEVO_ZW_", true)]
        public void CloudAroundThePickedShapeWithALeaderNote(string host, string prefix, bool circle)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            // The handler is registered before Type so that it runs when the command shows the
            // dialog.
            HostRun.WhenShown<SmartCloudDialog>(dialog => Fill(dialog, circle));
            if (circle)
            {
                // Circle answers: centre, radius, then the leader point.
                run.Type(prefix + "CLOUD", "500,500", "300", "2000,500");
            }
            else
            {
                // Rectangle answers: two corners, then the leader point.
                run.Type(prefix + "CLOUD", "0,0", "1000,600", "2000,300");
            }

            var lines = File.ReadAllLines(run.Save());
            var cloud = lines.Single(line => line.StartsWith("Polyline\t") && line.Contains("layer=BRIBEVO-云线-校对"));
            Assert.Contains("closed=1", cloud);
            Assert.Contains("0.5;", cloud);
            var note = lines.Single(line => line.StartsWith("MLeader\t"));
            Assert.Contains("layer=BRIBEVO-批注-校对", note);
            // The dump holds the \\P paragraph break between the annotation and the line with the
            // date and reviewer.
            Assert.Contains("text=补充标高\\\\P2026-12-13  张工", note);
            // The guide shape must not remain as an entity on layer 0.
            Assert.DoesNotContain(lines, line => line.StartsWith(circle ? "Circle\t" : "Polyline\t") && line.Contains("layer=0"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        public void CloudArcsFollowTheChosenScale(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            HostRun.WhenShown<SmartCloudDialog>(dialog =>
            {
                // The scale is set before Fill so that the OK click reads 20.
                HostRun.SetText(dialog, "scaleTextBox", "20");
                Fill(dialog, false);
            });
            run.Type(prefix + "CLOUD", "0,0", "1000,600", "2000,300");

            // At 1:20 the arcs are 100 to 300 long, so each 1000 side takes five and each 600 side three.
            var cloud = File.ReadAllLines(run.Save()).Single(line => line.StartsWith("Polyline\t") && line.Contains("layer=BRIBEVO-云线-校对"));
            // The non-empty pieces after vertices= are the vertices: 5 + 3 + 5 + 3 = 16, one per
            // arc.
            Assert.Equal(16, cloud.Substring(cloud.IndexOf("vertices=")).Split(';').Count(vertex => vertex.Length > 0));
        }

        [Fact]
        public void CancellingTheDialogOrThePickDrawsNothing()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路" });
            // The first run cancels at the dialog. The second fills the dialog and then answers
            // ESC at the first pick.
            HostRun.WhenShown<SmartCloudDialog>(dialog => HostRun.Click(dialog, "cancelButton"));
            run.Type("BRIBEVO_CLOUD");
            HostRun.WhenShown<SmartCloudDialog>(dialog => Fill(dialog, false));
            run.Type("BRIBEVO_CLOUD", "ESC");

            Assert.DoesNotContain(File.ReadAllLines(run.Save()), line => line.StartsWith("Polyline\t") || line.StartsWith("MLeader\t"));
            Assert.Contains("*Cancel*", run.Output);
        }
    }
}
