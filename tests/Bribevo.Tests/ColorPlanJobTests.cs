/*
 * Drives the colour-plan panel end to end inside a scripted CAD host session. Each test builds a
 * drawing through HostRun, types the panel's command, finds the dialog among the open forms and
 * clicks its buttons by their caption text. It reads results back from several places: the log
 * text box, the parcel and layer grids, the settings XML the panel writes into the runtime-data
 * folder HostRun sets for the run, the saved drawing, or the bytes of the PSD file whose path the
 * log reports. The helpers share no state, and every test closes the dialog it opened.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Bribevo.Tests
{
    public class ColorPlanJobTests
    {
        /// <summary>
        /// Descendants walks the whole control tree, not just direct children. Single throws when
        /// no button or more than one button carries the caption, so a renamed or duplicated
        /// caption fails the test here instead of clicking an unintended button.
        /// </summary>
        private static void Press(Form dialog, string text)
        {
            HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        private static Polyline Box(double left, double bottom, double width, double height, string layer)
        {
            // One corner is cut, so no parcel reads as a sheet frame.
            var outline = new Polyline { Closed = true, Layer = layer };
            outline.AddVertexAt(0, new Point2d(left, bottom), 0, 0, 0);
            outline.AddVertexAt(1, new Point2d(left + width, bottom), 0, 0, 0);
            // The chamfer replaces the top-right corner. For Box(0, 0, 61000, 31000) the right
            // edge stops at y 30000 and the next vertex is (60000, 31000), giving five vertices.
            // Width and height need to exceed 1000 for the cut to stay inside the box.
            outline.AddVertexAt(2, new Point2d(left + width, bottom + height - 1000), 0, 0, 0);
            outline.AddVertexAt(3, new Point2d(left + width - 1000, bottom + height), 0, 0, 0);
            outline.AddVertexAt(4, new Point2d(left, bottom + height), 0, 0, 0);
            return outline;
        }

        /// <summary>
        /// A road area with a building standing in it, a green area and a second building, each on
        /// its standard layer; the whole spans an A1 sheet at 1:100, so the range outline drawn
        /// around it must not be taken for a sheet frame or a parcel.
        /// </summary>
        private static HostRun SitePlan()
        {
            return new HostRun("AutoCAD", (layers, space, handles) =>
            {
                // The layer records are added in the same transaction as the boxes that name them.
                foreach (var name in new[] { "ZT-道路", "ZT-绿地", "ZT-建筑" })
                {
                    layers.Add(new LayerTableRecord { Name = name });
                }

                // The road spans x 0–61000 and y 0–31000. The first building (x 10000–27000, y
                // 5000–18000) lies wholly inside it. The green box starts 100 units to the road's
                // right, and the second building sits above both. The overall extent is x 0–84100
                // by y 0–59400.
                space.AppendEntity(Box(0, 0, 61000, 31000, "ZT-道路"));
                space.AppendEntity(Box(10000, 5000, 17000, 13000, "ZT-建筑"));
                space.AppendEntity(Box(61100, 0, 23000, 29000, "ZT-绿地"));
                space.AppendEntity(Box(35000, 48400, 19000, 11000, "ZT-建筑"));
            });
        }

        private static Form OpenPanel(HostRun run)
        {
            run.Type("BRIBEVO_COLORPLAN");
            // Last picks the newest visible form whose caption ends with the panel title, and it
            // throws if the command opened none.
            return Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text.EndsWith("智慧彩平"));
        }

        /// <summary>
        /// Recognises the parcels on the results tab and counts those on the road layer.
        /// </summary>
        private static int RecognisedRoads(Form dialog)
        {
            // Cell 6 of a parcel row holds the layer name; the first test pairs it with cell 3,
            // the parcel type.
            HostRun.Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 2;
            Press(dialog, "识别预览");
            return HostRun.Descendants(dialog).OfType<DataGridView>().Single(grid => grid.Name == "parcelsGrid").Rows.Cast<DataGridViewRow>()
                .Count(row => (string)row.Cells[6].Value == "ZT-道路");
        }

        private static void Set(object target, string name, object value)
        {
            // Goes through the same property descriptors the PropertyGrid uses, so the value must
            // match the property's type. That is why canvas sizes are passed as decimals such as
            // 400m. An unknown name makes the indexer return null, and the call then throws.
            TypeDescriptor.GetProperties(target)[name].SetValue(target, value);
        }

        private static int ReadInt(byte[] bytes, int offset, int size)
        {
            // Folds the bytes big-endian, the byte order PSD headers use. For example, 00 00 01 2C
            // gives ((0 << 8 | 0) << 8 | 1) << 8 | 0x2C = 300. Four bytes with the top bit set
            // come out negative.
            return Enumerable.Range(offset, size).Aggregate(0, (value, index) => (value << 8) | bytes[index]);
        }

        [Fact]
        public void RecognisesTheParcelsAndWritesTheLayeredPsd()
        {
            var run = SitePlan();
            var dialog = OpenPanel(run);
            // SelectedObject is the settings instance the panel reads. The values set on it apply
            // to the generation run later in this test.
            var settings = ((PropertyGrid)HostRun.Descendants(dialog).Single(control => control.Name == "settingsGrid")).SelectedObject;
            Set(settings, "CanvasWidthPixels", 400m);
            Set(settings, "CanvasHeightPixels", 300m);
            Set(settings, "RandomVegetationEnabled", false);
            // The pre-check runs before flattening. The log must later report four flattened
            // entities, one per box.
            Press(dialog, "图纸预检");
            Press(dialog, "一键压平");
            var tabs = HostRun.Descendants(dialog).OfType<TabControl>().Single();
            tabs.SelectedIndex = 2;
            Press(dialog, "识别预览");
            // Each row becomes "layer:type" and the list is sorted, so the assertion does not
            // depend on grid row order. The two buildings produce two equal entries.
            var parcels = HostRun.Descendants(dialog).OfType<DataGridView>().Single(grid => grid.Name == "parcelsGrid").Rows.Cast<DataGridViewRow>()
                .Select(row => row.Cells[6].Value + ":" + row.Cells[3].Value)
                .OrderBy(text => text)
                .ToList();
            Press(dialog, "生成彩平");
            var log = HostRun.TextOf(dialog, "logTextBox");
            dialog.Close();

            Assert.Contains("预检完成，未发现明显问题。", log);
            Assert.Contains("压平完成，已处理 4 个图元。", log);
            Assert.Equal(new[] { "ZT-建筑:建筑", "ZT-建筑:建筑", "ZT-绿地:绿化", "ZT-道路:道路" }, parcels);

            // The building standing in the road is cut out of it as a hole.
            var saved = System.Xml.Linq.XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR"), "smart-color-plan.xml"));
            // Buildings are filtered out before keying by layer name, because both sit on ZT-建筑
            // and ToDictionary throws on a duplicate key.
            var holes = saved.Descendants("PlotPolygon").Where(polygon => (string)polygon.Element("PlotType") != "建筑").ToDictionary(polygon => (string)polygon.Element("LayerName"), polygon => polygon.Element("Holes").Elements("PlotRing").Count());
            // The road gets exactly one hole, the first building lying inside it. The second
            // building is outside the road, and the green box only borders it.
            Assert.Equal(1, holes["ZT-道路"]);
            Assert.Equal(0, holes["ZT-绿地"]);

            // The merged PSD is the canvas asked for, with a layer each for road, green, the
            // buildings' shadow and the buildings.
            var psdPath = log.Split('\n').Select(line => line.Trim()).Single(line => line.Contains("合并 PSD: ")).Split(new[] { "合并 PSD: " }, StringSplitOptions.None)[1];
            var psd = File.ReadAllBytes(psdPath);
            Assert.Equal("8BPS", System.Text.Encoding.ASCII.GetString(psd, 0, 4));
            // Height sits at offset 14 and width at 18, so 300 is read before 400. Offset 42 holds
            // the layer count when the colour-mode and image-resource sections are empty. That
            // offset is made up of the 26 header bytes, two zero 4-byte section lengths, then the
            // layer-and-mask length and the layer-info length. The count is a signed 16-bit value.
            Assert.Equal(300, ReadInt(psd, 14, 4));
            Assert.Equal(400, ReadInt(psd, 18, 4));
            Assert.Equal(4, (short)ReadInt(psd, 42, 2));
            Assert.Contains("导出图层数: 4", log);

            // The buildings are filled and cover their shadow: the merged image, whose red, green
            // and blue planes close the file, shows the building colour.
            var plane = 400 * 300;
            var red = psd.Length - 4 * plane;
            Assert.Contains(Enumerable.Range(0, plane), pixel => psd[red + pixel] == 0xD9 && psd[red + plane + pixel] == 0xB0 && psd[red + 2 * plane + pixel] == 0x8C);
        }

        [Fact]
        public void FlatteningKeepsABlocksLineThatModelSpaceRepeats()
        {
            var run = new HostRun("AutoCAD", (layers, space, handles) =>
            {
                // The block holds a line identical to one in model space. Flattening must not drop
                // the model-space line as a repeat of the block's content.
                var block = new BlockTableRecord { Name = "门" };
                ((BlockTable)space.Database.BlockTableId.GetObject(OpenMode.ForWrite)).Add(block);
                block.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(900, 0, 0)));
                space.AppendEntity(new Line(new Point3d(0, 0, 0), new Point3d(900, 0, 0)));
            });
            var dialog = OpenPanel(run);
            Press(dialog, "一键压平");
            dialog.Close();

            // Counts saved-file lines that begin with the entity type "Line" and a tab. Two means
            // both copies are still there.
            Assert.Equal(2, File.ReadAllLines(run.Save()).Count(line => line.StartsWith("Line\t")));
        }

        [Fact]
        public void FlatteningLeavesALockedLayerAlone()
        {
            var run = new HostRun("AutoCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-道路", IsLocked = true });
                layers.Add(new LayerTableRecord { Name = "ZT-绿地" });
                space.AppendEntity(Box(0, 0, 61000, 31000, "ZT-道路"));
                space.AppendEntity(Box(61100, 0, 23000, 29000, "ZT-绿地"));
            });
            var dialog = OpenPanel(run);
            Press(dialog, "一键压平");
            var log = HostRun.TextOf(dialog, "logTextBox");
            dialog.Close();

            // Two boxes are drawn but only one is processed: the box on the locked road layer is
            // not touched. Recognition, by contrast, still sees a locked layer, as a later test
            // checks.
            Assert.Contains("压平完成，已处理 1 个图元。", log);
        }

        [Fact]
        public void FlatteningTakesAPolylineWithAnArc()
        {
            var run = new HostRun("AutoCAD", (layers, space, handles) =>
            {
                var outline = new Polyline { Closed = true };
                outline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                // Bulge 1 makes the segment from (20000, 0) to (20000, 10000) a half circle, since
                // tan(180° / 4) = 1. The polyline must still count as one flattened entity.
                outline.AddVertexAt(1, new Point2d(20000, 0), 1, 0, 0);
                outline.AddVertexAt(2, new Point2d(20000, 10000), 0, 0, 0);
                space.AppendEntity(outline);
            });
            var dialog = OpenPanel(run);
            Press(dialog, "一键压平");
            var log = HostRun.TextOf(dialog, "logTextBox");
            dialog.Close();

            Assert.Contains("压平完成，已处理 1 个图元。", log);
        }

        [Fact]
        public void AnExcludedParcelStaysExcludedWhenGenerating()
        {
            var run = SitePlan();
            var dialog = OpenPanel(run);
            var settings = ((PropertyGrid)HostRun.Descendants(dialog).Single(control => control.Name == "settingsGrid")).SelectedObject;
            Set(settings, "CanvasWidthPixels", 400m);
            Set(settings, "CanvasHeightPixels", 300m);
            Set(settings, "RandomVegetationEnabled", false);
            HostRun.Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 2;
            Press(dialog, "识别预览");
            var grid = HostRun.Descendants(dialog).OfType<DataGridView>().Single(control => control.Name == "parcelsGrid");
            // Selection is cleared first so that the exclude button acts on the green row alone.
            grid.ClearSelection();
            grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[6].Value == "ZT-绿地").Selected = true;
            Press(dialog, "排除渲染");
            Press(dialog, "生成彩平");
            var green = grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[6].Value == "ZT-绿地");
            // Read after generating, to show that generation keeps the exclusion instead of
            // resetting the row.
            var renderState = (string)green.Cells[4].Value;
            dialog.Close();

            Assert.Equal("已排除渲染", renderState);
            var saved = System.Xml.Linq.XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR"), "smart-color-plan.xml"));
            Assert.Equal("忽略", (string)saved.Descendants("PlotPolygon").Single(polygon => (string)polygon.Element("LayerName") == "ZT-绿地").Element("PlotType"));
        }

        [Fact]
        public void AnOpenRoadOutlineEndingAtItsStartIsOneParcel()
        {
            var run = new HostRun("AutoCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-道路" });
                var outline = Box(0, 0, 61000, 31000, "ZT-道路");
                outline.Closed = false;
                // Index 5 appends after the chamfered box's five vertices, so the open outline
                // ends at (0, 0.5), half a unit from its start. Recognition must still yield
                // exactly one road.
                outline.AddVertexAt(5, new Point2d(0, 0.5), 0, 0, 0);
                space.AppendEntity(outline);
            });
            var dialog = OpenPanel(run);
            var roads = RecognisedRoads(dialog);
            dialog.Close();

            Assert.Equal(1, roads);
        }

        [Fact]
        public void APickedPolylineBoundsTheRecognition()
        {
            var run = new HostRun("AutoCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-道路" });
                space.AppendEntity(Box(0, 0, 61000, 31000, "ZT-道路"));
                // The range outline lies 1000 units outside the road on every side and sits on
                // layer 0. It bounds recognition without counting as a road itself.
                handles["range"] = space.AppendEntity(Box(-1000, -1000, 63000, 33000, "0")).Handle.ToString();
            });
            var dialog = OpenPanel(run);
            Set(((PropertyGrid)HostRun.Descendants(dialog).Single(control => control.Name == "settingsGrid")).SelectedObject, "ExportRangeMode", "拾取闭合多段线（红线边界）");
            // Queued rather than typed, so the handle waits until the recognition button's pick
            // prompt asks for it.
            run.Queue(run.Handles["range"]);
            var roads = RecognisedRoads(dialog);
            dialog.Close();

            Assert.Equal(1, roads);
        }

        [Fact]
        public void TheGlobalRangeLeavesOutAnEarlierRangePreview()
        {
            var run = SitePlan();
            var dialog = OpenPanel(run);
            var grid = (PropertyGrid)HostRun.Descendants(dialog).Single(control => control.Name == "settingsGrid");
            HostRun.Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 2;
            Set(grid.SelectedObject, "ExportRangeMode", "鼠标手动框选矩形范围");
            // The two corners answer the window prompts of the first preview.
            run.Queue("-10000,-10000", "200000,100000");
            Press(dialog, "识别预览");
            Set(grid.SelectedObject, "ExportRangeMode", "整张图纸全局范围");
            Press(dialog, "识别预览");
            dialog.Close();

            var saved = System.Xml.Linq.XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR"), "smart-color-plan.xml"));
            // The global extent's largest X is the green box's right edge, 61100 + 23000 = 84100,
            // not the earlier window's 200000. This shows the stored boundary was recomputed.
            Assert.Equal(84100d, saved.Descendants("ExportBoundaryPoints").Single().Elements().Max(point => (double)point.Element("X")));
        }

        [Fact]
        public void ARoadOnALockedLayerIsRecognised()
        {
            var run = new HostRun("AutoCAD", (layers, space, handles) =>
            {
                layers.Add(new LayerTableRecord { Name = "ZT-道路", IsLocked = true });
                space.AppendEntity(Box(0, 0, 61000, 31000, "ZT-道路"));
            });
            var dialog = OpenPanel(run);
            var roads = RecognisedRoads(dialog);
            dialog.Close();

            Assert.Equal(1, roads);
        }

        [Fact]
        public void KeywordMatchClassifiesTheLayersByName()
        {
            var run = SitePlan();
            var dialog = OpenPanel(run);
            HostRun.Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 1;
            Press(dialog, "关键字匹配");
            // GroupBy keeps the first row per layer name, so a repeated name cannot make
            // ToDictionary throw. The names checked below, except ZT-绿地, are not drawn by
            // SitePlan, yet the grid must list them.
            var mapping = HostRun.Descendants(dialog).OfType<DataGridView>().Single(grid => grid.Name == "layersGrid").Rows.Cast<DataGridViewRow>()
                .GroupBy(row => (string)row.Cells[0].Value)
                .ToDictionary(group => group.Key, group => (string)group.First().Cells[1].Value);
            dialog.Close();

            Assert.Equal("绿化", mapping["ZT-绿地"]);
            // This name also contains 道路, the text of the road type, but it must map to the
            // centre-line type.
            Assert.Equal("道路中心线", mapping["ZT-主要道路中心线"]);
            Assert.Equal("道路", mapping["ZT-厂区主要道路"]);
            Assert.Equal("建筑", mapping["ZT-公共建筑"]);
            Assert.Equal("忽略", mapping["ZT-用地红线"]);
        }

        [Fact]
        public void TheSettingsDialogsSaveToTheSettingsFile()
        {
            var run = SitePlan();
            var dialog = OpenPanel(run);
            Press(dialog, "植被设置");
            var vegetation = Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text == "植被参数设置");
            // The first NumericUpDown becomes TreeLargeRatioPercent, and the first CheckBox
            // becomes the random-start-offset flag, as the file assertions below confirm.
            HostRun.Descendants(vegetation).OfType<NumericUpDown>().First().Value = 60m;
            Press(vegetation, "确定");
            Press(dialog, "纹理设置");
            var texture = Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text == "纹理参数设置");
            HostRun.Descendants(texture).OfType<CheckBox>().First().Checked = false;
            Press(texture, "确定");
            dialog.Close();

            var saved = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR"), "smart-color-plan.xml"));
            Assert.Contains("<TreeLargeRatioPercent>60</TreeLargeRatioPercent>", saved);
            Assert.Contains("<SingleParcelTextureRandomStartOffsetEnabled>false</SingleParcelTextureRandomStartOffsetEnabled>", saved);

            // The panel opened again shows them.
            dialog = OpenPanel(run);
            var settings = ((PropertyGrid)HostRun.Descendants(dialog).Single(control => control.Name == "settingsGrid")).SelectedObject;
            Assert.Equal(60m, TypeDescriptor.GetProperties(settings)["TreeLargeRatioPercent"].GetValue(settings));
            dialog.Close();
        }

        [Fact]
        public void GeneratingWithNothingRecognisedReportsIt()
        {
            // One layer and no entities at all, so the global range has nothing to span.
            var run = new HostRun("AutoCAD", new string[0], "ZT-道路");
            var dialog = OpenPanel(run);
            HostRun.Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 2;
            Press(dialog, "生成彩平");
            var log = HostRun.TextOf(dialog, "logTextBox");
            dialog.Close();
            Assert.Contains("当前图纸没有可用于全局范围的图元。", log);
        }
    }
}
