/*
 * Runs the compatibility commands under each host's command prefix and checks their console
 * output. The host test reads the reported host and the export's file from the output. The toolbox
 * test checks that a visible form with the personal-center toolbox appears after the main or
 * sample command.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.PersonalCenter;
using Xunit;

namespace Bribevo.Tests
{
    public class CompatibilityJobTests
    {
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_", HostCadPlatform.AutoCAD)]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_", HostCadPlatform.GstarCad)]
        [InlineData("ZWCAD", "BRIBEVO_ZW_", HostCadPlatform.Zwcad)]
        public void ReportsNameThisHostAndTheExportWritesItsFile(string host, string prefix, HostCadPlatform platform)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            // The desktop folder is created first so that a machine without one does not fail the
            // export step for that reason.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            run.Type(prefix + "COMPAT_INFO");
            Assert.Contains("当前宿主: " + platform, run.Output);
            run.Type(prefix + "COMPAT_MATRIX", prefix + "COMPAT_MODULES", prefix + "COMPAT_EXPORT");

            Assert.Contains("命令: " + prefix + "LAYER", run.Output);
            // The output is split on \n only, so lines with CRLF endings keep a trailing \r. Both
            // endings are accepted, and Trim removes the \r before the path is checked on disk.
            var exported = run.Output.Split('\n').Last(line => line.EndsWith(".txt", StringComparison.Ordinal) || line.EndsWith(".txt\r", StringComparison.Ordinal)).Trim();
            Assert.True(File.Exists(exported));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_COMPAT_TOOLBOX_SAMPLE")]
        public void BackToMainAndTheToolboxSampleShowTheToolbox(string host, string command)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            // Every open form is hidden first, so the final check can pass only on a form made
            // visible by the typed command.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Hide();
            }

            run.Type(command);

            // The check looks for a PersonalCenterToolboxControl among each visible form's direct
            // controls only.
            Assert.Contains(Application.OpenForms.Cast<Form>(), form => form.Visible && form.Controls.OfType<PersonalCenterToolboxControl>().Any());
        }
    }
}
