using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartStairJobTests
    {
        private static void Press(Form dialog, string text)
        {
            // Buttons are found by caption, so renaming a caption breaks these tests. Single
            // throws if two buttons share a caption.
            HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        /// <summary>
        /// Sets a parameter as the editor's property grid does.
        /// </summary>
        private static void Edit(Form dialog, string name, object value)
        {
            var profile = HostRun.Descendants(dialog).OfType<PropertyGrid>().Single().SelectedObject;
            // The name must match a property descriptor exactly; otherwise the indexer returns
            // null and this line throws.
            System.ComponentModel.TypeDescriptor.GetProperties(profile)[name].SetValue(profile, value);
        }

        [Fact]
        public void ZwCadInsertsCheckedStairDetailsAtThePickedPointAndRemembersTheNext()
        {
            var run = new HostRun("ZWCAD", new[] { "ZT-道路" });
            run.Type("BRIBEVO_ZW_STAIR");
            // The dialog is found by the end of its title, since hosts may put other text before
            // it.
            var dialog = Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text.EndsWith("智慧楼梯"));
            Press(dialog, "新增楼梯");
            // The point is queued before the press so it answers the insert's point prompt.
            run.Queue("5000,5000");
            Press(dialog, "批量插入详图");
            dialog.Close();

            var drawn = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("Polyline\t") || line.StartsWith("DBText\t") || line.StartsWith("Line\t")).ToList();
            Assert.NotEmpty(drawn);
            Assert.Contains(drawn, line => line.Contains("5000"));
        }

        [Fact]
        public void ZwCadKeepsAnUnreadableStairListWhenAStairIsAdded()
        {
            var run = new HostRun("ZWCAD", new[] { "ZT-道路" });
            // A list cut short, as a broken-off write leaves it.
            var items = Path.Combine(System.Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR"), "smartstair-items.json");
            Directory.CreateDirectory(Path.GetDirectoryName(items));
            // The JSON is cut off mid-object and cannot be parsed.
            File.WriteAllText(items, "[{\"StairNo\":\"LT-07\",\"FloorHeight\":3000");
            run.Type("BRIBEVO_ZW_STAIR");
            var dialog = Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text.EndsWith("智慧楼梯"));
            Press(dialog, "新增楼梯");
            dialog.Close();

            // Adding a stair must not overwrite the unreadable list without first keeping it as a
            // ".bak" copy.
            Assert.Contains("LT-07", File.ReadAllText(items + ".bak"));
        }

        private static Form OpenEditor(HostRun run, string command)
        {
            run.Type(command);
            return Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text.EndsWith("智慧楼梯剖面"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_STAIR")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_STAIR")]
        public void GeneratesTheStairFromTheEditedProfileAtThePickedPoint(string host, string command)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            var dialog = OpenEditor(run, command);
            // Both runs are 1500 high with 9 steps each: 1500 / 9 rounds to 167, giving 3000 in
            // all.
            Edit(dialog, "LeftRunHeight", 1500d);
            Edit(dialog, "RightRunHeight", 1500d);
            Edit(dialog, "LeftStepCount", 9);
            Edit(dialog, "RightStepCount", 9);
            run.Queue("5000,5000");
            Press(dialog, "生成详图");
            dialog.Close();

            // 18 risers of 167 make the 3000 floor height: the runs' and the total's dimensions.
            var dimensions = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("AlignedDimension\t")).ToList();
            Assert.Equal(2, dimensions.Count(line => line.EndsWith("text=167x9=1500")));
            Assert.Contains(dimensions, line => line.EndsWith("text=3000") && line.Contains("xline1=4800,5400"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_STAIR")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_STAIR")]
        public void TheProfileIsSavedReloadedResetAndExported(string host, string command)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            var dialog = OpenEditor(run, command);
            Edit(dialog, "LeftStepCount", 9);
            Press(dialog, "保存参数");
            dialog.Close();

            dialog = OpenEditor(run, command);
            // Reopening shows the saved 9, not the default 11.
            Assert.Equal(9, Value(dialog, "LeftStepCount"));
            var path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".txt");
            // The hook answers the save-file dialog that export opens and is removed afterwards.
            using (HostRun.WhenShown<Form>(form => form.Text == "Save As", form => SaveAs(form, path)))
            {
                Press(dialog, "导出参数");
            }

            // 9 left steps plus the default 11 on the right make 20 risers.
            Assert.Contains("踢面总数: 20", File.ReadAllText(path));
            Press(dialog, "恢复默认");
            // Reset brings the left run back to the default 11.
            Assert.Equal(11, Value(dialog, "LeftStepCount"));
            dialog.Close();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_STAIR")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_STAIR")]
        public void DrawsTheOpenSourceSectionAtThePickedPoint(string host, string command)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            var dialog = OpenEditor(run, command);
            run.Queue("2000,3000");
            Press(dialog, "开源剖面");
            Assert.Equal("已生成 1 个楼梯详图。", HostRun.TextOf(dialog, "statusLabel"));
            dialog.Close();

            // The floor and top level lines of the default 3300 section, from 400 left of the point.
            var drawn = File.ReadAllLines(run.Save());
            Assert.Contains(drawn, line => line.StartsWith("Line\t") && line.EndsWith("start=1600,3000,0\tend=8680,3000,0"));
            // The top level is 3000 + 3300 = 6300.
            Assert.Contains(drawn, line => line.StartsWith("Line\t") && line.EndsWith("start=1600,6300,0\tend=8680,6300,0"));
            Assert.Contains(drawn, line => line.StartsWith("DBText\t") && line.Contains("text=开源楼梯剖面"));
        }

        [Fact]
        public void EachLevelKeepsItsOwnParametersAndAZeroStepCountIsRaisedToOne()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路" });
            var dialog = OpenEditor(run, "BRIBEVO_STAIR");
            // Each level keeps its own values. Switching levels must neither carry 9 over to the
            // first level nor lose it on the second.
            HostRun.Choose(dialog, "levelComboBox", "二层");
            Edit(dialog, "LeftStepCount", 9);
            HostRun.Choose(dialog, "levelComboBox", "首层");
            Assert.Equal(11, Value(dialog, "LeftStepCount"));
            // A zero step count is stored as 1 (checked after reopening).
            Edit(dialog, "LeftStepCount", 0);
            HostRun.Choose(dialog, "levelComboBox", "二层");
            Assert.Equal(9, Value(dialog, "LeftStepCount"));
            Press(dialog, "保存参数");
            dialog.Close();

            // The saved profile reopens on the level last shown: 9 + 11 steps make 20 risers of 183.
            dialog = OpenEditor(run, "BRIBEVO_STAIR");
            // H = 20 x 183 = 3660.
            Assert.Contains("h=183 b=280 | 踢面=20 | H=3660mm", HostRun.TextOf(dialog, "statusLabel"));
            HostRun.Choose(dialog, "levelComboBox", "首层");
            Assert.Equal(1, Value(dialog, "LeftStepCount"));
            dialog.Close();
        }

        [Fact]
        public void ARunSetToZeroHeightMakesASingleRunStair()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路" });
            var dialog = OpenEditor(run, "BRIBEVO_STAIR");
            // A zero right-run height leaves only the left run.
            Edit(dialog, "RightRunHeight", 0d);
            Press(dialog, "保存参数");
            dialog.Close();

            // Only the left run of 11 risers of 150 is left: 1650 high.
            dialog = OpenEditor(run, "BRIBEVO_STAIR");
            Assert.Contains("单跑 | h=150 b=280 | 踢面=11 | H=1650mm", HostRun.TextOf(dialog, "statusLabel"));
            dialog.Close();
        }

        /// <summary>
        /// Answers the save-file dialog with the path, as a user types it.
        /// </summary>
        private static void SaveAs(Form fileDialog, string path)
        {
            // The file name box is the editable ComboBox of exactly that type; the type check
            // leaves out subclasses.
            HostRun.Descendants(fileDialog).OfType<ComboBox>().Single(combo => combo.GetType() == typeof(ComboBox) && combo.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            HostRun.Descendants(fileDialog).OfType<Button>().Single(button => button.Text == "Save").PerformClick();
        }

        private static object Value(Form dialog, string name)
        {
            var profile = HostRun.Descendants(dialog).OfType<PropertyGrid>().Single().SelectedObject;
            // Read through the same descriptor the edits go through.
            return System.ComponentModel.TypeDescriptor.GetProperties(profile)[name].GetValue(profile);
        }

    }
}
