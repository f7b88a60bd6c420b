/*
 * Exercises the drawing lock end to end on the simulated hosts. A saved drawing is encrypted
 * through the encrypt dialog, either written into the drawing itself or exported as a locked copy.
 * Later opens are counted by watching for the lock warning form. Dialog handlers are registered
 * with HostRun.WhenShown before the command is typed, because typing the command is what shows the
 * dialog. Lock data in a saved file is detected by its lines that start with "Xrecord" and a tab.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Security;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartSecurityJobTests
    {
        /// <summary>
        /// The end of the lock warning's caption; the hosts put different names before it.
        /// </summary>
        private const string WarningCaption = " - 图纸保护";

        /// <summary>
        /// Sets the open limit to 2 and the output folder, presses the named button, and returns
        /// the status label text. The text is read right after the click, while the dialog is still
        /// open.
        /// </summary>
        private static string Encrypt(HostRun run, string prefix, string button, string outputDirectory)
        {
            string status = null;
            HostRun.WhenShown<SmartSecurityDrawingEncryptDialog>(dialog =>
            {
                ((NumericUpDown)dialog.Controls.Find("maxOpenCountUpDown", true).Single()).Value = 2;
                HostRun.SetText(dialog, "outputDirectoryTextBox", outputDirectory);
                HostRun.Click(dialog, button);
                status = HostRun.TextOf(dialog, "statusLabel");
                dialog.Close();
            });
            run.Type(prefix + "SECURITY_DRAWING_ENCRYPT");
            return status;
        }

        /// <summary>
        /// Opens the drawing as a new run of the program and closes (and counts) any lock warning.
        /// </summary>
        private static (HostRun Run, bool Warned) Open(string host, string path)
        {
            var warned = false;
            // The handler is in place before the new run opens the drawing, so a warning shown
            // during opening is caught. Forms are matched by caption suffix because the prefix
            // differs by host.
            using (HostRun.WhenShown<Form>(form => form.Text.EndsWith(WarningCaption, System.StringComparison.Ordinal), form =>
            {
                warned = true;
                form.Close();
            }))
            {
                var run = new HostRun(host, path);
                run.Type();
                return (run, warned);
            }
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void ALockedDrawingOpensTwiceThenIsRefused(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            var path = run.Save();
            var owner = new HostRun(host, path);
            Assert.Contains("图纸加密已直接写入当前图纸。", Encrypt(owner, prefix, "applyButton", Path.GetTempPath()));
            owner.Type("QSAVE");
            // Three Xrecord lines are expected after the save. The codec's XRecordNames also lists
            // three names.
            Assert.Equal(3, File.ReadAllLines(path).Count(line => line.StartsWith("Xrecord\t")));

            // With a limit of 2, the first two opens pass silently and the third shows the
            // warning. Each Open starts a fresh run of the program.
            Assert.False(Open(host, path).Warned);
            Assert.False(Open(host, path).Warned);
            Assert.True(Open(host, path).Warned);
        }

        [Fact]
        public void ExportWritesALockedCopyAndLeavesTheSourceOpen()
        {
            var run = new HostRun("ZWCAD", new[] { "ZT-道路" });
            var source = run.Save();
            var owner = new HostRun("ZWCAD", source);
            var output = Path.Combine(Path.GetTempPath(), "bribevo-tests", System.Guid.NewGuid().ToString("N"));
            Assert.Contains("加密图纸已导出，源图纸未修改。", Encrypt(owner, "BRIBEVO_ZW_", "exportButton", output));

            // Export leaves exactly one *_LOCKED_*.dwg in the new GUID folder. That copy carries
            // lock records, while the source file has none.
            var copy = Directory.GetFiles(output, "*_LOCKED_*.dwg").Single();
            Assert.Contains(File.ReadAllLines(copy), line => line.StartsWith("Xrecord\t"));
            Assert.DoesNotContain(File.ReadAllLines(source), line => line.StartsWith("Xrecord\t"));
        }

        [Fact]
        public void PanelAndSummariesOpenAndShowTheUnlicensedState()
        {
            // The drawing is freshly saved and never encrypted, so opening it must not raise a
            // warning.
            var (run, warned) = Open("GstarCAD", new HostRun("GstarCAD", new[] { "ZT-道路" }).Save());
            Assert.False(warned);
            run.Type("BRIBEVO_GCAD_SECURITY");
            var panel = Application.OpenForms.OfType<SmartSecurityMainDialog>().Last(form => form.Visible);
            panel.Close();

            var texts = new System.Collections.Generic.List<string>();
            // Two passes: the first types the commercial summary command and the second the
            // protection summary. Each dialog's text is added to texts in that order.
            for (var i = 0; i < 2; i++)
            {
                HostRun.WhenShown<PersonalCenterTextDialog>(dialog =>
                {
                    texts.Add(HostRun.TextOf(dialog, "contentTextBox"));
                    dialog.Close();
                });
                run.Type(i == 0 ? "BRIBEVO_GCAD_SECURITY_COMMERCIAL" : "BRIBEVO_GCAD_SECURITY_PROTECT");
            }

            Assert.Contains("未激活", texts[0]);
            Assert.StartsWith("智慧安全 - 图", texts[1]);
        }
    }
}
