/*
 * Drives each layer command through a simulated host session. A HostRun is built from a host name
 * and the layers that hold drawn entities. Commands and their prompt answers are then typed in
 * order. The assertions read back the saved layer table, the echoed command output, or a form the
 * command opened. Every theory runs once per host with that host's command prefix. Forms that a
 * test opens are closed before it ends.
 */
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Ui;
using Xunit;

namespace Bribevo.Tests
{
    /// <summary>
    /// The layer jobs through each host's own layer service, under that host's command names.
    /// </summary>
    public class LayerJobTests
    {
        /// <summary>
        /// Each of these layers receives an entity. Handles maps each name to the handle used to
        /// answer the pick prompts.
        /// </summary>
        private static readonly string[] Used = { "ZT-道路", "ZT-绿地", "JZ-栏杆" };

        /// <summary>
        /// The GstarCAD and ZWCAD rows appear twice, once with the host's own prefix and once with
        /// the shared one. On those hosts, both command names must reach the same lock job.
        /// </summary>
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("GstarCAD", "BRIBEVO_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        [InlineData("ZWCAD", "BRIBEVO_")]
        public void LockLocksThePickedEntitysLayer(string host, string prefix)
        {
            var run = new HostRun(host, Used);
            // Type returns the run, so SavedLayers reads the layer table after the typed commands
            // have finished.
            var layers = run.Type(prefix + "LAYER_LOCK", run.Handles["ZT-绿地"]).SavedLayers();

            Assert.True(layers["ZT-绿地"].IsLocked);
            // Only the picked entity's layer changes; a neighbouring used layer stays unlocked.
            Assert.False(layers["ZT-道路"].IsLocked);
            Assert.Contains("Layer locked: ZT-绿地", run.Output);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void UnlockAndUnlockAllClearLocks(string host, string prefix)
        {
            var run = new HostRun(host, Used);
            // Two layers are locked first so that, after one is unlocked by pick, unlock-all has
            // exactly one lock left to clear.
            run.Type(prefix + "LAYER_LOCK", run.Handles["ZT-道路"], prefix + "LAYER_LOCK", run.Handles["ZT-绿地"]);
            run.Type(prefix + "LAYER_UNLOCK", run.Handles["ZT-道路"]);
            Assert.False(run.SavedLayers()["ZT-道路"].IsLocked);

            Assert.True(run.Type(prefix + "LAYER_UNLOCKALL").SavedLayers().Values.All(layer => !layer.IsLocked));
            // Two layers were locked and one was unlocked by pick, so the count is 1. The layer
            // already unlocked is not counted again.
            Assert.Contains("All layers unlocked. Changed: 1", run.Output);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void OffTurnsOffThePickedLayerAndOnAllTurnsEveryLayerBackOn(string host, string prefix)
        {
            var run = new HostRun(host, Used);
            Assert.True(run.Type(prefix + "LAYER_OFF", run.Handles["JZ-栏杆"]).SavedLayers()["JZ-栏杆"].IsOff);

            // Only JZ-栏杆 was turned off, so turning all layers on reports Changed: 1.
            var layers = run.Type(prefix + "LAYER_ONALL").SavedLayers();
            Assert.All(layers.Values, layer => Assert.False(layer.IsOff));
            Assert.Contains("All layers turned on. Changed: 1", run.Output);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void IsolateLeavesOnlyThePickedLayerOn(string host, string prefix)
        {
            var run = new HostRun(host, Used);
            // Isolating turns every other used layer off, leaving only the picked layer on.
            var layers = run.Type(prefix + "LAYER_ISOLATE", run.Handles["ZT-道路"]).SavedLayers();

            Assert.False(layers["ZT-道路"].IsOff);
            Assert.True(layers["ZT-绿地"].IsOff);
            Assert.True(layers["JZ-栏杆"].IsOff);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void EnsureLayersAddsTheGeneralPlanAndSingleBuildingStandardLayers(string host, string prefix)
        {
            var run = new HostRun(host, Used);
            // Both standard sets are created in one run. ZT-道路 already existed from Used and still
            // reads colour index 3 afterwards.
            var layers = run.Type(prefix + "ENSURE_LAYERS", prefix + "LAYER_BUILDING").SavedLayers();

            Assert.Equal(1, layers["ZT-甲类厂房"].Color.ColorIndex);
            Assert.True(layers.ContainsKey("JZ-扶手"));
            Assert.Equal(3, layers["ZT-道路"].Color.ColorIndex);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void CleanPurgesOnlyUnusedNonStandardLayers(string host, string prefix)
        {
            // Going by the assertions, the names after the array are extra layers without
            // entities. 临时-空层 is unused and non-standard, so it may be removed. 临时-在用 is
            // non-standard but in use, and ZT-围墙 is standard, so both must stay.
            var run = new HostRun(host, new[] { "ZT-道路", "临时-在用" }, "临时-空层", "ZT-围墙");
            var layers = run.Type(prefix + "LAYER_CLEAN").SavedLayers();

            Assert.False(layers.ContainsKey("临时-空层"));
            Assert.True(layers.ContainsKey("临时-在用"));
            Assert.True(layers.ContainsKey("ZT-围墙"));
            Assert.Contains("Removed: 1", run.Output);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void OutputDrawsARowForEachStandardLayerAtThePickedPoint(string host, string prefix)
        {
            // The non-standard layer 临时 gets no row, so the three matched rows are the three
            // standard layers in Used.
            var run = new HostRun(host, Used, "临时");
            // The only answer is the insertion point, given as an x,y string.
            run.Type(prefix + "LAYER_OUTPUT", "1000,1000");

            Assert.Contains("Matched rows: 3", run.Output);
            // Save returns the path of a text dump in which each line starts with the entity type.
            // One DBText line must carry a layer name.
            Assert.Contains(System.IO.File.ReadAllLines(run.Save()), line => line.StartsWith("DBText") && line.Contains("text=ZT-道路"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void LayerDrawSwitchesToTheMatchedLayerAndStartsAPolyline(string host, string prefix)
        {
            var run = new HostRun(host, Used);
            // The answers are a keyword, two polyline points, and an empty answer that ends the
            // point prompt. 泵房 is not in Used, so the matched layer ZT-泵房 has to be created.
            run.Type(prefix + "LAYER_DRAW", "泵房", "0,0", "50,0", "");

            Assert.Contains("Current layer set to: ZT-泵房", run.Output);
            Assert.Contains("on layer ZT-泵房", run.Output);
            Assert.True(run.SavedLayers().ContainsKey("ZT-泵房"));
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void NativeOpensTheHostLayerManager(string host, string prefix)
        {
            var run = new HostRun(host, Used);
            run.Type(prefix + "LAYER_NATIVE");

            // The native manager is reached through the _.LAYER command, and the output lists each
            // layer with tab-separated colour and on/off state.
            Assert.Contains("Command: _.LAYER", run.Output);
            Assert.Contains("ZT-绿地\tcolor=3\ton", run.Output);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_", "AutoCAD")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_", "GstarCAD")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_", "ZWCAD")]
        public void PanelButtonsRunTheLayerActions(string host, string prefix, string title)
        {
            var run = new HostRun(host, Used);
            run.Type(prefix + "LAYER");
            // OpenForm finds the panel that LAYER opened. Its title ends with the host's display
            // name.
            var panel = HostRun.OpenForm<SmartLayerDialogBase>();
            Assert.Equal("智慧图层 - " + title, panel.Text);

            // The pick answer is queued before the click because the lock button runs a job that
            // prompts for an entity.
            run.Queue(run.Handles["JZ-栏杆"]);
            HostRun.Click(panel, "BRIBEVO_LAYER_LOCK");

            Assert.True(run.SavedLayers()["JZ-栏杆"].IsLocked);
            // The panel stays visible after a button's job has run.
            Assert.True(panel.Visible);
            panel.Close();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_", false)]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_", true)]
        [InlineData("ZWCAD", "BRIBEVO_ZW_", false)]
        public void ToolboxShowsTheHostLayoutAndRunsAClickedCommand(string host, string prefix, bool hasSmartTools)
        {
            var run = new HostRun(host, Used);
            // Every open form is hidden first, so the Last(Visible) search below finds only the
            // toolbox that TOOLBOX shows.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Hide();
            }

            run.Type(prefix + "TOOLBOX");
            var toolbox = Application.OpenForms.Cast<Form>()
                .SelectMany(form => form.Controls.OfType<PersonalCenterToolboxControl>())
                .Last(control => control.Visible);
            var buttons = HostRun.Descendants(toolbox).OfType<Button>().ToList();
            Assert.Contains(buttons, button => button.Text == "智慧图层");
            // Per the hasSmartTools column, only the GstarCAD layout carries the 智慧工具 button.
            Assert.Equal(hasSmartTools, buttons.Any(button => button.Text == "智慧工具"));

            buttons.First(button => button.Text == "智慧图层").PerformClick();
            // An empty Type call lets the command sent by the click be processed, so its echo
            // shows up in Output.
            run.Type();

            Assert.Contains("Command: " + prefix + "LAYER", run.Output);
            // The click opened the layer panel, which is closed here.
            HostRun.OpenForm<SmartLayerDialogBase>().Close();
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void LegendPanelInsertsTheChosenLegendAtThePickedPoint(string host, string prefix)
        {
            var run = new HostRun(host, Used);
            run.Type(prefix + "INDUSTRY_LEGEND");
            var dialog = HostRun.OpenForm<IndustrialLegendDialogBase>();
            // Find searches nested controls, and Single requires exactly one control with that
            // name.
            var list = (ListView)dialog.Controls.Find("legendListView", true).Single();
            list.Items.Cast<ListViewItem>().First(item => item.Text == "离心泵").Selected = true;

            // The insertion point is queued before the insert click because the insert prompts for
            // it.
            run.Queue("500,500");
            HostRun.Click(dialog, "insertButton");

            Assert.Contains("智慧图例已插入: 离心泵", run.Output);
            // EQP is not in Used, so the legend's layer is created by the insert.
            Assert.True(run.SavedLayers().ContainsKey("EQP"));
            dialog.Close();
        }
    }
}
