/*
 * Persisted chat settings, serialized through data contracts that write members in their Order
 * numbers. They hold the selected provider key plus a list of per-provider entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Bribevo.Core.AiChat
{
    [DataContract]
    internal sealed class AiChatSettings
    {
        [DataMember(Order = 1)] public string SelectedProviderKey { get; set; }
        [DataMember(Order = 2)] public List<AiChatProviderSettings> ProviderSettings { get; set; }
    }

    [DataContract]
    internal sealed class AiChatProviderSettings
    {
        /// <summary>
        /// Matches an entry to a provider by key; nothing here stops two entries from sharing a
        /// key.
        /// </summary>
        [DataMember(Order = 1)] public string ProviderKey { get; set; }
        [DataMember(Order = 2)] public string Endpoint { get; set; }
        [DataMember(Order = 3)] public string Model { get; set; }
        [DataMember(Order = 4)] public string ProtectedApiKey { get; set; }
    }
}
