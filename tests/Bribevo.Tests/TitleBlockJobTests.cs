/*
 * Tests the title block commands on a synthetic drawing of three sheets built by Sheets. The
 * recognise command turns each sheet outline into a frame polyline on layer 示例建筑图框. FrameHandles
 * finds those frames by reading the saved drawing as tab-separated lines. Extract takes a frame
 * and three point pairs, and the later fill, sync and catalogue steps work on every sheet from it.
 * Results are read back from the saved file's DBText lines on layer BRIBEVO_图签填充, or from
 * TitleBlockExtractionStoreService.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Core.Printing;
using Bribevo.Core.Ui;
using Xunit;

namespace Bribevo.Tests
{
    /// <summary>
    /// Three A3 sheets at 1:100 (42000 x 29700) side by side, each with a drawing name, number and
    /// single name written in its lower right corner.
    /// </summary>
    public class TitleBlockJobTests
    {
        private static readonly string[] Names = { "总平面图", "一层平面图", "立面图" };
        private static readonly string[] Numbers = { "J-03", "J-01", "J-02" };

        internal static HostRun Sheets(string host)
        {
            return new HostRun(host, (layers, space, handles) =>
            {
                // Sheet i spans x from 50000*i to 50000*i+42000; for example, the third sheet
                // starts at 100000. The name and number sit at y 3000 and the single name at y
                // 5000, all near the right-hand end.
                for (var i = 0; i < 3; i++)
                {
                    var x = i * 50000d;
                    var sheet = new Polyline { Closed = true };
                    sheet.AddVertexAt(0, new Point2d(x, 0), 0, 0, 0);
                    sheet.AddVertexAt(1, new Point2d(x + 42000, 0), 0, 0, 0);
                    sheet.AddVertexAt(2, new Point2d(x + 42000, 29700), 0, 0, 0);
                    sheet.AddVertexAt(3, new Point2d(x, 29700), 0, 0, 0);
                    space.AppendEntity(sheet);
                    space.AppendEntity(new DBText { TextString = Names[i], Position = new Point3d(x + 30000, 3000, 0), Height = 350 });
                    // Only the number texts' handles are kept, so a test can pick an entity that
                    // is not a frame.
                    handles["number" + i] = space.AppendEntity(new DBText { TextString = Numbers[i], Position = new Point3d(x + 38000, 3000, 0), Height = 350 }).Handle.ToString();
                    space.AppendEntity(new DBText { TextString = "1号楼", Position = new Point3d(x + 30000, 5000, 0), Height = 350 });
                }
            });
        }

        private static string[] FrameHandles(HostRun run)
        {
            return File.ReadAllLines(run.Save())
                .Where(line => line.StartsWith("Polyline\t") && line.Contains("layer=示例建筑图框"))
                .Select(line => line.Split('\t')[1])
                .ToArray();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void RecogniseMarksEachSheetAsAFrameOnce(string host, string prefix)
        {
            var run = Sheets(host);
            // The command is typed twice. The first pass adds three frames and the second finds
            // none new, showing that a sheet is not framed twice.
            run.Type(prefix + "TITLEBLOCK_RECOGNIZE", prefix + "TITLEBLOCK_RECOGNIZE");

            Assert.Contains("智慧图签识别完成，新增图框 3 个。", run.Output);
            Assert.Contains("未识别到可生成的图框。", run.Output);
            Assert.Equal(3, FrameHandles(run).Length);
        }

        [Fact]
        public void ExtractStoresEachFramesNameAndNumber()
        {
            var run = Sheets("ZWCAD");
            run.Type("BRIBEVO_ZW_TITLEBLOCK_RECOGNIZE");
            // After the frame, the three point pairs box the texts on the first sheet in this
            // order: 1号楼 at 30000,5000, the drawing name at 30000,3000, and the number at
            // 38000,3000.
            run.Type("BRIBEVO_ZW_TITLEBLOCK_EXTRACT", FrameHandles(run)[0],
                "29000,4500", "33000,5500", "29000,2500", "34000,3500", "37000,2500", "41000,3500");
            run.Type("BRIBEVO_ZW_TITLEBLOCK_SYNC");

            var records = new TitleBlockExtractionStoreService().LoadRecords();
            // Numbers are compared after sorting, so the order in the store does not matter.
            Assert.Equal(Numbers.OrderBy(number => number), records.Select(record => record.DrawingNo).OrderBy(number => number));
            Assert.All(records, record => Assert.Equal("1号楼", record.SingleName));
            Assert.Contains(records, record => record.DrawingNo == "J-01" && record.DrawingName == "一层平面图");

            run.Type("BRIBEVO_ZW_TITLEBLOCK_STORE_INFO");
            Assert.Contains("去重记录数: 3", run.Output);
        }

        [Fact]
        public void FillWritesEachSheetsOwnNumberAndName()
        {
            var run = Sheets("ZWCAD");
            run.Type("BRIBEVO_ZW_TITLEBLOCK_RECOGNIZE");
            var frame = FrameHandles(run)[0];
            run.Type("BRIBEVO_ZW_TITLEBLOCK_EXTRACT", frame, "29000,4500", "33000,5500", "29000,2500", "34000,3500", "37000,2500", "41000,3500");
            // The fill boxes on the first sheet are x 37000 to 41000 and x 29000 to 33000 at y
            // 6000 to 7000, plus a third box at y 8000 to 9000, with text height 350. Centres
            // repeat on each sheet: for example, the second sheet's number aligns at 89000,6500
            // and its name at 81000,6500.
            run.Type("BRIBEVO_ZW_TITLEBLOCK_FILL", frame, "37000,6000", "41000,7000", "29000,6000", "33000,7000", "29000,8000", "33000,9000", "350");

            var texts = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("DBText\t") && line.Contains("layer=BRIBEVO_图签填充")).ToList();
            for (var i = 0; i < 3; i++)
            {
                Assert.Contains(texts, line => line.Contains("text=" + Numbers[i] + "\t") && line.Contains("align=" + (i * 50000 + 39000) + ",6500,0"));
                Assert.Contains(texts, line => line.Contains("text=" + Names[i] + "\t") && line.Contains("align=" + (i * 50000 + 31000) + ",6500,0"));
            }
        }

        [Fact]
        public void ExtractRefusesAPickThatIsNotAFrame()
        {
            var run = Sheets("AutoCAD");
            // Picks a number text instead of a frame, so extract refuses and nothing is stored.
            run.Type("BRIBEVO_TITLEBLOCK_RECOGNIZE", "BRIBEVO_TITLEBLOCK_EXTRACT", run.Handles["number0"]);

            Assert.Contains("请选择插件生成的图框矩形作为参考图框。", run.Output);
            Assert.Empty(new TitleBlockExtractionStoreService().LoadRecords());
        }

        [Fact]
        public void PanelFillsNumbersFromTheStartInTheChosenOrderAndCataloguesInIt()
        {
            var run = Sheets("AutoCAD");
            run.Type("BRIBEVO_TITLEBLOCK_RECOGNIZE");
            var frame = FrameHandles(run)[0];
            run.Type("BRIBEVO_TITLEBLOCK_EXTRACT", frame, "29000,4500", "33000,5500", "29000,2500", "34000,3500", "37000,2500", "41000,3500");
            run.Type("BRIBEVO_TITLEBLOCK");
            var panel = HostRun.OpenForm<TitleBlockDialogBase>();
            ((ComboBox)panel.Controls.Find("orderComboBox", true).Single()).SelectedIndex = 2;
            ((NumericUpDown)panel.Controls.Find("startNumberUpDown", true).Single()).Value = 5;

            // Queued answers for the fill are the frame and a box from x 40000 to 42000, so each
            // number is centred at x 41000 plus its sheet's offset. 05 lands at 141000 on the
            // right-hand sheet and 07 at 41000 on the left-hand one.
            run.Queue(frame, "40000,6000", "42000,7000");
            HostRun.Click(panel, "FillDrawingNumbers");
            // The catalogue answers are an insertion point at 0,-5000 and text height 350.
            run.Queue("0,-5000", "350");
            HostRun.Click(panel, "OutputDirectoryCatalog");
            panel.Close();

            var texts = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("DBText\t") && line.Contains("layer=BRIBEVO_图签填充")).ToList();
            // Bottom to top, right to left: the right-hand sheet gets the start number.
            Assert.Contains(texts, line => line.Contains("text=05\t") && line.Contains("align=141000,6500,0"));
            Assert.Contains(texts, line => line.Contains("text=07\t") && line.Contains("align=41000,6500,0"));
            // Catalogue rows are the filled texts that start with "0" and contain a double space.
            // The value after the 5-character "text=" prefix is cut out.
            var catalog = texts.Where(line => line.Contains("text=0") && line.Contains("  ")).Select(line => line.Split('\t').First(field => field.StartsWith("text=")).Substring(5)).ToList();
            // The catalogue follows the same right-to-left order as the fill, but numbers its rows
            // from 01 rather than from the start number. Each row lists the row number, the
            // drawing number, the name and the single name.
            Assert.Equal(new[] { "01  J-02  立面图  1号楼", "02  J-01  一层平面图  1号楼", "03  J-03  总平面图  1号楼" }, catalog);
        }
    }
}
