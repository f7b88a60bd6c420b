using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.PersonalCenter;
using Bribevo.Core.Standards;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartStandardJobTests
    {
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_STANDARD_PETROCHEM", "石化项目")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_STANDARD_COMMON", "通用规范")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_STANDARD_FINE_CHEM", "精细化工")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_STANDARD", "总览")]
        public void EachCategoryOpensTheManagerOnIt(string host, string command, string title)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            string selected = null;
            HostRun.WhenShown<SmartStandardRuleManagerDialog>(dialog =>
            {
                selected = HostRun.Descendants(dialog).OfType<ComboBox>().First().Text;
                dialog.Close();
            });
            run.Type(command);

            Assert.Contains(title, selected);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void RuleLibraryInitCreatesTheDatabasesAndStatusReportsThem(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            var texts = new System.Collections.Generic.List<string>();
            foreach (var command in new[] { "RULELIB_INIT", "RULELIB_STATUS", "PROJECT_STANDARD_STATUS" })
            {
                HostRun.WhenShown<PersonalCenterTextDialog>(dialog =>
                {
                    texts.Add(HostRun.TextOf(dialog, "contentTextBox"));
                    dialog.Close();
                });
                run.Type(prefix + command);
            }

            Assert.Contains("rule_lib.db", texts[0]);
            Assert.Contains("SiteDb.db", texts[0]);
            Assert.Contains("rule_lib.db", texts[1]);
            Assert.Equal(3, texts.Count);
        }
    }
}
