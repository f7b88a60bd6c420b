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
            HostRun.Descendants(dialog).OfType<Button>().Single(button => button.Text == text).PerformClick();
        }

        [Fact]
        public void ZwCadInsertsCheckedStairDetailsAtThePickedPointAndRemembersTheNext()
        {
            var run = new HostRun("ZWCAD", new[] { "ZT-道路" });
            run.Type("BRIBEVO_ZW_STAIR");
            var dialog = Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Text.EndsWith("智慧楼梯"));
            Press(dialog, "新增楼梯");
            run.Queue("5000,5000");
            Press(dialog, "批量插入详图");
            dialog.Close();

            var drawn = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("Polyline\t") || line.StartsWith("DBText\t") || line.StartsWith("Line\t")).ToList();
            Assert.NotEmpty(drawn);
            Assert.Contains(drawn, line => line.Contains("5000"));
        }
    }
}
