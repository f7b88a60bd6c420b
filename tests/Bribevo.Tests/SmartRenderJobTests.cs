/*
 * Drives each of the three hosts to its render command, waits for the embedded browser page to
 * load, and checks that the unactivated product is refused both in the page and over the local
 * HTTP server behind it. The page's URL supplies the address and query for the direct requests, so
 * those requests have to come after the page has loaded.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Bribevo.Tests
{
    public class SmartRenderJobTests
    {
        [Theory]
        [InlineData("AutoCAD", "BRIBEVO_")]
        [InlineData("GstarCAD", "BRIBEVO_GCAD_")]
        [InlineData("ZWCAD", "BRIBEVO_ZW_")]
        public void PortalShowsTheLocalPageAndRefusesGenerationWithoutActivation(string host, string prefix)
        {
            var run = new HostRun(host, new[] { "ZT-道路" });
            run.Type(prefix + "RENDER");
            // The panel opened by the command is taken to be the last visible WebView2 across
            // every open form.
            var browser = Application.OpenForms.Cast<Form>().SelectMany(form => HostRun.Descendants(form).OfType<WebView2>()).Last(view => view.Visible);
            var watch = Stopwatch.StartNew();
            // Pumps the message loop for up to 20 seconds until the page has text. If the page
            // never loads, the asserts below fail instead of the test hanging.
            while (browser.DocumentText.Length == 0 && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }

            Assert.Contains("智慧效果图面板已打开。", run.Output);
            Assert.Contains("未激活", browser.DocumentText);
            var source = browser.Source;
            Assert.Equal("127.0.0.1", source.Host);
            using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                // Reuses the page's own query string, so the only difference from the page's
                // request is the call itself, and the refusal comes from the missing activation.
                // The second request swaps in a forged token and also expects 403.
                var generate = new Uri(source, "/render/api/generate" + source.Query);
                var response = client.PostAsync(generate, new StringContent("{}")).Result;
                Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
                Assert.Contains("智慧效果图未激活", response.Content.ReadAsStringAsync().Result);
                Assert.Equal(HttpStatusCode.Forbidden, client.GetAsync(new Uri(source, "/render?token=forged")).Result.StatusCode);
            }

            browser.FindForm().Close();
        }
    }
}
