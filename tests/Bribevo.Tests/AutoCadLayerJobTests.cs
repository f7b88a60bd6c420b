using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Ui;
using Xunit;

namespace Bribevo.Tests
{
    public class AutoCadLayerJobTests
    {
        private static readonly string[] Used = { "ZT-道路", "ZT-绿地", "JZ-栏杆" };

        [Fact]
        public void LockLocksThePickedEntitysLayer()
        {
            var run = new AutoCadHostRun(Used);
            var layers = run.Type("BRIBEVO_LAYER_LOCK", run.Handles["ZT-绿地"]).SavedLayers();

            Assert.True(layers["ZT-绿地"].IsLocked);
            Assert.False(layers["ZT-道路"].IsLocked);
            Assert.Contains("Layer locked: ZT-绿地", run.Output);
        }

        [Fact]
        public void UnlockAndUnlockAllClearLocks()
        {
            var run = new AutoCadHostRun(Used);
            run.Type("BRIBEVO_LAYER_LOCK", run.Handles["ZT-道路"], "BRIBEVO_LAYER_LOCK", run.Handles["ZT-绿地"]);
            run.Type("BRIBEVO_LAYER_UNLOCK", run.Handles["ZT-道路"]);
            Assert.False(run.SavedLayers()["ZT-道路"].IsLocked);

            Assert.True(run.Type("BRIBEVO_LAYER_UNLOCKALL").SavedLayers().Values.All(layer => !layer.IsLocked));
            Assert.Contains("All layers unlocked. Changed: 1", run.Output);
        }

        [Fact]
        public void OffTurnsOffThePickedLayerAndOnAllTurnsEveryLayerBackOn()
        {
            var run = new AutoCadHostRun(Used);
            Assert.True(run.Type("BRIBEVO_LAYER_OFF", run.Handles["JZ-栏杆"]).SavedLayers()["JZ-栏杆"].IsOff);

            var layers = run.Type("BRIBEVO_LAYER_ONALL").SavedLayers();
            Assert.All(layers.Values, layer => Assert.False(layer.IsOff));
            Assert.Contains("All layers turned on. Changed: 1", run.Output);
        }

        [Fact]
        public void IsolateLeavesOnlyThePickedLayerOn()
        {
            var run = new AutoCadHostRun(Used);
            var layers = run.Type("BRIBEVO_LAYER_ISOLATE", run.Handles["ZT-道路"]).SavedLayers();

            Assert.False(layers["ZT-道路"].IsOff);
            Assert.True(layers["ZT-绿地"].IsOff);
            Assert.True(layers["JZ-栏杆"].IsOff);
        }

        [Fact]
        public void EnsureLayersAddsTheGeneralPlanAndSingleBuildingStandardLayers()
        {
            var run = new AutoCadHostRun(Used);
            var layers = run.Type("BRIBEVO_ENSURE_LAYERS", "BRIBEVO_LAYER_BUILDING").SavedLayers();

            Assert.Equal(1, layers["ZT-甲类厂房"].Color.ColorIndex);
            Assert.True(layers.ContainsKey("JZ-扶手"));
            Assert.Equal(3, layers["ZT-道路"].Color.ColorIndex);
        }

        [Fact]
        public void CleanPurgesOnlyUnusedNonStandardLayers()
        {
            var run = new AutoCadHostRun(new[] { "ZT-道路", "临时-在用" }, "临时-空层", "ZT-围墙");
            var layers = run.Type("BRIBEVO_LAYER_CLEAN").SavedLayers();

            Assert.False(layers.ContainsKey("临时-空层"));
            Assert.True(layers.ContainsKey("临时-在用"));
            Assert.True(layers.ContainsKey("ZT-围墙"));
            Assert.Contains("Removed: 1", run.Output);
        }

        [Fact]
        public void OutputDrawsARowForEachStandardLayerAtThePickedPoint()
        {
            var run = new AutoCadHostRun(Used, "临时");
            run.Type("BRIBEVO_LAYER_OUTPUT", "1000,1000");

            Assert.Contains("Matched rows: 3", run.Output);
            Assert.Contains(System.IO.File.ReadAllLines(SaveCopy(run)), line => line.StartsWith("DBText") && line.Contains("text=ZT-道路"));
        }

        [Fact]
        public void LayerDrawSwitchesToTheMatchedLayerAndStartsAPolyline()
        {
            var run = new AutoCadHostRun(Used);
            run.Type("BRIBEVO_LAYER_DRAW", "泵房", "0,0", "50,0", "");

            Assert.Contains("Current layer set to: ZT-泵房", run.Output);
            Assert.Contains("on layer ZT-泵房", run.Output);
            Assert.True(run.SavedLayers().ContainsKey("ZT-泵房"));
        }

        [Fact]
        public void NativeOpensTheHostLayerManager()
        {
            var run = new AutoCadHostRun(Used);
            run.Type("BRIBEVO_LAYER_NATIVE");

            Assert.Contains("Command: _.LAYER", run.Output);
            Assert.Contains("ZT-绿地\tcolor=3\ton", run.Output);
        }

        [Fact]
        public void PanelButtonsRunTheLayerActions()
        {
            var run = new AutoCadHostRun(Used);
            run.Type("BRIBEVO_LAYER");
            var panel = AutoCadHostRun.OpenForm<SmartLayerDialogBase>();
            Assert.Equal("智慧图层 - AutoCAD", panel.Text);

            run.Session.Type(run.Handles["JZ-栏杆"]);
            AutoCadHostRun.Click(panel, "BRIBEVO_LAYER_LOCK");

            Assert.True(run.SavedLayers()["JZ-栏杆"].IsLocked);
            Assert.True(panel.Visible);
            panel.Close();
        }

        [Fact]
        public void ToolboxShowsTheAutoCadLayoutAndRunsAClickedCommand()
        {
            var run = new AutoCadHostRun(Used);
            run.Type("BRIBEVO_TOOLBOX");
            var toolbox = Application.OpenForms.Cast<Form>()
                .SelectMany(form => form.Controls.OfType<PersonalCenterToolboxControl>())
                .Last(control => control.Visible);
            var buttons = Descendants(toolbox).OfType<Button>().ToList();
            Assert.Contains(buttons, button => button.Text == "智慧图层");
            Assert.DoesNotContain(buttons, button => button.Text == "智慧工具");

            buttons.First(button => button.Text == "智慧图层").PerformClick();
            run.Type();

            Assert.Contains("Command: BRIBEVO_LAYER", run.Output);
            AutoCadHostRun.OpenForm<SmartLayerDialogBase>().Close();
        }

        [Fact]
        public void LegendPanelInsertsTheChosenLegendAtThePickedPoint()
        {
            var run = new AutoCadHostRun(Used);
            run.Type("BRIBEVO_INDUSTRY_LEGEND");
            var dialog = AutoCadHostRun.OpenForm<IndustrialLegendDialogBase>();
            var list = (ListView)dialog.Controls.Find("legendListView", true).Single();
            list.Items.Cast<ListViewItem>().First(item => item.Text == "离心泵").Selected = true;

            run.Session.Type("500,500");
            AutoCadHostRun.Click(dialog, "insertButton");

            Assert.Contains("智慧图例已插入: 离心泵", run.Output);
            Assert.True(run.SavedLayers().ContainsKey("EQP"));
            dialog.Close();
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }

        private static string SaveCopy(AutoCadHostRun run)
        {
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bribevo-tests", System.Guid.NewGuid().ToString("N") + ".dwg");
            run.Type("SAVEAS " + path);
            return path;
        }
    }
}
