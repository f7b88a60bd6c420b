/*
 * Runs the smart-industry commands end to end in each host build, answering their dialogs and
 * prompts, then checks the saved drawing, the console output or the legend catalog file. Dialog
 * answers are armed with WhenShown before the command is typed, because Type waits while the
 * dialog is shown modally. Prompt answers follow the command in the same Type call, or are queued
 * before a button click starts a command.
 */
using System.IO;
using System.Linq;
using Bribevo.Core.Ui;
using Xunit;

namespace Bribevo.Tests
{
    public class IndustryJobTests
    {
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void ReliefInsertsTheCalculatedAreaForAWorkedHall(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            // Same 60 by 12 by 6 hall as the calculator test, so the inserted texts should carry
            // its 4320 m3 volume and 475.2 relief area.
            HostRun.WhenShown<IndustrialExplosionReliefDialogBase>(dialog =>
            {
                HostRun.Choose(dialog, "hazardComboBox", "可燃气体");
                HostRun.SetText(dialog, "lengthTextBox", "60");
                HostRun.SetText(dialog, "widthTextBox", "12");
                HostRun.SetText(dialog, "heightTextBox", "6");
                HostRun.Click(dialog, "okButton");
            });
            run.Type(prefix + "INDUSTRY_RELIEF", "0,0");

            var texts = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("MText\t") || line.StartsWith("DBText\t")).ToList();
            Assert.Contains(texts, line => line.Contains("4320m3"));
            Assert.Contains(texts, line => line.Contains("475.2"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_", "INDUSTRY_EXPLOSION_ZONE", "BRIBEVO_智慧工业_爆炸危险区域", new[] { "EX-01", "1区", "氢气", "100,100" }, "text=爆炸危险区域 1区")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_", "INDUSTRY_EQUIPMENT_TAG", "BRIBEVO_智慧工业_设备位号", new[] { "P-201", "进料泵", "100,100" }, "text=P-201")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_", "INDUSTRY_PIPE_TAG", "BRIBEVO_智慧工业_管道编号", new[] { "P-301", "", "", "100,100" }, "P-301")]
        [InlineData("AutoCAD", "BRIBEVO_", "INDUSTRY_NOZZLE", "BRIBEVO_智慧工业_管口方位", new[] { "E-101", "N2", "90", "100,100" }, "N2")]
        public void AnnotationsArePlacedAtThePickedPointOnTheirLayer(string host, string prefix, string command, string layer, string[] answers, string text)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            run.Type(new[] { prefix + command }.Concat(answers).ToArray());

            // The trailing tab makes the layer match exact, so a layer whose name merely starts
            // with the same text isn't counted.
            var drawn = File.ReadAllLines(run.Save()).Where(line => line.Contains("layer=" + layer + "\t")).ToList();
            Assert.Contains(drawn, line => line.StartsWith("DBText\t") && line.Contains(text));
            // Each annotation needs both its text and some linework, a polyline or a line, on its
            // layer.
            Assert.Contains(drawn, line => line.StartsWith("Polyline\t") || line.StartsWith("Line\t"));
        }

        [Fact]
        public void CancellingTheEquipmentTagInsertsNothing()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路" });
            // ESC answers the first prompt; afterwards no saved line may mention the tag layer.
            run.Type("BRIBEVO_INDUSTRY_EQUIPMENT_TAG", "ESC");

            Assert.DoesNotContain(File.ReadAllLines(run.Save()), line => line.Contains("BRIBEVO_智慧工业_设备位号"));
        }

        [Fact]
        public void LegendPanelKeepsAFavouriteAndAddsACustomLegend()
        {
            var run = new HostRun("GstarCAD", new[] { "ZT-道路" });
            run.Type("BRIBEVO_GCAD_INDUSTRY_LEGEND");
            // The legend panel is still open after Type returns, so OpenForm finds it as the last
            // visible form of its type.
            var dialog = HostRun.OpenForm<IndustrialLegendDialogBase>();
            var list = (System.Windows.Forms.ListView)dialog.Controls.Find("legendListView", true).Single();
            list.Items.Cast<System.Windows.Forms.ListViewItem>().First(item => item.Text == "塔器").Selected = true;
            HostRun.Click(dialog, "favoriteButton");
            // Matching on a direct nameTextBox child picks the custom legend form out of all open
            // forms; it is armed before addCustomButton, whose click shows that form.
            HostRun.WhenShown<System.Windows.Forms.Form>(form => form.Controls.Find("nameTextBox", false).Length == 1, form =>
            {
                HostRun.SetText(form, "nameTextBox", "计量泵");
                HostRun.SetText(form, "codeTextBox", "P-900");
                HostRun.Click(form, "okButton");
            });
            HostRun.Click(dialog, "addCustomButton");
            dialog.Close();

            // The catalog file outlives the panel: what a restart would load.
            var catalog = Path.Combine(System.Environment.GetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR"), "industrial-legend-catalog.json");
            // A fresh storage service reads the file, so the favourite flag and the custom entry
            // must have been saved, not just held by the panel.
            var items = new Bribevo.Core.Industry.Legend.IndustrialLegendStorageService(new Bribevo.Core.Industry.Legend.IndustrialLegendCatalogService()).LoadItems(catalog);
            Assert.True(items.Single(item => item.Name == "塔器").IsFavorite);
            var custom = items.Single(item => item.Name == "计量泵");
            Assert.True(custom.IsCustom);
            // The form set only a name and a code, yet the entry is expected under the
            // pump_transfer secondary category.
            Assert.Equal("pump_transfer", custom.SecondaryCategoryKey);
        }

        [Fact]
        public void HubButtonsOpenEachTool()
        {
            var run = new HostRun("ZWCAD", new[] { "ZT-道路" });
            run.Type("BRIBEVO_ZW_INDUSTRY");
            var hub = HostRun.OpenForm<SmartIndustryDialogBase>();
            // The hub title names the host it runs in.
            Assert.Equal("智慧工业 - ZWCAD", hub.Text);

            HostRun.Click(hub, "legendButton");
            Assert.True(HostRun.OpenForm<IndustrialLegendDialogBase>().Visible);
            HostRun.OpenForm<IndustrialLegendDialogBase>().Close();
            // Queued first because the hazard-zone button starts the command whose prompts read
            // these answers; EX-09 in the output shows the button ran it.
            run.Queue("EX-09", "", "", "0,0");
            HostRun.Click(hub, "hazardZoneButton");
            Assert.Contains("EX-09", run.Output);
            hub.Close();
        }
    }
}
