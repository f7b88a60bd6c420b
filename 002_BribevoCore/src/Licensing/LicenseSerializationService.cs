/*
 * Converts the three license DTOs to and from JSON with DataContractJsonSerializer, using UTF-8 in
 * both directions. Reads return null for blank input or for a result of another type. Malformed
 * JSON throws from ReadObject and is not caught here, so callers must handle it.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;

namespace Bribevo.Core.Licensing
{
    public static class LicenseSerializationService
    {
        public static string SerializeGrant(LicenseGrantDto grant)
        {
            return Serialize(grant);
        }

        public static LicenseGrantDto? DeserializeGrant(string json)
        {
            return Deserialize<LicenseGrantDto>(json);
        }

        public static string SerializeEnvelope(LicenseEnvelopeDto envelope)
        {
            return Serialize(envelope);
        }

        public static LicenseEnvelopeDto? DeserializeEnvelope(string json)
        {
            return Deserialize<LicenseEnvelopeDto>(json);
        }

        public static string SerializeStoredBlob(StoredLicenseBlobDto blob)
        {
            return Serialize(blob);
        }

        public static StoredLicenseBlobDto? DeserializeStoredBlob(string json)
        {
            return Deserialize<StoredLicenseBlobDto>(json);
        }

        private static string Serialize<T>(T instance)
        {
            // The JSON member order follows the DataMember Order values. This text is what
            // BuildLicenseCode signs.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, instance);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static T? Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                object? value = serializer.ReadObject(stream);
                // The type check yields null instead of an invalid cast if the serializer returns
                // some other object.
                return value is T typed ? typed : default(T);
            }
        }
    }
}
