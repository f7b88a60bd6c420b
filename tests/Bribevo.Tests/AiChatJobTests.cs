/*
 * Drives the AI chat panel through its named controls and checks what it shows. One test runs once
 * per host command prefix: it starts a local AiProviderServer, saves it as the custom provider and
 * waits for the reply to appear in the conversation box. The other test leaves the key empty and
 * waits for the status label's prompt. Both tests find the panel through Panel, and both poll with
 * WaitFor because the send finishes asynchronously.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using AiProvider;
using Xunit;

namespace Bribevo.Tests
{
    public class AiChatJobTests
    {
        /// <summary>
        /// Takes the last visible open form that holds exactly one control named sendButton at any
        /// depth. If no form matches, Last throws, so the test fails before it touches any control.
        /// </summary>
        private static Form Panel() => Application.OpenForms.Cast<Form>().Last(form => form.Visible && form.Controls.Find("sendButton", true).Length == 1);

        /// <summary>
        /// Pumps the panel's messages until the condition holds, for the reply of an async send.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // After 20 seconds the loop stops without throwing, so a reply that never comes is
            // reported by the assertion that follows.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void QuestionToTheCustomProviderGetsItsReply(string host, string prefix)
        {
            using (var provider = new AiProviderServer())
            {
                provider.Start();
                var run = new HostRun(host, new[] { "ZT-道路" });
                run.Type(prefix + "AICHAT");
                var panel = Panel();
                HostRun.Choose(panel, "providerComboBox", "自定义兼容");
                HostRun.SetText(panel, "endpointTextBox", provider.ChatCompletionsUrl);
                ((ComboBox)panel.Controls.Find("modelComboBox", true).Single()).Text = "stand-in-model";
                HostRun.SetText(panel, "apiKeyTextBox", "sk-test");
                HostRun.Click(panel, "saveButton");
                HostRun.SetText(panel, "questionTextBox", "这栋楼多高？");
                HostRun.Click(panel, "sendButton");

                // The wait looks only for the AI: marker, and the next line then checks the whole
                // reply. This keeps a missing reply apart from a wrong one.
                WaitFor(() => HostRun.TextOf(panel, "conversationTextBox").Contains("AI:"));
                Assert.Contains("AI: 收到: 这栋楼多高？（共 1 条消息，0 张图片）", HostRun.TextOf(panel, "conversationTextBox"));
                panel.Close();
            }
        }

        [Fact]
        public void MissingKeyIsReportedWithoutSending()
        {
            var run = new HostRun("AutoCAD", new[] { "ZT-道路" });
            run.Type("BRIBEVO_AICHAT");
            var panel = Panel();
            HostRun.Choose(panel, "providerComboBox", "自定义兼容");
            // The key box is emptied explicitly because the panel may have loaded a key that was
            // saved earlier.
            HostRun.SetText(panel, "apiKeyTextBox", string.Empty);
            HostRun.SetText(panel, "questionTextBox", "你好");
            HostRun.Click(panel, "sendButton");

            // Any non-empty status text ends the wait.
            WaitFor(() => HostRun.TextOf(panel, "statusLabel").Length > 0);
            Assert.Contains("请先输入对应供应商的 SK 密钥。", HostRun.TextOf(panel, "statusLabel"));
            panel.Close();
        }
    }
}
