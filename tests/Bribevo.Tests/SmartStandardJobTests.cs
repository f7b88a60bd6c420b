/*
 * Opens the standards manager dialog through host commands and inspects it from a WhenShown
 * handler that runs while the command is showing it. The handler copies values into locals, which
 * are asserted after the command returns. The checks cover four things: which category each
 * command selects, whether every tab header can be clicked, minimum sizes of three panels, and
 * keeping typed edits when the unsaved-changes prompt is cancelled. The last test captures the
 * text reports of the rule library commands.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Standards;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartStandardJobTests
    {
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_STANDARD_PETROCHEM", "石化项目")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_STANDARD_COMMON", "通用规范")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_STANDARD_FINE_CHEM", "精细化工")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_STANDARD", "总览")]
        public void EachCategoryOpensTheManagerOnIt(string host, string command, string title)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            string selected = null;
            var reachableTabs = 0;
            Size list = Size.Empty, preview = Size.Empty, entry = Size.Empty;
            HostRun.WhenShown<SmartStandardRuleManagerDialog>(dialog =>
            {
                selected = HostRun.Descendants(dialog).OfType<ComboBox>().First().Text;
                // A click on the middle of a tab's header lands on the tab control, not on a panel over it.
                var tabs = HostRun.Descendants(dialog).OfType<TabControl>().Single();
                // Each tab rectangle is relative to the tab control, so adding the control's Left
                // and Top gives the header centre in dialog coordinates. All 4 headers must hit
                // the tab control itself.
                reachableTabs = Enumerable.Range(0, tabs.TabCount).Select(tabs.GetTabRect)
                    .Count(tab => dialog.GetChildAtPoint(new Point(tabs.Left + tab.X + tab.Width / 2, tabs.Top + tab.Y + tab.Height / 2)) == tabs);
                list = HostRun.Descendants(dialog).OfType<ListBox>().Single().Size;
                // The rule list's panel: the list itself hides while the chosen file has no rules.
                preview = HostRun.Descendants(dialog).OfType<TextBox>().Single(box => box.ReadOnly && box.WordWrap && box.Dock == DockStyle.Fill).Parent.Size;
                entry = HostRun.Descendants(dialog).OfType<GroupBox>().Single(box => box.Text == "手工条文录入").Size;
                dialog.Close();
            });
            run.Type(command);

            Assert.Contains(title, selected);
            Assert.Equal(4, reachableTabs);
            // The message prints all three sizes, so a failure shows which minimum was missed. The
            // minimums are a file list at least 250 wide, a rule list panel at least 100 high, and
            // a manual entry group at least 200 high.
            Assert.True(list.Width >= 250 && preview.Height >= 100 && entry.Height >= 200, $"file list {list}, rule list {preview}, manual entry {entry}");
        }

        [Fact]
        public void CancellingTheUnsavedPromptOfACategoryChangeKeepsTheTypedEdits()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路" });
            string typed = null, kept = null, category = null;
            HostRun.WhenShown<SmartStandardRuleManagerDialog>(dialog =>
            {
                var editor = HostRun.Descendants(dialog).OfType<TextBox>().Single(box => box.Parent is SplitterPanel);
                // Appends a line so the editor holds unsaved text before the category is switched.
                editor.Text = typed = editor.Text + "\r\n自定义条文";
                var categories = HostRun.Descendants(dialog).OfType<ComboBox>().First();
                // Answer clicks Cancel on the prompt raised by the category change. Afterwards the
                // test expects the command's own category and the typed text to remain.
                using (Answer("Cancel"))
                {
                    categories.SelectedIndex = 0;
                }

                kept = editor.Text;
                category = categories.Text;
                // Closing with unsaved edits prompts again, and No is clicked so the dialog can
                // close.
                using (Answer("No"))
                {
                    dialog.Close();
                }
            });
            run.Type("BRIBEVO_STANDARD_FINE_CHEM");

            Assert.Equal("精细化工", category);
            Assert.Equal(typed, kept);
        }

        /// <summary>
        /// Watches for a form captioned "智慧规范" and clicks its button whose text equals the
        /// argument. Callers wrap the returned Timer in using, so it is disposed when that step
        /// ends.
        /// </summary>
        private static Timer Answer(string button)
        {
            return HostRun.WhenShown<Form>(form => form.Text == "智慧规范", prompt => HostRun.Descendants(prompt).OfType<Button>().Single(item => item.Text == button).PerformClick());
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void RuleLibraryInitCreatesTheDatabasesAndStatusReportsThem(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            var texts = new System.Collections.Generic.List<string>();
            // Each command's report dialog is captured in order, so texts[0] comes from init and
            // texts[1] from status. The third report is only counted.
            foreach (var command in new[] { "RULELIB_INIT", "RULELIB_STATUS", "PROJECT_STANDARD_STATUS" })
            {
                HostRun.WhenShown<PersonalCenterTextDialog>(dialog =>
                {
                    texts.Add(HostRun.TextOf(dialog, "contentTextBox"));
                    dialog.Close();
                });
                run.Type(prefix + command);
            }

            Assert.Contains("rule_lib.db", texts[0]);
            Assert.Contains("SiteDb.db", texts[0]);
            Assert.Contains("rule_lib.db", texts[1]);
            Assert.Equal(3, texts.Count);
        }
    }
}
