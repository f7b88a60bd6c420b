using System.Linq;
using System.Windows.Forms;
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
            var hub = HostRun.OpenForm<SmartGeneralPlanDialogBase>();
            Assert.Equal("示例工作室 - 智慧总图", hub.Text);
            hub.Close();

            run.Type(prefix + "ZT_BUILD_MARK");
            var panel = HostRun.OpenForm<SmartGeneralPlanNewMarkDialog>();
            var layers = (ListBox)panel.Controls.Find("layerListBox", true).Single();
            layers.SelectedIndex = layers.Items.Cast<object>().Select(item => item.ToString()).ToList().IndexOf("ZT-甲类厂房");
            panel.Close();

            Assert.Contains("新建总图标记当前图层已切换到: ZT-甲类厂房", run.Output);
        }

        [Fact]
        public void LayerCheckReportsTheStandardLayersAndTheLispRouteReportsItsMissingScript()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路", "杂项" });
            run.Type("BRIBEVO_LAYER_CHECK");
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Visible && form.Text.Contains("总图")).ToList())
            {
                form.Close();
            }

            run.Type("BRIBEVO_SETTING");
            Assert.Contains("- 已用标准图层: 1", run.Output);
            Assert.Contains("- 非标准已用层: 1", run.Output);
            Assert.Contains("总图设置 未配置 LISP 路径。", run.Output);
        }
    }
}
