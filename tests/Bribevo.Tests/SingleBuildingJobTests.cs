using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using AiProvider;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Bribevo.Tests
{
    public class SingleBuildingJobTests
    {
        private static void Press(Form dialog, string text)
        {
            // Finds the button by its caption. Single fails the test if the caption is missing or
            // used twice.
            HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        private static T Named<T>(Form dialog, string name)
            where T : Control
        {
            return (T)HostRun.Descendants(dialog).Single(control => control.Name == name);
        }

        private static Polyline Box(double left, double width, string layer)
        {
            // A closed rectangle 5000 high, from x = left to x = left + width.
            var outline = new Polyline { Closed = true, Layer = layer };
            outline.AddVertexAt(0, new Point2d(left, 0), 0, 0, 0);
            outline.AddVertexAt(1, new Point2d(left + width, 0), 0, 0, 0);
            outline.AddVertexAt(2, new Point2d(left + width, 5000), 0, 0, 0);
            outline.AddVertexAt(3, new Point2d(left, 5000), 0, 0, 0);
            return outline;
        }

        /// <summary>
        /// Two rooms with their names, a stair of five treads and two exit doors, each kind on a
        /// layer of its own; optionally a building outline around them all.
        /// </summary>
        private static HostRun FloorPlan(string host, bool buildingOutline = false)
        {
            return new HostRun(host, (layers, space, handles) =>
            {
                foreach (var name in new[] { "A-WALL", "A-DOOR", "A-STAIR", "A-TEXT" })
                {
                    layers.Add(new LayerTableRecord { Name = name });
                }

                // The first room spans x 0–6000 and the second 6000–12000; they share the edge at
                // x = 6000.
                handles["wall"] = space.AppendEntity(Box(0, 6000, "A-WALL")).Handle.ToString();
                space.AppendEntity(Box(6000, 6000, "A-WALL"));
                handles["text"] = space.AppendEntity(new DBText { TextString = "办公室", Position = new Point3d(2500, 2500, 0), Height = 300, Layer = "A-TEXT" }).Handle.ToString();
                space.AppendEntity(new DBText { TextString = "会议室", Position = new Point3d(8500, 2500, 0), Height = 300, Layer = "A-TEXT" });
                // Five treads, 280 apart, between x 13000 and 14200. Only the last tread's handle
                // is kept.
                for (var i = 0; i < 5; i++)
                {
                    handles["stair"] = space.AppendEntity(new Line(new Point3d(13000, 500 + i * 280, 0), new Point3d(14200, 500 + i * 280, 0)) { Layer = "A-STAIR" }).Handle.ToString();
                }

                // This door lies on the first room's bottom edge (y = 0).
                handles["door"] = space.AppendEntity(new Line(new Point3d(1000, 0, 0), new Point3d(2000, 0, 0)) { Layer = "A-DOOR" }).Handle.ToString();
                space.AppendEntity(new Line(new Point3d(9000, 0, 0), new Point3d(10000, 0, 0)) { Layer = "A-DOOR" });
                if (buildingOutline)
                {
                    // Encloses both rooms and the stair, from x −1000 to 15000.
                    space.AppendEntity(Box(-1000, 16000, "A-WALL"));
                }
            });
        }

        private static Form OpenPanel(HostRun run, string command)
        {
            run.Type(command);
            // The last visible form whose title ends with the panel's name is the panel the
            // command just opened.
            return Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text.EndsWith("智慧单体"));
        }

        /// <summary>
        /// Adds a row as a user does: 新增行, then each value typed into the grid's last row and
        /// the cell left.
        /// </summary>
        private static void AddRow(Form dialog, string floor, string function, double area)
        {
            Press(dialog, "新增行");
            var grid = Named<DataGridView>(dialog, "rowsGrid");
            // The row just added is the grid's last row.
            var row = grid.Rows[grid.Rows.Count - 1];
            foreach (var (column, value) in new[] { ("Floor", floor), ("Function", function), ("ActualArea", area.ToString()) })
            {
                grid.CurrentCell = row.Cells[column];
                grid.BeginEdit(true);
                grid.EditingControl.Text = value;
            }

            // Moving the current cell away ends the edit, so the last typed value is committed.
            grid.CurrentCell = grid.Rows[0].Cells[0];
        }

        /// <summary>
        /// Marks a path of 9 m, then picks the wall, door, stair and text layers on the review tab.
        /// </summary>
        private static void MarkPathAndPickLayers(HostRun run, Form dialog)
        {
            // The points 500,500 → 5500,500 → 5500,4500 make 5000 + 4000 = 9000 units, the 9 m
            // path. The empty entry ends the picking.
            run.Queue("500,500", "5500,500", "5500,4500", "");
            Press(dialog, "标记疏散路径");
            // The layer buttons are on the second tab.
            HostRun.Descendants(dialog).OfType<TabControl>().Single().SelectedIndex = 1;
            foreach (var (layer, button) in new[] { ("wall", "墙体图层"), ("door", "门窗图层"), ("stair", "楼梯图层"), ("text", "文字图层") })
            {
                // Each pick prompt is answered with the handle of an entity on the wanted layer.
                run.Queue(run.Handles[layer]);
                Press(dialog, button);
            }
        }

        private static void SetReviewSetting(Form dialog, string name, string value)
        {
            var settings = Named<PropertyGrid>(dialog, "aiGrid").SelectedObject;
            // Set through the property descriptor by name, the same way the property grid does it.
            TypeDescriptor.GetProperties(settings)[name].SetValue(settings, value);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_SINGLEBUILDING")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_SINGLEBUILDING")]
        public void TabulatesTheRowsMarksThePathAndCapturesTheRooms(string host, string command)
        {
            var run = FloorPlan(host);
            var dialog = OpenPanel(run, command);
            var rows = Named<DataGridView>(dialog, "rowsGrid");
            rows.Rows[0].Cells[3].Value = 900d;
            rows.Rows[0].Cells[5].Value = string.Empty;
            // The table's insertion point, queued before pressing the button that asks for it.
            run.Queue("0,-20000");
            Press(dialog, "生成计算表");
            MarkPathAndPickLayers(run, dialog);
            Press(dialog, "导出JSON");
            // The second line of the result text is the exported file's path.
            var exported = Named<TextBox>(dialog, "resultTextBox").Text.Split(new[] { "\r\n" }, StringSplitOptions.None)[1];
            dialog.Close();

            // 900 m² of office at 9 m² a person is 100 people, who need 1 m at 1 m per hundred.
            var drawn = File.ReadAllLines(run.Save());
            // Saved lines are tab-separated fields. Only the contents= field of table texts is
            // kept, in drawing order.
            var table = drawn.Where(line => line.Contains("layer=BRIBEVO-UNIT-TABLE-TEXT")).Select(line => line.Split('\t').Single(field => field.StartsWith("contents="))).ToList();
            var office = table.IndexOf("contents=办公");
            // These are the five cells after the function name. People = 900 / 9 = 100, and width
            // = 100 / 100 × 1 m = 1.
            Assert.Equal(new[] { "contents=900", "contents=2500(5000)", "contents=100", "contents=1m/百人", "contents=1" }, table.Skip(office + 1).Take(5));
            Assert.Contains(drawn, line => line.StartsWith("Polyline\t") && line.Contains("layer=BRIBEVO-UNIT-EVAC\t") && line.EndsWith("vertices=500,500,0;5500,500,0;5500,4500,0"));
            // "\\P" is a line break inside the text contents.
            Assert.Contains(drawn, line => line.Contains("layer=BRIBEVO-UNIT-EVAC-TEXT") && line.Contains(@"contents=实际距离: 9m\\P规范距离: 50m"));

            // The two closed outlines are the rooms, named by the texts inside them; the door
            // on the first room's edge is its opening; the stair treads are all captured.
            var json = File.ReadAllText(exported);
            Assert.Contains("\"room_id\":\"PL-1\",\"space_name\":\"办公室\"", json);
            Assert.Contains("\"room_id\":\"PL-2\",\"space_name\":\"会议室\"", json);
            Assert.Contains("\"door_handles\":[\"" + run.Handles["door"] + "\"]", json);
            // All five treads are counted, even though only the last one's handle was picked.
            Assert.Contains("{\"Layer\":\"A-STAIR\",\"Count\":5}", json);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_SINGLEBUILDING")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_SINGLEBUILDING")]
        public void TheReviewNeedsAKeyThenBringsTheProvidersReplyAndLocatesAnIssue(string host, string command)
        {
            var run = FloorPlan(host);
            var dialog = OpenPanel(run, command);
            MarkPathAndPickLayers(run, dialog);
            Press(dialog, "AI审图");
            // Without a key, the review stops before any request is sent.
            Assert.Equal("请先输入国产大模型SK密钥。", HostRun.TextOf(dialog, "statusLabel"));

            SetReviewSetting(dialog, "ApiKey", "sk-test");
            SetReviewSetting(dialog, "Model", "stand-in-model");
            using (var provider = new AiProviderServer())
            {
                provider.Start();
                SetReviewSetting(dialog, "Endpoint", provider.ChatCompletionsUrl);
                Press(dialog, "AI审图");
            }

            // The stand-in lists an issue for each room, with its outline, and the local path
            // finding is merged in.
            var issues = Named<DataGridView>(dialog, "issuesGrid");
            // Each issue is flattened to "handle space-name" for matching.
            var listed = issues.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["Handle"].Value + " " + row.Cells["SpaceName"].Value).ToList();
            Assert.Contains(run.Handles["wall"] + " 办公室", listed);
            Assert.Contains(listed, item => item.EndsWith(" 会议室"));
            Assert.Contains(listed, item => item.EndsWith(" 疏散路径"));

            // A reply in the requested format gets the local findings merged in; the path's
            // distance finding is one, and locating it zooms to the path.
            using (var provider = new ReviewProvider("{\"summary\":\"审图完成\",\"issues\":[]}"))
            {
                SetReviewSetting(dialog, "Endpoint", provider.Url);
                Press(dialog, "AI审图");
            }

            // Exactly one path issue must be listed after the second review.
            var path = issues.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells["ComponentType"].Value == "疏散路径");
            issues.CurrentCell = path.Cells[0];
            Press(dialog, "定位问题");
            dialog.Close();
            // The path spans 500–5500 by 500–4500, so its centre is 3000,2500. The view is three
            // times that extent: 15000 x 12000.
            Assert.Contains("\nView: center 3000,2500 size 15000 x 12000", run.Output);
        }

        [Fact]
        public void EachRowTakesTheDensityAndWidthOfItsFunction()
        {
            var run = FloorPlan("AutoCAD");
            var dialog = OpenPanel(run, "BRIBEVO_SINGLEBUILDING");
            AddRow(dialog, "二层", "商业", 1000);
            AddRow(dialog, "三层", "住宅", 600);
            AddRow(dialog, "四层", "歌舞娱乐放映游艺场所", 260);
            run.Queue("0,-20000");
            Press(dialog, "生成计算表");
            dialog.Close();

            // Shops at 4 m² a person; homes by minimum widths only; entertainment takes the
            // catering rule of 1.3 m² a person and 1.3 m per hundred.
            var table = File.ReadAllLines(run.Save()).Where(line => line.Contains("layer=BRIBEVO-UNIT-TABLE-TEXT")).Select(line => line.Split('\t').Single(field => field.StartsWith("contents=")).Substring(9)).ToList();
            // 1000 / 4 = 250 people; 250 / 100 × 1 m = 2.5 m.
            Assert.Equal(new[] { "1000", "2500(5000)", "250", "1m/百人", "2.5" }, table.Skip(table.IndexOf("商业") + 1).Take(5));
            // Homes get no head count, and the width cell carries a note instead.
            Assert.Equal(new[] { "600", "2500(5000)", "0", "-", @"住宅按最小净\\P宽校核" }, table.Skip(table.IndexOf("住宅") + 1).Take(5));
            // 260 / 1.3 = 200 people; 200 / 100 × 1.3 m = 2.6 m. Long texts wrap with "\\P".
            Assert.Equal(new[] { "260", "2500(5000)", "200", @"1.3m/百\\P人", "2.6" }, table.Skip(table.IndexOf(@"歌舞娱乐放\\P映游艺场所") + 1).Take(5));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_SINGLEBUILDING")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_SINGLEBUILDING")]
        public void AnEntityBelongsToTheInnermostOutlineAroundIt(string host, string command)
        {
            var run = FloorPlan(host, buildingOutline: true);
            var dialog = OpenPanel(run, command);
            MarkPathAndPickLayers(run, dialog);
            Press(dialog, "导出JSON");
            var exported = Named<TextBox>(dialog, "resultTextBox").Text.Split(new[] { "\r\n" }, StringSplitOptions.None)[1];
            dialog.Close();

            // The building outline is the largest, PL-1; the office's name lies in the office,
            // PL-2, not in the building around it.
            var json = File.ReadAllText(exported);
            Assert.Contains("\"room_id\":\"PL-2\",\"space_name\":\"办公室\"", json);
            // [^{}]* keeps the match inside the text's own JSON object.
            Assert.Matches("\"handle\":\"" + run.Handles["text"] + "\",[^{}]*\"room_id\":\"PL-2\"", json);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_SINGLEBUILDING")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_SINGLEBUILDING")]
        public void LocatingAnIssueSkipsAnEntityErasedSinceTheReview(string host, string command)
        {
            var run = FloorPlan(host);
            var dialog = OpenPanel(run, command);
            MarkPathAndPickLayers(run, dialog);
            SetReviewSetting(dialog, "ApiKey", "sk-test");
            // One issue names two handles, the wall and the door, separated by a comma in one
            // field.
            using (var provider = new ReviewProvider("{\"summary\":\"审图完成\",\"issues\":[{\"handle\":\"" + run.Handles["wall"] + "," + run.Handles["door"] + "\",\"problem\":\"门洞复核\"}]}"))
            {
                SetReviewSetting(dialog, "Endpoint", provider.Url);
                Press(dialog, "AI审图");
            }

            // The office outline is turned into a revision cloud, which erases it; the issue is
            // still located by its door.
            run.Type("REVCLOUD", "", run.Handles["wall"], "");
            var issues = Named<DataGridView>(dialog, "issuesGrid");
            issues.CurrentCell = issues.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells["Problem"].Value == "门洞复核").Cells[0];
            Press(dialog, "定位问题");
            // The issue is located through the door, the only one of its handles still present.
            Assert.Equal("已定位: 门洞复核", HostRun.TextOf(dialog, "statusLabel"));
            dialog.Close();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_SINGLEBUILDING")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_SINGLEBUILDING")]
        public void FixedSeatsCountTenPercentMorePeople(string host, string command)
        {
            var run = FloorPlan(host);
            var dialog = OpenPanel(run, command);
            AddRow(dialog, "二层", "剧场", 500);
            var grid = Named<DataGridView>(dialog, "rowsGrid");
            grid.Rows[grid.Rows.Count - 1].Cells["People"].Value = 200;
            run.Queue("0,-20000");
            Press(dialog, "生成计算表");
            dialog.Close();

            // 200 seats give 220 people.
            var table = File.ReadAllLines(run.Save()).Where(line => line.Contains("layer=BRIBEVO-UNIT-TABLE-TEXT")).Select(line => line.Split('\t').Single(field => field.StartsWith("contents=")).Substring(9)).ToList();
            // The third cell after the function is the people count: 200 × 1.1 = 220.
            Assert.Equal("220", table[table.IndexOf("剧场") + 3]);
        }

        /// <summary>
        /// A chat-completions provider on this machine that answers every request with the given
        /// review, as a model that keeps to the requested format does.
        /// </summary>
        private sealed class ReviewProvider : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public ReviewProvider(string review)
            {
                // A TcpListener on port 0 finds a free port and is stopped, so the HttpListener
                // can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/v1/chat/completions";
                _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _listener.Start();
                // The review goes in as a JSON string. Backslashes are escaped before quotes,
                // because the reverse order would double the quotes' escapes.
                var body = Encoding.UTF8.GetBytes("{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":" + "\"" + review.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" + "}}]}");
                Task.Run(() =>
                {
                    // Every request gets the same body, whatever it asks.
                    while (_listener.IsListening)
                    {
                        // Once Dispose closes the listener, GetContext throws, which ends the
                        // task.
                        var context = _listener.GetContext();
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public string Url { get; }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
