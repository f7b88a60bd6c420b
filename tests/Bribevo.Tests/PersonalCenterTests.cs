/*
 * Exercises the personal-centre login, licence and text dialogs under each host, and the account
 * store on its own. A nested loopback SMTP responder receives the verification mails. While it
 * lives, environment variables point the store's mail sending at it, and it exposes the six-digit
 * code from the last message. Each dialog test registers its clicks with HostRun.WhenShown before
 * typing the host-prefixed command. The dialog is modal, and its message loop is what lets the
 * timer fire and drive it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Bribevo.Core.PersonalCenter;
using Xunit;

namespace Bribevo.Tests
{
    public class PersonalCenterTests
    {
        /// <summary>
        /// A loopback mail server: while it lives the store's mail settings point at it, and it
        /// keeps the six-digit code of the last mail it took.
        /// </summary>
        private sealed class MailCatcher : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port. The constructor reads the chosen one from
            /// LocalEndpoint after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Written by the serving thread and read by the test thread; volatile makes the test
            /// see the newest value.
            /// </summary>
            private volatile string _lastCode;

            public MailCatcher()
            {
                _listener.Start();
                Environment.SetEnvironmentVariable("BRIBEVO_SMTP_HOST", "127.0.0.1");
                Environment.SetEnvironmentVariable("BRIBEVO_SMTP_PORT", ((IPEndPoint)_listener.LocalEndpoint).Port.ToString());
                Environment.SetEnvironmentVariable("BRIBEVO_SMTP_FROM", "noreply@example.com");
                // A background thread, so a blocked accept cannot keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public string LastCode => _lastCode;

            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        // Connections are served one after another, each a full SMTP dialogue read
                        // until the client closes.
                        using (var client = _listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                            writer.WriteLine("220 ready");
                            var data = new System.Collections.Generic.List<string>();
                            var inData = false;
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Inside DATA, every line up to the lone "." is collected, headers
                                // included.
                                if (inData && line != ".")
                                {
                                    data.Add(line);
                                    continue;
                                }

                                if (inData)
                                {
                                    // The body is the base64 text after the headers' blank line.
                                    var body = Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(data.SkipWhile(text => text.Length > 0))));
                                    // An empty string results when the body has no six-digit run.
                                    _lastCode = Regex.Match(body, @"\d{6}").Value;
                                    inData = false;
                                }

                                // The closing "." falls through to here. It is neither DATA nor
                                // QUIT, so it is answered with 250, which accepts the message.
                                inData = line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase);
                                // 354 follows DATA, 221 follows QUIT, and every other command,
                                // greeting and envelope line alike, gets 250.
                                writer.WriteLine(inData ? "354 go on" : line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase) ? "221 bye" : "250 ok");
                            }
                        }
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            /// <summary>
            /// Stopping the listener makes the pending accept throw, which the catches in Serve
            /// swallow. Clearing the variables leaves the store with no mail server for the next
            /// test.
            /// </summary>
            public void Dispose()
            {
                _listener.Stop();
                foreach (var name in new[] { "BRIBEVO_SMTP_HOST", "BRIBEVO_SMTP_PORT", "BRIBEVO_SMTP_FROM" })
                {
                    Environment.SetEnvironmentVariable(name, null);
                }
            }
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void LoginRegistersWithTheMailedCodeLogsInRefusesAWrongPasswordAndResetsOnlyWithAFreshCode(string host, string prefix)
        {
            // Disposed when the method ends, after the whole dialog flow has run.
            using var mail = new MailCatcher();
            var run = new HostRun(host, new[] { "ZT-道路" });
            var email = "u" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            var statuses = new System.Collections.Generic.List<string>();
            // Registered before the command is typed, because Type does not return until the modal
            // dialog closes.
            HostRun.WhenShown<PersonalCenterLoginDialog>(dialog =>
            {
                HostRun.SetText(dialog, "emailTextBox", email);
                HostRun.Click(dialog, "requestCodeButton");
                // LastCode is read right after the click, so the mail must have been taken before
                // the click handler returns.
                HostRun.SetText(dialog, "codeTextBox", mail.LastCode);
                HostRun.SetText(dialog, "passwordTextBox", "pass-1");
                HostRun.SetText(dialog, "confirmPasswordTextBox", "pass-1");
                HostRun.Click(dialog, "registerButton");
                statuses.Add(HostRun.TextOf(dialog, "statusLabel"));
                HostRun.SetText(dialog, "passwordTextBox", "wrong");
                HostRun.Click(dialog, "loginButton");
                statuses.Add(HostRun.TextOf(dialog, "statusLabel"));
                HostRun.SetText(dialog, "passwordTextBox", "pass-1");
                HostRun.Click(dialog, "loginButton");
                statuses.Add(HostRun.TextOf(dialog, "statusLabel"));
                // A reset needs a fresh mailed code: the one spent on registering no longer counts.
                HostRun.SetText(dialog, "passwordTextBox", "pass-2");
                HostRun.SetText(dialog, "confirmPasswordTextBox", "pass-2");
                HostRun.Click(dialog, "resetButton");
                statuses.Add(HostRun.TextOf(dialog, "statusLabel"));
                HostRun.Click(dialog, "requestCodeButton");
                HostRun.SetText(dialog, "codeTextBox", mail.LastCode);
                HostRun.Click(dialog, "resetButton");
                statuses.Add(HostRun.TextOf(dialog, "statusLabel"));
                dialog.Close();
            });
            run.Type(prefix + "LOGIN");

            // The five statuses, in order: registration, a wrong password, the right one, a reset
            // without a fresh code, and a reset with one.
            Assert.Equal(new[] { "注册成功。", "密码错误。", "登录成功。", "请先获取邮箱验证码。", "密码已重置。" }, statuses);
        }

        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void LicenceDialogShowsTheMachineCodeAndRefusesAMadeUpCode(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            string machineCode = null, status = null, refusal = null;
            // The run's runtime folder is new, so there is no licence check file and any
            // activation code gets the same refusal.
            HostRun.WhenShown<PersonalCenterLicenseDialog>(dialog =>
            {
                machineCode = HostRun.TextOf(dialog, "machineCodeTextBox");
                status = HostRun.TextOf(dialog, "statusTextBox");
                HostRun.SetText(dialog, "activationCodeTextBox", "MADE-UP-ACTIVATION-CODE");
                HostRun.Click(dialog, "activateButton");
                refusal = HostRun.TextOf(dialog, "statusLabel");
                dialog.Close();
            });
            run.Type(prefix + "LICENSE");

            Assert.False(string.IsNullOrWhiteSpace(machineCode));
            Assert.StartsWith("未激活", status);
            Assert.Equal("未找到授权校验文件，请联系管理员。", refusal);
        }

        /// <summary>
        /// GstarCAD's row opens the legacy entry text, while the other two hosts open the manual.
        /// </summary>
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_MANUAL", "奕辰建筑 - 操作手册", "一、启动")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_DIALOG", "奕辰建筑 - 旧版本入口", "命令: BRIBEVO_GCAD_LAYER")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_MANUAL", "奕辰建筑 - 操作手册", "BRIBEVO_ZW_…")]
        public void ManualAndLegacyEntryOpenTheirText(string host, string command, string title, string expected)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            string shownTitle = null, content = null;
            HostRun.WhenShown<PersonalCenterTextDialog>(dialog =>
            {
                shownTitle = dialog.Text;
                content = HostRun.TextOf(dialog, "contentTextBox");
                dialog.Close();
            });
            run.Type(command);

            Assert.StartsWith(title, shownTitle);
            Assert.Contains(expected, content);
        }

        [Fact]
        public void RegistrationRefusesAWrongOrExpiredCodeAndLoginRemembersTheEmail()
        {
            var store = new PersonalCenterAccountStore();
            var email = "r" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            // Without a mail server no code is handed out.
            Assert.False(store.TryRequestRegisterVerificationCode(email, out var code, out _));
            // A failed request still sets the out code, to an empty string.
            Assert.Equal(string.Empty, code);

            using var mail = new MailCatcher();
            Assert.True(store.TryRequestRegisterVerificationCode(email, out code, out _));
            Assert.Equal(mail.LastCode, code);
            // Picks a six-digit code that is sure to differ from the real one.
            var wrong = code == "000000" ? "111111" : "000000";
            Assert.False(store.TryRegister(email, wrong, "p", "p", out _));

            // The code lives ten minutes: move its expiry into the past in the store's file.
            var path = Path.Combine(Bribevo.Core.Printing.SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(), "personal-center-auth.json");
            var serializer = new DataContractJsonSerializer(typeof(PersonalCenterAccountState));
            PersonalCenterAccountState state;
            using (var stream = File.OpenRead(path))
            {
                state = (PersonalCenterAccountState)serializer.ReadObject(stream);
            }

            // One minute before now, in UTC ticks, so the stored code counts as expired when the
            // store next reads the file.
            state.PendingRegisterVerifications.Single(item => item.Email == email).ExpiresUtcTicks = DateTime.UtcNow.AddMinutes(-1).Ticks;
            using (var stream = File.Create(path))
            {
                serializer.WriteObject(stream, state);
            }

            Assert.False(store.TryRegister(email, code, "p", "p", out var expiredMessage));

            // A new request issues a new code, which registration accepts.
            Assert.True(store.TryRequestRegisterVerificationCode(email, out code, out _));
            Assert.True(store.TryRegister(email, code, "p", "p", out _));
            Assert.False(store.TryLogin(email, "q", true, out var wrongPassword));
            Assert.Equal("密码错误。", wrongPassword);
            // Logging in with the upper-cased address succeeds. A second store instance returns
            // that spelling as the last email, so it comes from the store's saved state and not
            // from the first instance's memory.
            Assert.True(store.TryLogin(email.ToUpperInvariant(), "p", true, out _));
            Assert.Equal(email.ToUpperInvariant(), new PersonalCenterAccountStore().GetLastEmail());
        }
    }
}
