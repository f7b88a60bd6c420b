/*
 * Plain data carriers for one chat exchange. A send request bundles the provider key, endpoint,
 * model, API key and a message list. Each message may carry attachments as raw bytes with a file
 * name and MIME type. A response keeps the assistant's text next to the raw response body. These
 * classes make no null or empty checks on any of these values.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Bribevo.Core.AiChat
{
    internal sealed class AiChatSendRequest
    {
        public string ProviderKey { get; set; }
        public string Endpoint { get; set; }
        public string Model { get; set; }
        public string ApiKey { get; set; }
        public List<AiChatMessage> Messages { get; set; }
    }

    internal sealed class AiChatMessage
    {
        public string Role { get; set; }
        public string Text { get; set; }
        public List<AiChatAttachment> Attachments { get; set; }
    }

    internal sealed class AiChatAttachment
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
    }

    internal sealed class AiChatResponse
    {
        public string AssistantText { get; set; }
        public string RawResponse { get; set; }
    }
}
