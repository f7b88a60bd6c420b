/*
 * Exercises the general-plan commands end to end inside a HostRun. Some tests seed the drawing
 * through a callback that adds layers and entities and records their handles by name. They then
 * type commands and pass those handles as the answers to pick prompts, while WhenShown handlers
 * fill in and confirm dialogs as they appear. Results are read from the command output, from grids
 * in forms opened afterwards, or from the exported summary file. Marks registered by one command
 * are read by later commands in the same run: the indicators, the mark summary, the fire-spacing
 * review and the retreat review.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.GeneralPlan;
using Bribevo.Core.Ui;
using Xunit;

namespace Bribevo.Tests
{
    public class GeneralPlanJobTests
    {
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void HubOpensAndNewMarkSwitchesToTheChosenStandardLayer(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            run.Type(prefix + "REVIEW");
            // The hub is found by its type, and its title is compared exactly.
            var hub = HostRun.OpenForm<SmartGeneralPlanDialogBase>();
            Assert.Equal("示例工作室 - 智慧总图", hub.Text);
            hub.Close();

            run.Type(prefix + "ZT_BUILD_MARK");
            var panel = HostRun.OpenForm<SmartGeneralPlanNewMarkDialog>();
            var layers = (ListBox)panel.Controls.Find("layerListBox", true).Single();
            // IndexOf returns -1 when the layer is not listed, which clears the selection and
            // leaves the output assertion to fail.
            layers.SelectedIndex = layers.Items.Cast<object>().Select(item => item.ToString()).ToList().IndexOf("ZT-甲类厂房");
            panel.Close();

            Assert.Contains("新建总图标记当前图层已切换到: ZT-甲类厂房", run.Output);
        }

        [Fact]
        public void LayerCheckReportsTheStandardLayersAndTheLispRouteReportsItsMissingScript()
        {
            // The two seeded layers account for the counts of 1 used standard layer and 1
            // non-standard used layer asserted below.
            var run = new HostRun("AutoCAD", new[] { "ZT-道路", "杂项" });
            run.Type("BRIBEVO_LAYER_CHECK");
            // Open forms whose title contains 总图 are closed before the next command. ToList copies
            // the list first because closing a form changes OpenForms during the loop.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Visible && form.Text.Contains("总图")).ToList())
            {
                form.Close();
            }

            run.Type("BRIBEVO_SETTING");
            Assert.Contains("- 已用标准图层: 1", run.Output);
            Assert.Contains("- 非标准已用层: 1", run.Output);
            Assert.Contains("总图设置 未配置 LISP 路径。", run.Output);
        }
    

        [Fact]
        public void MarkingAnExistingBuildingStoresItsEntryAndTheIndicatorsTakeItsOutlineArea()
        {
            // The seed callback receives the layer table, the model space and a handle map. It
            // draws a closed 20000 by 20000 rectangle... correction: a closed rectangle 20000 wide
            // and 10000 high on ZT-建筑, with the name text inside it at (8000, 5000).
            var run = new HostRun("ZWCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-建筑" });
                var outline = new Polyline { Closed = true, Layer = "ZT-建筑" };
                outline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                outline.AddVertexAt(1, new Point2d(20000, 0), 0, 0, 0);
                outline.AddVertexAt(2, new Point2d(20000, 10000), 0, 0, 0);
                outline.AddVertexAt(3, new Point2d(0, 10000), 0, 0, 0);
                handles["outline"] = space.AppendEntity(outline).Handle.ToString();
                handles["name"] = space.AppendEntity(new DBText { TextString = "1#办公楼", Position = new Point3d(8000, 5000, 0), Height = 500 }).Handle.ToString();
            });

            // ESC as the first answer cancels the pick, and the cancel message confirms it before
            // the real marking run.
            run.Type("BRIBEVO_ZW_ZT_BUILD_MARK_EXISTING", "ESC");
            Assert.Contains("现状转标记已取消。", run.Output);

            // The using block scopes the dialog handler to the one command typed inside it.
            using (HostRun.WhenShown<SmartGeneralPlanBuildingEntryDialog>(dialog =>
            {
                // The NumericUpDown controls are picked by position. Index 0 sets 3 total floors,
                // and indexes 2 and 3 set the standard range 2 to 3, as the saved-entry line
                // shows. Index 1 keeps its default.
                var numbers = HostRun.Descendants(dialog).OfType<NumericUpDown>().ToList();
                numbers[0].Value = 3;
                numbers[2].Value = 2;
                numbers[3].Value = 3;
                // The second ComboBox is the one whose choice shows up as 防火类别. The first item
                // starting with 丙 is picked.
                var fireCategory = HostRun.Descendants(dialog).OfType<ComboBox>().ElementAt(1);
                fireCategory.SelectedItem = fireCategory.Items.Cast<object>().First(item => item.ToString().StartsWith("丙"));
                HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == "确定").PerformClick();
            }))
            {
                // The two handles answer the outline pick and then the name pick.
                run.Type("BRIBEVO_ZW_ZT_BUILD_MARK_EXISTING", run.Handles["outline"], run.Handles["name"]);
            }

            Assert.Contains("建筑物录入已保存: 1#办公楼 | 总层数: 3 | 标准层: 2-3", run.Output);
            Assert.Contains("防火类别: 丙", run.Output);
            Assert.Contains("已登记现状标记: 1#办公楼 | 图层: ZT-建筑", run.Output);

            run.Type("BRIBEVO_ZW_INDEX");
            var indicators = HostRun.OpenForm<SmartGeneralPlanEconomicIndicatorDialog>();
            var rows = ((IEnumerable<GeneralPlanEconomicIndicatorItem>)HostRun.Descendants(indicators).OfType<DataGridView>().Single().DataSource).ToList();
            indicators.Close();
            var building = rows.First(row => row.BuildingName == "1#办公楼");
            // The area is in drawing units squared: 20000 × 10000 = 200000000. Three floors make
            // the total three times that, 600000000.
            Assert.Equal(20000d * 10000d, building.OccupiedArea);
            Assert.Equal(3 * building.OccupiedArea, building.TotalBuildingArea);
        }

        [Fact]
        public void LoweringTheFloorCountInTheMarkSummaryCountsNoStandardFloorsAboveTheTop()
        {
            // This outline is 100 by 10, so each floor has an area of 1000.
            var run = new HostRun("ZWCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-建筑" });
                var outline = new Polyline { Closed = true, Layer = "ZT-建筑" };
                outline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                outline.AddVertexAt(1, new Point2d(100, 0), 0, 0, 0);
                outline.AddVertexAt(2, new Point2d(100, 10), 0, 0, 0);
                outline.AddVertexAt(3, new Point2d(0, 10), 0, 0, 0);
                handles["outline"] = space.AppendEntity(outline).Handle.ToString();
                handles["name"] = space.AppendEntity(new DBText { TextString = "1#办公楼", Position = new Point3d(40, 5, 0), Height = 2 }).Handle.ToString();
            });
            using (HostRun.WhenShown<SmartGeneralPlanBuildingEntryDialog>(dialog =>
            {
                var numbers = HostRun.Descendants(dialog).OfType<NumericUpDown>().ToList();
                // The entry stores 8 floors with standard floors 2 to 8.
                numbers[0].Value = 8;
                numbers[2].Value = 2;
                numbers[3].Value = 8;
                HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == "确定").PerformClick();
            }))
            {
                run.Type("BRIBEVO_ZW_ZT_BUILD_MARK_EXISTING", run.Handles["outline"], run.Handles["name"]);
            }

            // The stored standard range stays 2-8 while the building now has 5 floors.
            run.Type("BRIBEVO_ZW_ZT_BUILD_MARK_SUMMARY");
            var summary = HostRun.OpenForm<SmartGeneralPlanMarkSummaryDialog>();
            ((DataGridView)summary.Controls.Find("itemsGrid", true).Single()).Rows[0].Cells[3].Value = 5;
            HostRun.Click(summary, "confirmButton");
            summary.Close();

            run.Type("BRIBEVO_ZW_INDEX");
            var indicators = HostRun.OpenForm<SmartGeneralPlanEconomicIndicatorDialog>();
            var rows = ((IEnumerable<GeneralPlanEconomicIndicatorItem>)HostRun.Descendants(indicators).OfType<DataGridView>().Single().DataSource).ToList();
            indicators.Close();
            var building = rows.First(row => row.BuildingName == "1#办公楼");
            Assert.Equal(5, building.FloorCount);
            Assert.Equal(1000d, building.StandardFloorArea);
            // Five floors of 1000 each give 5000. If standard floors up to the stored top of 8
            // were still counted, the total would be 8000.
            Assert.Equal(5000d, building.TotalBuildingArea);
        }
    

        [Fact]
        public void AnAreaTypedDigitByDigitIntoTheIndicatorGridIsKeptAndSummed()
        {
            // The dialog is built directly with two no-op callbacks and one row, so no host run or
            // stored marks are involved.
            var indicators = new SmartGeneralPlanEconomicIndicatorDialog(_ => { }, _ => { });
            indicators.LoadItems(new[] { new GeneralPlanEconomicIndicatorItem { BuildingName = "1#办公楼", FirstFloorArea = 1000 } });
            indicators.Show();
            var grid = HostRun.Descendants(indicators).OfType<DataGridView>().Single();
            // Column 9 is the cell that the MachineRoomArea assertion reads back.
            grid.CurrentCell = grid.Rows[0].Cells[9];
            grid.BeginEdit(true);
            // Setting the editor text to 1 and then 12 mimics typing one digit at a time. The test
            // checks that the final 12 is kept rather than only the first keystroke.
            grid.EditingControl.Text = "1";
            grid.EditingControl.Text = "12";
            grid.EndEdit();
            // DoEvents lets the grid handle the committed edit before the data source is read.
            Application.DoEvents();
            var rows = ((IEnumerable<GeneralPlanEconomicIndicatorItem>)grid.DataSource).ToList();
            indicators.Close();

            Assert.Equal(12d, rows[0].MachineRoomArea);
            // The summary row adds the 1000 first-floor area and the 12 machine-room area, giving
            // 1012.
            Assert.Equal(1012d, rows.Single(row => row.IsSummaryRow).TotalBuildingArea);
        }

        [Fact]
        public void MarkingTakesTheNameFromABlocksAttributeNotItsDefault()
        {
            var run = new HostRun("AutoCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-建筑" });
                var outline = new Polyline { Closed = true, Layer = "ZT-建筑" };
                outline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                outline.AddVertexAt(1, new Point2d(20000, 0), 0, 0, 0);
                outline.AddVertexAt(2, new Point2d(20000, 10000), 0, 0, 0);
                outline.AddVertexAt(3, new Point2d(0, 10000), 0, 0, 0);
                handles["outline"] = space.AppendEntity(outline).Handle.ToString();

                // A name block: its attribute's default is 名称, the reference's value 1#办公楼.
                var blocks = (BlockTable)space.Database.TransactionManager.TopTransaction.GetObject(space.Database.BlockTableId, OpenMode.ForWrite);
                var block = new BlockTableRecord { Name = "建筑名称" };
                var blockId = blocks.Add(block);
                block.AppendEntity(new AttributeDefinition { TextString = "名称", Height = 500 });
                // The reference is added to the model space before its attribute reference is
                // appended.
                var name = new BlockReference(new Point3d(8000, 5000, 0), blockId);
                handles["name"] = space.AppendEntity(name).Handle.ToString();
                name.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "NAME", TextString = "1#办公楼", Position = new Point3d(8000, 5000, 0), Height = 500 });
            });

            // Confirming the entry dialog without edits keeps the name taken from the pick.
            using (HostRun.WhenShown<SmartGeneralPlanBuildingEntryDialog>(dialog => HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == "确定").PerformClick()))
            {
                run.Type("BRIBEVO_ZT_BUILD_MARK_EXISTING", run.Handles["outline"], run.Handles["name"]);
            }

            // The expected name is the attribute's value on the reference, not the definition's
            // default 名称.
            Assert.Contains("已登记现状标记: 1#办公楼 | 图层: ZT-建筑", run.Output);
        }

        [Fact]
        public void FireSpacingReportsTheMarkedPairThatStandsTooClose()
        {
            var run = new HostRun("AutoCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-丙类厂房" });
                // Both outlines are 20000 by 10000, with left edges at 0 and 26000. Their facing
                // edges at x = 20000 and x = 26000 leave a gap of 6000 units, which the checklist
                // shows as 6.
                foreach (var (name, left) in new[] { ("1#厂房", 0d), ("2#厂房", 26000d) })
                {
                    var outline = new Polyline { Closed = true, Layer = "ZT-丙类厂房" };
                    outline.AddVertexAt(0, new Point2d(left, 0), 0, 0, 0);
                    outline.AddVertexAt(1, new Point2d(left + 20000, 0), 0, 0, 0);
                    outline.AddVertexAt(2, new Point2d(left + 20000, 10000), 0, 0, 0);
                    outline.AddVertexAt(3, new Point2d(left, 10000), 0, 0, 0);
                    handles[name] = space.AppendEntity(outline).Handle.ToString();
                    handles[name + "文字"] = space.AppendEntity(new DBText { TextString = name, Position = new Point3d(left + 8000, 5000, 0), Height = 500 }).Handle.ToString();
                }
            });

            // Each building gets its own WhenShown scope, so the entry dialog of each marking
            // command is confirmed with its defaults.
            foreach (var name in new[] { "1#厂房", "2#厂房" })
            {
                using (HostRun.WhenShown<SmartGeneralPlanBuildingEntryDialog>(dialog => HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == "确定").PerformClick()))
                {
                    run.Type("BRIBEVO_ZT_BUILD_MARK_EXISTING", run.Handles[name], run.Handles[name + "文字"]);
                }
            }

            using (HostRun.WhenShown<SmartGeneralPlanDistanceReviewDialog>(dialog =>
            {
                // The first entry of the first CheckedListBox is checked before the check is
                // started.
                HostRun.Descendants(dialog).OfType<CheckedListBox>().First().SetItemChecked(0, true);
                HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == "开始核查").PerformClick();
            }))
            {
                run.Type("BRIBEVO_FIRE");
            }

            Assert.Contains("- 当前识别对象: 建筑 2 个", run.Output);
            Assert.Contains("- 防火间距违规: 1 条", run.Output);
            var checklist = HostRun.OpenForm<SmartGeneralPlanFireChecklistDialog>();
            var rows = HostRun.Descendants(checklist).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>()
                .Select(row => string.Join("|", row.Cells.Cast<DataGridViewCell>().Select(cell => cell.FormattedValue))).ToList();
            checklist.Close();
            // Exactly one row is expected: sequence 1, the pair, 6 measured and 10 required. The
            // cells after the required value are not checked.
            Assert.StartsWith("1|1#厂房|2#厂房|6|10|", Assert.Single(rows));
        }

        [Fact]
        public void RetreatMeasuresBuildingsInsideTheBoundaryToItsOutline()
        {
            var run = new HostRun("GstarCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-用地红线" });
                layers.Add(new LayerTableRecord { Name = "ZT-建筑主体" });
                // A 100 m × 80 m boundary; the buildings stand 10 m, 20 m and 4 m inside it.
                foreach (var (name, layer, left, bottom, right, top) in new[]
                {
                    ("用地红线", "ZT-用地红线", 0d, 0d, 100000d, 80000d),
                    ("1#办公楼", "ZT-建筑主体", 10000d, 10000d, 30000d, 20000d),
                    ("2#仓库", "ZT-建筑主体", 40000d, 20000d, 60000d, 40000d),
                    ("3#车间", "ZT-建筑主体", 70000d, 50000d, 96000d, 76000d)
                })
                {
                    var outline = new Polyline { Closed = true, Layer = layer };
                    outline.AddVertexAt(0, new Point2d(left, bottom), 0, 0, 0);
                    outline.AddVertexAt(1, new Point2d(right, bottom), 0, 0, 0);
                    outline.AddVertexAt(2, new Point2d(right, top), 0, 0, 0);
                    outline.AddVertexAt(3, new Point2d(left, top), 0, 0, 0);
                    handles[name] = space.AppendEntity(outline).Handle.ToString();
                    handles[name + "文字"] = space.AppendEntity(new DBText { TextString = name, Layer = layer, Position = new Point3d(left + 2000, bottom + 2000, 0), Height = 500 }).Handle.ToString();
                }
            });

            // The red line is registered through the same mark command as the buildings, with its
            // own label text.
            foreach (var name in new[] { "用地红线", "1#办公楼", "2#仓库", "3#车间" })
            {
                using (HostRun.WhenShown<SmartGeneralPlanBuildingEntryDialog>(dialog => HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == "确定").PerformClick()))
                {
                    run.Type("BRIBEVO_GCAD_ZT_BUILD_MARK_EXISTING", run.Handles[name], run.Handles[name + "文字"]);
                }
            }

            // The smallest gaps are 10 m for 1#, 20 m for 2# and 4 m for 3# (at its right and top
            // edges). Only 3# falls below the 5 m in the expected report line, which gives the
            // single violation.
            run.Type("BRIBEVO_GCAD_RETREAT", "BRIBEVO_GCAD_ZT_EXPORT_SUMMARY");
            Assert.Contains("- 违规问题: 1 条", run.Output);
            // The export line's prefix 智慧总图汇总已导出: plus a space is 11 characters. Substring(11)
            // leaves the path, and Trim drops a trailing \r.
            var report = File.ReadAllText(run.Output.Split('\n').Last(line => line.StartsWith("智慧总图汇总已导出: ")).Substring(11).Trim());
            Assert.Contains("Retreat | RETREAT-BUILD-REDLINE | Warning | 3#车间 | 3#车间 ↔ 用地红线 | 4/5m", report);
        }
    }
}
