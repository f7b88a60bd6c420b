/*
 * Sends chat conversations to OpenAI-style chat-completion endpoints and stores the chat panel's
 * provider settings as a JSON file. SendAsync checks the request, turns its messages into a JSON
 * body with BuildRequestJson and BuildOpenAiMessage, posts it through one shared HttpClient, and
 * pulls the reply text out with ExtractAssistantText and its two helpers. The fixed Providers
 * table supplies only the key lookup, the image-support check and names for logs and errors; the
 * URL and model actually sent come from the request. Settings are read and written with
 * DataContractJsonSerializer, while request and response bodies use JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using Bribevo.Core.Ui;

namespace Bribevo.Core.AiChat
{
    internal sealed class AiChatRuntimeService
    {
        /// <summary>
        /// Static, so every instance of the service shares one client and its 120-second timeout
        /// for every request.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        /// <summary>
        /// Five built-in entries, looked up by Key in ResolveProvider. Only the first entry sets
        /// supportsImages to false, so only that provider rejects attachments in SendAsync. The
        /// last entry has empty endpoint and model strings and is the only one marked as custom.
        /// </summary>
        private static readonly IReadOnlyList<AiChatProviderDefinition> Providers =
            new List<AiChatProviderDefinition>
            {
                new AiChatProviderDefinition(
                    "deepseek",
                    "DeepSeek",
                    "https://api.deepseek.com/chat/completions",
                    "deepseek-chat",
                    supportsImages: false,
                    isCustomProvider: false,
                    suggestedModels: new[] { "deepseek-chat", "deepseek-reasoner" },
                    description: "DeepSeek 官方 Chat Completions 接口，支持 deepseek-chat 与 deepseek-reasoner。"),
                new AiChatProviderDefinition(
                    "qwen",
                    "通义千问",
                    "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions",
                    "qwen-plus",
                    supportsImages: true,
                    isCustomProvider: false,
                    suggestedModels: new[] { "qwen-turbo", "qwen-plus", "qwen-max", "qwen-vl-plus-latest", "qwen-vl-max-latest" },
                    description: "阿里云 DashScope 官方兼容接口。文本模型与视觉模型统一在这里切换。"),
                new AiChatProviderDefinition(
                    "doubao",
                    "豆包(ARK)",
                    "https://ark.cn-beijing.volces.com/api/v3/chat/completions",
                    "ep-你的EndpointID",
                    supportsImages: true,
                    isCustomProvider: false,
                    suggestedModels: new[] { "ep-你的文本EndpointID", "ep-你的视觉EndpointID" },
                    description: "火山方舟官方 OpenAI 兼容接口。模型框实际填写的是你在方舟控制台创建的 Endpoint ID。"),
                new AiChatProviderDefinition(
                    "minimax",
                    "MiniMax",
                    "https://api.minimax.chat/v1/chat/completions",
                    "MiniMax-M1",
                    supportsImages: true,
                    isCustomProvider: false,
                    suggestedModels: new[] { "MiniMax-M1", "MiniMax-Text-01", "MiniMax-VL-01" },
                    description: "MiniMax 官方 Chat Completions 接口。可从下拉选择，也可按账号权限手工改模型名。"),
                new AiChatProviderDefinition(
                    "custom",
                    "自定义兼容",
                    string.Empty,
                    string.Empty,
                    supportsImages: true,
                    isCustomProvider: true,
                    suggestedModels: Array.Empty<string>(),
                    description: "兼容 OpenAI Chat Completions 的第三方接口。可自定义接口地址和模型名。")
            };

        private readonly ICadHostEnvironment _environment;
        private readonly string _settingsPath;
        /// <summary>
        /// The limit is raised to int.MaxValue because request bodies carry base64 image data and
        /// replies can be long. The library's default limit of about 2 MB would make Serialize or
        /// DeserializeObject throw on large payloads.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue
        };

        public AiChatRuntimeService(ICadHostEnvironment environment)
        {
            _environment = environment;
            // The settings file has a fixed name inside the runtime data directory, and both
            // LoadSettings and SaveSettings use it.
            _settingsPath = Path.Combine(
                SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
                "ai-chat-settings.json");
        }

        public IReadOnlyList<AiChatProviderDefinition> GetProviders()
        {
            return Providers;
        }

        /// <summary>
        /// Never throws for a bad file. A missing file, a file that deserializes to null, or any
        /// read or parse exception all return fresh defaults; only the exception case is logged.
        /// </summary>
        public AiChatSettings LoadSettings()
        {
            if (!File.Exists(_settingsPath))
            {
                return CreateDefaultSettings();
            }

            try
            {
                AiChatSettings settings = Deserialize<AiChatSettings>(File.ReadAllText(_settingsPath, Encoding.UTF8));
                if (settings == null)
                {
                    return CreateDefaultSettings();
                }

                NormalizeSettings(settings);
                return settings;
            }
            catch (Exception ex)
            {
                UiPanelDiagnosticLogService.WriteException("AiChat LoadSettings", ex);
                return CreateDefaultSettings();
            }
        }

        public void SaveSettings(AiChatSettings settings)
        {
            // Normalizes the caller's object in place, so the caller sees the filled-in defaults
            // after saving. A null argument throws here, before any file is touched. Unlike
            // LoadSettings, I/O errors while writing are not caught and reach the caller.
            NormalizeSettings(settings);
            string directory = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_settingsPath, Serialize(settings), Encoding.UTF8);
            UiPanelDiagnosticLogService.Write("AiChat settings saved: " + _settingsPath);
        }

        public string BuildHostSummary()
        {
            // Four lines of text, one per item, each starting with a fixed label. The values are
            // passed through as the environment reports them.
            return
                "宿主: " + _environment.Platform + Environment.NewLine +
                "版本: " + _environment.HostVersion + Environment.NewLine +
                "图纸: " + _environment.CurrentDrawingName + Environment.NewLine +
                "日志: " + UiPanelDiagnosticLogService.LogPath;
        }

        /// <summary>
        /// Throws InvalidOperationException with a user-facing message for each failed check, in a
        /// fixed order: null request, unknown provider, blank key, blank endpoint, blank model,
        /// then images sent to a text-only provider. These checks run before the try block, so they
        /// are not logged by its catch.
        /// </summary>
        public async Task<AiChatResponse> SendAsync(AiChatSendRequest request)
        {
            if (request == null)
            {
                throw new InvalidOperationException("发送参数不能为空。");
            }

            AiChatProviderDefinition provider = ResolveProvider(request.ProviderKey);
            if (provider == null)
            {
                throw new InvalidOperationException("未找到对应的 AI 供应商。");
            }

            // Key, endpoint and model are trimmed before the blank checks, so a value of only
            // spaces counts as missing.
            string apiKey = (request.ApiKey ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("请先输入对应供应商的 SK 密钥。");
            }

            string endpoint = (request.Endpoint ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                throw new InvalidOperationException("接口地址不能为空。");
            }

            string model = (request.Model ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(model))
            {
                throw new InvalidOperationException("模型名不能为空。");
            }

            // Any message with at least one attachment counts as an image request. The
            // attachment's MIME type is not checked here.
            bool hasImages = false;
            foreach (AiChatMessage message in request.Messages ?? new List<AiChatMessage>())
            {
                if (message != null && message.Attachments != null && message.Attachments.Count > 0)
                {
                    hasImages = true;
                    break;
                }
            }

            if (!provider.SupportsImages && hasImages)
            {
                throw new InvalidOperationException(
                    provider.DisplayName + " 当前供应商按文本接口接入，不支持图片输入。");
            }

            string json = BuildRequestJson(provider, request);
            // The log line records the provider, endpoint, model, message count and image flag,
            // but not the key or the message text.
            UiPanelDiagnosticLogService.Write(
                "AiChat request provider=" + provider.Key +
                ", endpoint=" + endpoint +
                ", model=" + model +
                ", messageCount=" + (request.Messages == null ? 0 : request.Messages.Count) +
                ", hasImages=" + hasImages);

            try
            {
                using (var message = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {
                    // TryAddWithoutValidation is used for the headers, so none of their values are
                    // checked by the header parser before sending.
                    message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                    message.Headers.TryAddWithoutValidation("Accept", "application/json");
                    message.Headers.TryAddWithoutValidation("User-Agent", "BRIBEVO-AiChat/1.0");
                    message.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    // ConfigureAwait(false) means the code after each await may run on a
                    // thread-pool thread. The code below touches no Windows Forms controls, and it
                    // has to stay that way. When the 120-second timeout runs out, HttpClient
                    // cancels the send and the exception goes to the catch block below.
                    using (HttpResponseMessage response = await HttpClient.SendAsync(message).ConfigureAwait(false))
                    {
                        string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        UiPanelDiagnosticLogService.Write(
                            "AiChat response provider=" + provider.Key +
                            ", status=" + ((int)response.StatusCode) +
                            ", success=" + response.IsSuccessStatusCode);

                        // The log gets at most 2000 characters of the error body plus "...", but
                        // the exception message carries the full body, the numeric status and the
                        // reason phrase.
                        if (!response.IsSuccessStatusCode)
                        {
                            UiPanelDiagnosticLogService.Write(
                                "AiChat upstream error body=" + Truncate(responseText, 2000));

                            throw new InvalidOperationException(
                                "AI 接口调用失败: " +
                                ((int)response.StatusCode) + " " + response.ReasonPhrase +
                                Environment.NewLine +
                                responseText);
                        }

                        // A body that is not valid JSON throws inside DeserializeObject, and that
                        // exception is logged and rethrown by the catch below.
                        string assistantText = ExtractAssistantText(responseText);
                        if (string.IsNullOrWhiteSpace(assistantText))
                        {
                            UiPanelDiagnosticLogService.Write(
                                "AiChat response parse empty. body=" + Truncate(responseText, 2000));
                            // A successful call whose reply can't be found still returns a
                            // response, with a placeholder text instead of an empty string, so
                            // callers always get something to show.
                            assistantText = "接口已返回，但没有解析到可显示的回复内容。";
                        }

                        return new AiChatResponse
                        {
                            AssistantText = assistantText.Trim(),
                            RawResponse = responseText
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                UiPanelDiagnosticLogService.WriteException("AiChat SendAsync", ex);
                // A bare throw keeps the original stack trace. Exceptions thrown inside the try,
                // including the HTTP status failure above, are logged once here and again wherever
                // the caller logs them.
                throw;
            }
        }

        /// <summary>
        /// Builds a body of the form {"model":…,"messages":[…],"temperature":0.5}. The temperature
        /// is fixed and can't be changed through the request. Messages keep their order, and a null
        /// list gives an empty array.
        /// </summary>
        private string BuildRequestJson(AiChatProviderDefinition provider, AiChatSendRequest request)
        {
            var messages = new List<Dictionary<string, object>>();
            foreach (AiChatMessage message in request.Messages ?? new List<AiChatMessage>())
            {
                messages.Add(BuildOpenAiMessage(message));
            }

            var root = new Dictionary<string, object>
            {
                ["model"] = request.Model,
                ["messages"] = messages,
                ["temperature"] = 0.5
            };

            return _serializer.Serialize(root);
        }

        /// <summary>
        /// For a null message, role falls back to "user" and content to an empty string. A message
        /// with no attachments gets a plain string as content. Otherwise content becomes an array:
        /// a text part first, if the text is not blank, then one image_url part per attachment. For
        /// example, text "hi" with two images gives three parts.
        /// </summary>
        private static Dictionary<string, object> BuildOpenAiMessage(AiChatMessage message)
        {
            var result = new Dictionary<string, object>
            {
                ["role"] = string.IsNullOrWhiteSpace(message?.Role) ? "user" : message.Role
            };

            bool hasImages = message?.Attachments != null && message.Attachments.Count > 0;
            if (!hasImages)
            {
                result["content"] = message?.Text ?? string.Empty;
                return result;
            }

            var content = new List<Dictionary<string, object>>();
            if (!string.IsNullOrWhiteSpace(message.Text))
            {
                content.Add(new Dictionary<string, object>
                {
                    ["type"] = "text",
                    ["text"] = message.Text
                });
            }

            foreach (AiChatAttachment attachment in message.Attachments)
            {
                content.Add(new Dictionary<string, object>
                {
                    ["type"] = "image_url",
                    ["image_url"] = new Dictionary<string, object>
                    {
                        ["url"] = BuildDataUrl(attachment)
                    }
                });
            }

            result["content"] = content;
            return result;
        }

        /// <summary>
        /// JavaScriptSerializer maps JSON objects to dictionaries and arrays to object[]. A
        /// top-level array or scalar therefore fails the cast and yields an empty string. The
        /// shapes are tried in order: choices, then candidates, then top-level reply, output_text
        /// and text keys. The first non-blank text found wins.
        /// </summary>
        private string ExtractAssistantText(string responseJson)
        {
            var root = _serializer.DeserializeObject(responseJson) as IDictionary<string, object>;
            if (root == null)
            {
                return string.Empty;
            }

            string openAiText = TryExtractOpenAiChoice(root);
            if (!string.IsNullOrWhiteSpace(openAiText))
            {
                return openAiText;
            }

            string geminiText = TryExtractGeminiCandidate(root);
            if (!string.IsNullOrWhiteSpace(geminiText))
            {
                return geminiText;
            }

            object reply;
            if (root.TryGetValue("reply", out reply) && reply != null)
            {
                return reply.ToString();
            }

            object outputText;
            if (root.TryGetValue("output_text", out outputText) && outputText != null)
            {
                return outputText.ToString();
            }

            object text;
            if (root.TryGetValue("text", out text) && text != null)
            {
                return text.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads only choices[0].message.content. A string is returned as it is. An array of parts
        /// has its non-null text values joined with Environment.NewLine, and parts without text are
        /// skipped. For example, [{"text":"a"},{"type":"image"},{"text":"b"}] gives "a", a newline,
        /// then "b". Any other value type is returned through ToString.
        /// </summary>
        private static string TryExtractOpenAiChoice(IDictionary<string, object> root)
        {
            object choicesObj;
            if (!root.TryGetValue("choices", out choicesObj))
            {
                return string.Empty;
            }

            object[] choices = choicesObj as object[];
            if (choices == null || choices.Length == 0)
            {
                return string.Empty;
            }

            var firstChoice = choices[0] as IDictionary<string, object>;
            if (firstChoice == null)
            {
                return string.Empty;
            }

            object messageObj;
            if (!firstChoice.TryGetValue("message", out messageObj))
            {
                return string.Empty;
            }

            var message = messageObj as IDictionary<string, object>;
            object contentObj;
            if (message == null || !message.TryGetValue("content", out contentObj) || contentObj == null)
            {
                return string.Empty;
            }

            string contentText = contentObj as string;
            if (contentText != null)
            {
                return contentText;
            }

            object[] contentItems = contentObj as object[];
            if (contentItems == null)
            {
                return contentObj.ToString();
            }

            var sb = new StringBuilder();
            foreach (object item in contentItems)
            {
                var dict = item as IDictionary<string, object>;
                object textObj;
                if (dict != null && dict.TryGetValue("text", out textObj) && textObj != null)
                {
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.Append(textObj.ToString());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Follows candidates[0].content.parts[].text and joins every non-null text with
        /// Environment.NewLine. A missing level or a level of the wrong type at any point returns
        /// an empty string, so ExtractAssistantText moves on to the top-level keys.
        /// </summary>
        private static string TryExtractGeminiCandidate(IDictionary<string, object> root)
        {
            object candidatesObj;
            if (!root.TryGetValue("candidates", out candidatesObj))
            {
                return string.Empty;
            }

            object[] candidates = candidatesObj as object[];
            if (candidates == null || candidates.Length == 0)
            {
                return string.Empty;
            }

            var firstCandidate = candidates[0] as IDictionary<string, object>;
            object contentObj;
            if (firstCandidate == null || !firstCandidate.TryGetValue("content", out contentObj))
            {
                return string.Empty;
            }

            var content = contentObj as IDictionary<string, object>;
            object partsObj;
            if (content == null || !content.TryGetValue("parts", out partsObj))
            {
                return string.Empty;
            }

            object[] parts = partsObj as object[];
            if (parts == null || parts.Length == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (object part in parts)
            {
                var partDict = part as IDictionary<string, object>;
                object textObj;
                if (partDict != null && partDict.TryGetValue("text", out textObj) && textObj != null)
                {
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }
                    sb.Append(textObj.ToString());
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Blank MIME types default to image/png, and null data encodes as an empty payload. For
        /// example, bytes 1, 2, 3 with no MIME type give "data:image/png;base64,AQID".
        /// </summary>
        private static string BuildDataUrl(AiChatAttachment attachment)
        {
            string mime = string.IsNullOrWhiteSpace(attachment?.MimeType)
                ? "image/png"
                : attachment.MimeType;
            string base64 = Convert.ToBase64String(attachment?.Data ?? Array.Empty<byte>());
            return "data:" + mime + ";base64," + base64;
        }

        /// <summary>
        /// A linear search that ignores case, so "DeepSeek" matches the key "deepseek". A null key
        /// matches no entry and returns null, which SendAsync reports as an unknown provider.
        /// </summary>
        private AiChatProviderDefinition ResolveProvider(string providerKey)
        {
            foreach (AiChatProviderDefinition provider in Providers)
            {
                if (string.Equals(provider.Key, providerKey, StringComparison.OrdinalIgnoreCase))
                {
                    return provider;
                }
            }

            return null;
        }

        private static AiChatSettings CreateDefaultSettings()
        {
            return new AiChatSettings
            {
                SelectedProviderKey = "deepseek",
                ProviderSettings = new List<AiChatProviderSettings>()
            };
        }

        /// <summary>
        /// Repairs the only two fields the rest of this class depends on: a null provider list
        /// becomes empty, and a blank selected key falls back to the same default that
        /// CreateDefaultSettings uses.
        /// </summary>
        private static void NormalizeSettings(AiChatSettings settings)
        {
            if (settings.ProviderSettings == null)
            {
                settings.ProviderSettings = new List<AiChatProviderSettings>();
            }

            if (string.IsNullOrWhiteSpace(settings.SelectedProviderKey))
            {
                settings.SelectedProviderKey = "deepseek";
            }
        }

        /// <summary>
        /// The JSON is written to a memory stream, and the stream's bytes are then decoded as UTF-8
        /// to give a string.
        /// </summary>
        private static string Serialize<T>(T instance)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, instance);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Blank input and a deserialized object of another type both return default(T), which is
        /// null for AiChatSettings, and LoadSettings turns that into defaults. Malformed JSON
        /// throws from ReadObject, and LoadSettings catches it.
        /// </summary>
        private static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }

            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                object result = serializer.ReadObject(stream);
                return result is T ? (T)result : default(T);
            }
        }

        /// <summary>
        /// Null or whitespace-only values, and values no longer than maxLength, come back
        /// unchanged, with null turned into an empty string. Longer values are cut and marked, so a
        /// 2500-character body with maxLength 2000 becomes 2003 characters long.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, Math.Max(0, maxLength)) + "...";
        }

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(120)
            };
        }
    }
}
