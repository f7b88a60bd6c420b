// Stand-in for the AI providers (not a real provider): a loopback HTTP server speaking the
// OpenAI-compatible chat-completions protocol of AiChatRuntimeService. Its reply is computed from
// the request: it restates the last user message and counts the messages and images, or, to a
// request for a JSON review with "issues", lists one issue for each space of the drawing sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AiProvider
{
    /// <summary>
    /// Loopback chat-completions server bound to 127.0.0.1 only. POST to a path ending in
    /// "chat/completions" with "Authorization: Bearer &lt;key&gt;" answers 200 with one choice whose
    /// content is "收到: " + last user text + "（共 N 条消息，M 张图片）", or the review of <see cref="Review"/>.
    /// </summary>
    public sealed class AiProviderServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly int _port;
        private Thread _thread;
        private int _requestCount;

        /// <summary>Creates the server; port 0 picks a free loopback port.</summary>
        public AiProviderServer(int port = 0)
        {
            _port = port != 0 ? port : FindFreePort();
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
        }

        /// <summary>The endpoint to put in the provider setting.</summary>
        public string ChatCompletionsUrl => "http://127.0.0.1:" + _port + "/v1/chat/completions";

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "AiProviderServer" };
            _thread.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (var server = new AiProviderServer(port))
            {
                server.Start();
                Console.WriteLine(server.ChatCompletionsUrl);
                while (Console.In.ReadLine() != null) { }
            }
        }

        private static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; } // stopped
                try { Handle(context); }
                catch (Exception ex)
                {
                    try { Reply(context, 500, Error(ex.Message, "server_error")); } catch (Exception) { }
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.TrimEnd('/').EndsWith("chat/completions", StringComparison.Ordinal))
            {
                Reply(context, 404, Error("Unknown path: " + request.HttpMethod + " " + request.Url.AbsolutePath, "invalid_request_error"));
                return;
            }

            string auth = request.Headers["Authorization"] ?? string.Empty;
            // Any non-empty key after "Bearer " is accepted here, while the OpenAI
            // chat-completions service checks the key itself and answers 401 for a key it does not
            // know.
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Substring(7).Trim().Length == 0)
            {
                Reply(context, 401, Error("Missing or empty API key: expected \"Authorization: Bearer <key>\".", "invalid_request_error"));
                return;
            }

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            IDictionary<string, object> root;
            object[] messages;
            try
            {
                root = _serializer.DeserializeObject(body) as IDictionary<string, object>;
                object messagesObj = null;
                messages = root != null && root.TryGetValue("messages", out messagesObj) ? messagesObj as object[] : null;
            }
            catch (Exception ex)
            {
                Reply(context, 400, Error("Invalid JSON body: " + ex.Message, "invalid_request_error"));
                return;
            }
            if (messages == null)
            {
                Reply(context, 400, Error("The body must be a JSON object with a \"messages\" array.", "invalid_request_error"));
                return;
            }

            string lastUserText = string.Empty;
            int imageCount = 0;
            foreach (object item in messages)
            {
                var message = item as IDictionary<string, object>;
                if (message == null) continue;
                object role, content;
                message.TryGetValue("role", out role);
                message.TryGetValue("content", out content);
                var texts = new List<string>();
                if (content is string s) texts.Add(s);
                else if (content is object[] parts)
                {
                    foreach (object partObj in parts)
                    {
                        var part = partObj as IDictionary<string, object>;
                        object type, text;
                        if (part == null || !part.TryGetValue("type", out type)) continue;
                        if ("text".Equals(type) && part.TryGetValue("text", out text) && text != null) texts.Add(text.ToString());
                        else if ("image_url".Equals(type)) imageCount++;
                    }
                }
                if ("user".Equals(role)) lastUserText = string.Join("\n", texts);
            }

            object model;
            // A request without "model" is not rejected here; the reply simply carries null as its
            // model, whereas the OpenAI service answers a missing model with a 400 error.
            root.TryGetValue("model", out model);
            // The reply has no "created" timestamp and no "usage" token counts, both of which the
            // OpenAI chat-completions response includes, so code that reads them gets nothing from
            // this stub.
            var reply = new Dictionary<string, object>
            {
                ["id"] = "chatcmpl-stub-" + Interlocked.Increment(ref _requestCount),
                ["object"] = "chat.completion",
                ["model"] = model,
                ["choices"] = new object[]
                {
                    new Dictionary<string, object>
                    {
                        ["index"] = 0,
                        ["message"] = new Dictionary<string, object>
                        {
                            ["role"] = "assistant",
                            ["content"] = Review(lastUserText) ?? "收到: " + lastUserText + "（共 " + messages.Length + " 条消息，" + imageCount + " 张图片）"
                        },
                        ["finish_reason"] = "stop"
                    }
                }
            };
            Reply(context, 200, reply);
        }

        /// <summary>
        /// A message that asks for a JSON review with "issues" and ends with the drawing as a JSON
        /// line holding building_model gets that review: one issue for each space, with the first
        /// handle it contains, its name and its door count. Null for any other message.
        /// </summary>
        private string Review(string text)
        {
            var start = text.LastIndexOf("\n{", StringComparison.Ordinal);
            var drawing = text.Contains("\"issues\"") && start >= 0 ? _serializer.DeserializeObject(text.Substring(start + 1)) as IDictionary<string, object> : null;
            object model = null, spaces = null;
            if (drawing == null || !drawing.TryGetValue("building_model", out model) || !(model is IDictionary<string, object> building) || !building.TryGetValue("spaces", out spaces))
            {
                return null;
            }

            var issues = new List<object>();
            foreach (var item in spaces as object[] ?? new object[0])
            {
                var space = (IDictionary<string, object>)item;
                var handles = (object[])space["contained_handles"];
                issues.Add(new Dictionary<string, object>
                {
                    ["handle"] = handles.Length > 0 ? handles[0] : null,
                    ["component_type"] = "空间",
                    ["space_name"] = space["space_name"],
                    ["is_mandatory_clause"] = false,
                    ["objective_fact"] = space["room_id"] + " 有门 " + ((object[])space["door_handles"]).Length + " 个。",
                    ["problem"] = "请核对" + space["space_name"] + "的疏散门数量与宽度。",
                    ["suggest"] = "对照疏散计算复核该空间的出口。"
                });
            }

            return _serializer.Serialize(new Dictionary<string, object>
            {
                ["summary"] = new Dictionary<string, object> { ["audit_scope"] = "空间 " + issues.Count + " 个", ["total_issues"] = issues.Count },
                ["issues"] = issues
            });
        }

        private static Dictionary<string, object> Error(string message, string type)
        {
            return new Dictionary<string, object>
            {
                ["error"] = new Dictionary<string, object> { ["message"] = message, ["type"] = type }
            };
        }

        private void Reply(HttpListenerContext context, int status, object payload)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(_serializer.Serialize(payload));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }
    }
}
