using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Licensing;
using Bribevo.Core.Ui;

namespace Bribevo.Core.SmartRender
{
    /// <summary>
    /// The loopback web host behind the render portal: the entry page (route, prompt, activation
    /// state) and the proxy endpoint that stands between the page and the third-party image
    /// service. It listens on http://127.0.0.1:&lt;free port&gt;/ for the life of the process and
    /// serves only requests carrying a token it issued.
    /// </summary>
    internal sealed class SmartRenderLocalWebHost
    {
        internal const string EntryPath = "/render";
        internal const string GeneratePath = "/render/api/generate";
        internal const string NotActivatedMessage = "智慧效果图未激活";
        internal const string ServiceUnreachableMessage = "第三方生图服务不可达";

        private static readonly Dictionary<SmartRenderRouteKind, string> RouteLabels = new Dictionary<SmartRenderRouteKind, string>
        {
            [SmartRenderRouteKind.OpenAiImageGenerate] = "OpenAI 图像生成",
            [SmartRenderRouteKind.OpenAiImageGenerateAsync] = "OpenAI 图像生成（异步任务）",
            [SmartRenderRouteKind.GeminiNative] = "Gemini 原生接口",
            [SmartRenderRouteKind.GeminiChatCompatible] = "Gemini 对话兼容接口",
            [SmartRenderRouteKind.OpenAiImageEdit] = "OpenAI 图像编辑",
            [SmartRenderRouteKind.OpenAiChatCompletions] = "OpenAI 对话补全接口"
        };

        private readonly object _gate = new object();
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        // Reading the hardware can be slow, so the code is built once, on first display.
        private readonly Lazy<string> _machineCode = new Lazy<string>(LicenseMachineCodeService.BuildMachineCode);
        private HttpListener _listener;
        private int _port;

        private SmartRenderLocalWebHost()
        {
        }

        public static SmartRenderLocalWebHost Instance { get; } = new SmartRenderLocalWebHost();

        /// <summary>
        /// Starts the host on first use and returns a new entry URL,
        /// http://127.0.0.1:PORT/render?token=TOKEN&amp;host=PLATFORM, with a token never issued
        /// before. Tokens stay valid for the life of the process, so a reloaded page keeps working.
        /// The host platform, version and drawing name are read here, on the caller's thread.
        /// </summary>
        public string BuildFreshEntryUrl(ICadHostEnvironment environment)
        {
            EnsureStarted();
            var platform = GetPlatformName(environment?.Platform ?? HostCadPlatform.None);
            var token = CreateToken();
            // Each token keeps the host lines of its page, so serving never touches the CAD objects.
            _tokens[token] = "<p>宿主平台：" + Encode(platform) + "（版本 " + Encode(environment?.HostVersion, "Unknown") + "）</p>\n"
                + "<p>当前图纸：" + Encode(environment?.CurrentDrawingName, "（未打开图纸）") + "</p>\n";
            return "http://127.0.0.1:" + _port + EntryPath + "?token=" + token + "&host=" + Uri.EscapeDataString(platform);
        }

        private void EnsureStarted()
        {
            lock (_gate)
            {
                if (_listener != null)
                {
                    return;
                }

                // The free port is found by binding port 0; another process may take it before the
                // listener starts, so a few ports are tried.
                for (var attempt = 1; ; attempt++)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    var listener = new HttpListener();
                    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    try
                    {
                        listener.Start();
                    }
                    catch (HttpListenerException) when (attempt < 5)
                    {
                        listener.Close();
                        continue;
                    }

                    _listener = listener;
                    _port = port;
                    break;
                }

                var thread = new Thread(() => Listen(_listener)) { IsBackground = true, Name = "SmartRender local web host" };
                thread.Start();
                UiPanelDiagnosticLogService.Write("SmartRender local web host listening on port " + _port + ".");
            }
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(state => Serve((HttpListenerContext)state), context);
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath.TrimEnd('/');
                if (path != EntryPath && path != GeneratePath)
                {
                    Respond(response, 404, "text/plain", "未找到页面。");
                    return;
                }

                var token = request.QueryString["token"];
                string hostLines;
                if (string.IsNullOrEmpty(token) || !_tokens.TryGetValue(token, out hostLines))
                {
                    Respond(response, 403, "text/plain", "访问令牌无效，请从 CAD 中重新打开智慧效果图。");
                    return;
                }

                var expectedMethod = path == EntryPath ? "GET" : "POST";
                if (!string.Equals(request.HttpMethod, expectedMethod, StringComparison.OrdinalIgnoreCase))
                {
                    Respond(response, 405, "text/plain", "不支持的请求方式。");
                    return;
                }

                if (path == EntryPath)
                {
                    Respond(response, 200, "text/html", BuildPortalPage(token, hostLines));
                    return;
                }

                // Activation is checked before the request is read or forwarded anywhere.
                if (LoadStoredActivationState() == null)
                {
                    Respond(response, 403, "application/json", JsonMessage(NotActivatedMessage));
                    return;
                }

                // This is where the form (route, prompt) would be forwarded to the third-party image
                // service. Nothing leaves this machine: the service is not called, and the answer
                // is the one the proxy gives when the service cannot be reached.
                Respond(response, 502, "application/json", JsonMessage(ServiceUnreachableMessage));
            }
            catch (Exception ex)
            {
                UiPanelDiagnosticLogService.WriteException("SmartRender local web host " + request.Url.AbsolutePath, ex);
                response.Abort();
            }
        }

        /// <summary>
        /// A state is stored only after an activation code has been checked against a
        /// <see cref="SmartRenderActivationGrantDto"/> (machine code, expiry, generation count).
        /// This build keeps no activation store and makes no codes, so there is never a state and
        /// the render stays unactivated.
        /// </summary>
        private static SmartRenderActivationStateDto LoadStoredActivationState()
        {
            return null;
        }

        private string BuildPortalPage(string token, string hostLines)
        {
            var state = LoadStoredActivationState();
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\n<html lang=\"zh-CN\">\n<head><meta charset=\"utf-8\"><title>智慧效果图</title></head>\n<body>\n");
            html.Append("<h1>智慧效果图</h1>\n");
            html.Append("<p>本地代理网页方式接第三方生图接口。</p>\n");
            html.Append(hostLines);
            html.Append("<p>激活状态：").Append(state == null ? "未激活" : "已激活，已生成 " + state.UsedGenerationCount + " 次").Append("</p>\n");
            html.Append("<p>机器码：").Append(Encode(_machineCode.Value)).Append("</p>\n");
            html.Append("<form method=\"post\" action=\"").Append(GeneratePath).Append("?token=").Append(token).Append("\">\n");
            html.Append("<fieldset><legend>生图通道</legend>\n");
            foreach (SmartRenderRouteKind route in Enum.GetValues(typeof(SmartRenderRouteKind)))
            {
                html.Append("<label><input type=\"radio\" name=\"route\" value=\"").Append(route).Append('"')
                    .Append(route == SmartRenderRouteKind.OpenAiImageGenerate ? " checked" : string.Empty)
                    .Append("> ").Append(RouteLabels[route]).Append("</label>\n");
            }

            html.Append("</fieldset>\n<p><label>提示词<br><textarea name=\"prompt\" rows=\"6\" cols=\"80\"></textarea></label></p>\n");
            html.Append("<p><button type=\"submit\">生成效果图</button></p>\n</form>\n");
            if (state == null)
            {
                html.Append("<p>未激活时生成请求会被拒绝：").Append(NotActivatedMessage).Append("。</p>\n");
            }

            html.Append("</body>\n</html>\n");
            return html.ToString();
        }

        private static void Respond(HttpListenerResponse response, int statusCode, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = statusCode;
            response.ContentType = contentType + "; charset=utf-8";
            response.AddHeader("Cache-Control", "no-store");
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>The messages are fixed texts without quotes or backslashes, so no escaping is needed.</summary>
        private static string JsonMessage(string message)
        {
            return "{\"ok\":false,\"message\":\"" + message + "\"}";
        }

        /// <summary>Escapes only the markup characters, so Chinese text stays readable in the page source.</summary>
        private static string Encode(string value, string fallback = "")
        {
            return (string.IsNullOrWhiteSpace(value) ? fallback : value)
                .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private static string CreateToken()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>Aliases share a value, so the name is chosen here rather than by ToString.</summary>
        private static string GetPlatformName(HostCadPlatform platform)
        {
            switch (platform)
            {
                case HostCadPlatform.AutoCad:
                    return "AutoCAD";
                case HostCadPlatform.GstarCad:
                    return "GstarCAD";
                case HostCadPlatform.ZwCad:
                    return "ZWCAD";
                case HostCadPlatform.DynamicTch:
                    return "DynamicTch";
                default:
                    return "None";
            }
        }
    }
}
