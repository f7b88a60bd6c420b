/*
 * Drives the GstarCAD build through HostRun with typed commands. It checks the console output and
 * two side effects: the diagnostic log written while command recording is on, and the saved
 * drawing after two rail lines are joined.
 */
using System.IO;
using System.Linq;
using Bribevo.Core.Ui;
using Xunit;

namespace Bribevo.Tests
{
    public class GstarCadJobTests
    {
        [Fact]
        public void RecorderLogsTheCommandsRunWhileItRecords()
        {
            var run = new HostRun("GstarCAD", new[] { "ZT-道路" });
            // Remembers how long the log already is, so only entries written during this test are
            // read back; zero when no log exists yet.
            var logStart = File.Exists(UiPanelDiagnosticLogService.LogPath) ? new FileInfo(UiPanelDiagnosticLogService.LogPath).Length : 0;

            run.Type("BRIBEVO_GCAD_CMDREC_START", "BRIBEVO_GCAD_LAYER_ONALL", "BRIBEVO_GCAD_CMDREC_STATUS");
            Assert.Contains("浩辰命令记录状态: 开启", run.Output);
            run.Type("BRIBEVO_GCAD_CMDREC_STOP", "BRIBEVO_GCAD_LAYER_NATIVE");

            string log;
            // ReadWrite sharing lets this open succeed even if the log is still held open for
            // writing.
            using (var stream = new FileStream(UiPanelDiagnosticLogService.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(logStart, SeekOrigin.Begin);
                log = new StreamReader(stream).ReadToEnd();
            }

            Assert.Contains("WILL_START command=BRIBEVO_GCAD_LAYER_ONALL", log);
            Assert.Contains("ENDED command=BRIBEVO_GCAD_LAYER_ONALL", log);
            // The native layer command is typed after STOP, so its absence shows recording really
            // stopped.
            Assert.DoesNotContain("BRIBEVO_GCAD_LAYER_NATIVE", log);
            Assert.Contains("已停止记录浩辰命令", run.Output);
        }

        [Fact]
        public void RailJoinMovesTheNearEndsOfTwoLinesToTheirCrossing()
        {
            // y = x and y = 2(x - 10) cross at (20, 20); both lines' end points are the nearer ones.
            var run = new HostRun("GstarCAD", new[] { "扶手A", "扶手B" });
            var first = run.Handles["扶手A"];
            // Handles maps a layer to its line's handle, typed as the answer to each pick prompt;
            // picking one line twice must be refused.
            run.Type("BRIBEVO_GCAD_STAIR_RAIL_JOIN", first, first);
            Assert.Contains("两次选择的是同一根直线", run.Output);

            run.Type("BRIBEVO_GCAD_STAIR_RAIL_JOIN", first, run.Handles["扶手B"]);

            var lines = File.ReadAllLines(run.Save()).Where(line => line.StartsWith("Line\t")).ToList();
            Assert.Contains(lines, line => line.Contains("start=0,0,0") && line.Contains("end=20,20,0"));
            Assert.Contains(lines, line => line.Contains("start=10,0,0") && line.Contains("end=20,20,0"));
            Assert.Contains("扶手直线已按交点自动连接", run.Output);
        }
    }
}
