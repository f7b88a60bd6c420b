/*
 * Runs the window panel end to end against a simulated CAD host, with each test repeated for the
 * AutoCAD and GstarCAD commands. A test builds a HostRun holding a small drawing, opens the panel
 * by typing the command, and queues answers to prompts before pressing the button that asks for
 * them. It then checks the grid, or the saved drawing's entity lines. A panel reopened on the same
 * run shows the rows that were stored when it was last closed.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.Ui;
using Bribevo.Core.Windows;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartWindowJobTests
    {
        /// <summary>
        /// Single throws when no button or more than one button carries the caption, so a renamed
        /// button makes the test fail at once.
        /// </summary>
        private static void Press(Form dialog, string text)
        {
            HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        /// <summary>
        /// A schedule of three rows in texts, two of them for the same window number.
        /// </summary>
        private static HostRun Schedule(string host)
        {
            return new HostRun(host, (layers, space, handles) =>
            {
                // Each tuple is a number, a size and a y position. Numbers are placed at x=0 and
                // sizes at x=1500, with rows 600 apart. The first and third rows share C1518, so
                // extraction should merge them into two grid rows.
                var rows = new[] { ("C1518", "1500x1800", 0d), ("M1021", "1000x2100", -600d), ("C1518", "1500x1800", -1200d) };
                foreach (var (number, size, y) in rows)
                {
                    space.AppendEntity(new DBText { TextString = number, Position = new Point3d(0, y, 0), Height = 200 });
                    space.AppendEntity(new DBText { TextString = size, Position = new Point3d(1500, y, 0), Height = 200 });
                }
            });
        }

        private static Form OpenPanel(HostRun run, string command)
        {
            run.Type(command);
            // Last takes the most recently opened visible panel, in case an earlier window with
            // the same title is still open.
            return Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text.EndsWith("智慧门窗"));
        }

        private static DataGridView Grid(Form dialog)
        {
            // The first grid found among the dialog's descendants is treated as the window table.
            return HostRun.Descendants(dialog).OfType<DataGridView>().First();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_MCCZ")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_MCCZ")]
        public void ExtractsTheScheduleMergedByNumberAndInsertsTheCheckedDetails(string host, string command)
        {
            var run = Schedule(host);
            var dialog = OpenPanel(run, command);
            // The empty answer is queued before the press, so it is already waiting when the
            // button raises its prompt.
            run.Queue("");
            Press(dialog, "一键提取所有门窗数据");
            // Cell 1 holds the window number. The duplicate C1518 row appears only once.
            Assert.Equal(new[] { "C1518", "M1021" }, Grid(dialog).Rows.Cast<DataGridViewRow>().Select(row => row.Cells[1].Value));
            Grid(dialog).Rows[1].Cells[2].Value = 1200d;
            dialog.Close();

            // The edit is saved: the panel opened again shows it.
            dialog = OpenPanel(run, command);
            Assert.Equal(1200d, Grid(dialog).Rows[1].Cells[2].Value);
            // The first insert is answered with the point 10000,0. The second gets an empty
            // answer, and its frame title lands 9140 lower (-415 versus -9555).
            run.Queue("10000,0");
            Press(dialog, "一键批量插入所有详图");
            run.Queue("");
            Press(dialog, "一键批量插入所有详图");
            dialog.Close();

            // Each insert draws the sheet frame and the two details; the second starts below the
            // first, at the point the first suggested.
            var texts = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("DBText\t") && line.Contains("layer=jz-详图表格")).ToList();
            // Only texts on the detail table layer are checked, so other texts in the saved
            // drawing cannot match.
            Assert.Contains(texts, line => line.Contains("text=1200x2100") && line.Contains("position=16274,-7220,0"));
            Assert.Contains(texts, line => line.Contains("text=门窗立面详图") && line.Contains("position=15490,-415,0"));
            Assert.Contains(texts, line => line.Contains("text=门窗立面详图") && line.Contains("position=15490,-9555,0"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_MCCZ")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_MCCZ")]
        public void AnExtractionThatFindsNoWindowKeepsTheSavedRows(string host, string command)
        {
            var empty = new HostRun(host, (layers, space, handles) => { }).Save();
            var run = Schedule(host);
            var dialog = OpenPanel(run, command);
            run.Queue("");
            Press(dialog, "一键提取所有门窗数据");
            dialog.Close();

            // In a drawing with no schedule the selection is cancelled and no text names a window.
            var other = new HostRun(host, empty);
            dialog = OpenPanel(other, command);
            // ESC cancels the selection the extraction asks for, so nothing is extracted from this
            // drawing.
            other.Queue("ESC");
            Press(dialog, "一键提取所有门窗数据");
            dialog.Close();
            dialog = OpenPanel(other, command);
            // The rows extracted from the first drawing are still listed after the failed
            // extraction and a reopen.
            Assert.Equal(new[] { "C1518", "M1021" }, Grid(dialog).Rows.Cast<DataGridViewRow>().Select(row => row.Cells[1].Value));
            dialog.Close();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_MCCZ")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_MCCZ")]
        public void AnEditRightAfterExtractingKeepsTheRowsOpeningSize(string host, string command)
        {
            var run = Schedule(host);
            var dialog = OpenPanel(run, command);
            run.Queue("");
            Press(dialog, "一键提取所有门窗数据");
            var transomLabel = HostRun.Descendants(dialog).OfType<Label>().Single(label => label.Text == "亮子高");
            // The text box is matched to the label by sharing its parent and having the same Top.
            transomLabel.Parent.Controls.OfType<TextBox>().Single(box => box.Top == transomLabel.Top).Text = "300";
            dialog.Close();

            dialog = OpenPanel(run, command);
            // Row 0 still shows the C1518 width of 1500 after the transom height was typed in.
            Assert.Equal(1500d, Grid(dialog).Rows[0].Cells[2].Value);
            dialog.Close();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_MCCZ")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_MCCZ")]
        public void ADoubleWindowWithOnlyTheLeftLeafWidthSetIsDrawnWithBothLeaves(string host, string command)
        {
            var run = Schedule(host);
            var dialog = OpenPanel(run, command);
            run.Queue("");
            Press(dialog, "一键提取所有门窗数据");
            // Cell 4 is the window style column. Here it is set to the double style.
            Grid(dialog).Rows[0].Cells[4].Value = "双开";
            var label = HostRun.Descendants(dialog).OfType<Label>().Single(control => control.Text == "左扇宽");
            // The control that follows the label in its parent's child order is taken to be the
            // label's input box.
            label.Parent.Controls[label.Parent.Controls.GetChildIndex(label) + 1].Text = "600";
            run.Queue("10000,0");
            Press(dialog, "一键批量插入所有详图");
            dialog.Close();

            // The unset right leaf takes half the 1500 hole and the set one the rest: two segments
            // of 750, none of zero length.
            var dimensions = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("AlignedDimension\t")).ToList();
            // Each dimension line ends with its text, so EndsWith matches the shown measurement
            // exactly.
            Assert.Equal(2, dimensions.Count(line => line.EndsWith("text=750")));
            Assert.DoesNotContain(dimensions, line => line.EndsWith("text=0"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_MCCZ")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_MCCZ")]
        public void TheCurrentWindowGoesIntoTheTemplateLibraryThatTheManagerLists(string host, string command)
        {
            var run = Schedule(host);
            var dialog = OpenPanel(run, command);
            run.Queue("");
            Press(dialog, "一键提取所有门窗数据");
            // The handler is scoped by the using block to this one press. It confirms the library
            // dialog that the press opens.
            using (HostRun.WhenShown<WindowTemplateLibraryDialog>(library => Press(library, "确定入库")))
            {
                Press(dialog, "门窗母版入库");
            }

            var status = HostRun.Descendants(dialog).OfType<Label>().Select(label => label.Text).Single(text => text.StartsWith("门窗母版已入库："));
            // The name is the text between the prefix and the first full-width comma, so
            // "门窗母版已入库：X，…" gives X.
            var name = status.Substring("门窗母版已入库：".Length, status.IndexOf('，') - "门窗母版已入库：".Length);
            string[] listed = null;
            using (HostRun.WhenShown<WindowTemplateLibraryManagerDialog>(manager =>
            {
                // The cast requires the manager grid to be bound to WindowTemplateLibraryEntry
                // objects. The names are captured into listed because the handler runs during the
                // press.
                listed = Grid(manager).Rows.Cast<DataGridViewRow>().Select(row => ((WindowTemplateLibraryEntry)row.DataBoundItem).TemplateName).ToArray();
                manager.Close();
            }))
            {
                Press(dialog, "管理母版库");
            }

            Assert.Contains(name, listed);

            // With nothing checked, inserting is refused.
            foreach (DataGridViewRow row in Grid(dialog).Rows)
            {
                // Cell 0 is the check column. Clearing every row leaves nothing to insert.
                row.Cells[0].Value = false;
            }

            Press(dialog, "一键批量插入所有详图");
            dialog.Close();
            // The refusal is read from the host's command output.
            Assert.Contains("没有勾选可插入的门窗。", run.Output);
        }
    }
}
