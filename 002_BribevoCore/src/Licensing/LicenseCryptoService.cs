/*
 * Issues license codes, checks them, and stores them encrypted for one machine. BuildLicenseCode
 * serializes a grant to JSON and signs its UTF-8 bytes with an RSA private key over SHA-256. It
 * wraps the payload text and the Base64 signature in an envelope and Base64-encodes the envelope's
 * JSON. TryParseAndVerifyLicenseCode undoes those layers and reads the grant only after the
 * signature matches. The encrypt and decrypt pair AES-CBC-encrypts a code under a key derived from
 * the machine code and guards it with a SHA-256 hash of the machine code, IV, ciphertext and
 * ApplicationSalt, so a blob opens only with the same machine string and salt.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using static System.Buffer;

namespace Bribevo.Core.Licensing
{
    public static class LicenseCryptoService
    {
        /// <summary>
        /// The signature covers the exact payload JSON string. That string travels inside the
        /// envelope, so the verifier hashes the same text instead of re-serializing the grant.
        /// </summary>
        public static string BuildLicenseCode(LicenseGrantDto grant, string privateKeyXml)
        {
            string payloadJson = LicenseSerializationService.SerializeGrant(grant);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadJson);
            byte[] signatureBytes;
            // FromXmlString replaces the key made by this constructor, so the modulus actually
            // used is the one in the imported XML.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                rsa.FromXmlString(privateKeyXml);
                // RSACryptoServiceProvider.SignData uses PKCS#1 v1.5 padding. VerifyData below
                // must use the same SHA-256 identifier or every code fails.
                signatureBytes = rsa.SignData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"));
            }

            string envelopeJson = LicenseSerializationService.SerializeEnvelope(new LicenseEnvelopeDto
            {
                PayloadJson = payloadJson,
                SignatureBase64 = Convert.ToBase64String(signatureBytes),
            });
            // The outer Base64 layer turns the envelope JSON into a single ASCII token that can be
            // pasted.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(envelopeJson));
        }

        /// <summary>
        /// The checks run in order: blank code, blank key, envelope shape, signature, then grant
        /// parse. Each failure returns false with its own message, and grant is non-null only on
        /// true. Only authenticity is checked here; MachineCode and ExpiresUtcTicks in the grant
        /// are returned as they are.
        /// </summary>
        public static bool TryParseAndVerifyLicenseCode(string licenseCode, string publicKeyXml, out LicenseGrantDto? grant, out string errorMessage)
        {
            grant = null;
            errorMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(licenseCode))
            {
                errorMessage = "激活码为空。";
                return false;
            }

            if (string.IsNullOrWhiteSpace(publicKeyXml))
            {
                errorMessage = "未找到 RSA 公钥。";
                return false;
            }

            try
            {
                // Trim drops whitespace around a pasted code. Bad Base64 throws and is reported
                // through the catch below.
                string envelopeJson = Encoding.UTF8.GetString(Convert.FromBase64String(licenseCode.Trim()));
                LicenseEnvelopeDto? envelope = LicenseSerializationService.DeserializeEnvelope(envelopeJson);
                if (envelope == null || string.IsNullOrWhiteSpace(envelope.PayloadJson) || string.IsNullOrWhiteSpace(envelope.SignatureBase64))
                {
                    errorMessage = "激活码结构无效。";
                    return false;
                }

                // Verification hashes the payload text exactly as carried. Changing any character
                // of the JSON, even whitespace, makes VerifyData return false.
                byte[] payloadBytes = Encoding.UTF8.GetBytes(envelope.PayloadJson);
                byte[] signatureBytes = Convert.FromBase64String(envelope.SignatureBase64);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                {
                    rsa.FromXmlString(publicKeyXml);
                    if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes))
                    {
                        errorMessage = "激活码验签失败。";
                        return false;
                    }
                }

                // The grant is deserialized only after the signature passes, so a grant never
                // comes from unsigned text.
                grant = LicenseSerializationService.DeserializeGrant(envelope.PayloadJson);
                if (grant == null)
                {
                    errorMessage = "授权数据解析失败。";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception is caught here, such as malformed Base64 or JSON or unreadable key
                // XML. Its message is appended so the cause stays visible.
                errorMessage = "激活码读取失败: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A null code is encrypted as an empty string. A fresh random IV is drawn on each call, so
        /// two encryptions of one code give different ciphertexts; the IV is stored beside them.
        /// LastVerifiedUtcTicks is stamped with the current UTC time and is not covered by the
        /// integrity hash.
        /// </summary>
        public static StoredLicenseBlobDto EncryptLicenseForMachine(string licenseCode, string machineCode)
        {
            byte[] plainBytes = Encoding.UTF8.GetBytes(licenseCode ?? string.Empty);
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = BuildAesKey(machineCode);
                aes.GenerateIV();

                using (ICryptoTransform? encryptor = aes.CreateEncryptor())
                using (MemoryStream output = new MemoryStream())
                using (CryptoStream cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                    // FlushFinalBlock writes the last PKCS7-padded block before ToArray; without
                    // it the tail would be missing. For example, a 100-byte code becomes 112 bytes
                    // of ciphertext.
                    cryptoStream.FlushFinalBlock();
                    byte[] cipherBytes = output.ToArray();
                    return new StoredLicenseBlobDto
                    {
                        CipherTextBase64 = Convert.ToBase64String(cipherBytes),
                        IvBase64 = Convert.ToBase64String(aes.IV),
                        IntegrityHashBase64 = BuildIntegrityHash(machineCode, aes.IV, cipherBytes),
                        LastVerifiedUtcTicks = DateTime.UtcNow.Ticks,
                    };
                }
            }
        }

        /// <summary>
        /// Returns false for a null blob, any blank field, a hash mismatch, or any exception, such
        /// as bad Base64, an IV that is not 16 bytes, or a padding error. licenseCode stays empty
        /// whenever the result is false.
        /// </summary>
        public static bool TryDecryptLicenseForMachine(StoredLicenseBlobDto blob, string machineCode, out string licenseCode)
        {
            licenseCode = string.Empty;
            if (blob == null || string.IsNullOrWhiteSpace(blob.CipherTextBase64) || string.IsNullOrWhiteSpace(blob.IvBase64) || string.IsNullOrWhiteSpace(blob.IntegrityHashBase64))
            {
                return false;
            }

            try
            {
                byte[] cipherBytes = Convert.FromBase64String(blob.CipherTextBase64);
                byte[] ivBytes = Convert.FromBase64String(blob.IvBase64);
                // The hash is recomputed with the caller's machine code. A blob copied to a
                // machine with a different code therefore fails here, by ordinal string
                // comparison, before AES runs.
                string expectedHash = BuildIntegrityHash(machineCode, ivBytes, cipherBytes);
                if (!string.Equals(expectedHash, blob.IntegrityHashBase64, StringComparison.Ordinal))
                {
                    return false;
                }

                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = BuildAesKey(machineCode);
                    aes.IV = ivBytes;

                    using (ICryptoTransform? decryptor = aes.CreateDecryptor())
                    using (MemoryStream input = new MemoryStream(cipherBytes))
                    using (CryptoStream cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
                    using (MemoryStream output = new MemoryStream())
                    {
                        // Padding is removed on the final read. A key that does not match usually
                        // makes this throw, and the outer catch turns that into false.
                        cryptoStream.CopyTo(output);
                        licenseCode = Encoding.UTF8.GetString(output.ToArray());
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Derives the key with PBKDF2-HMAC-SHA256: 50,000 iterations, the UTF-8 bytes of
        /// ApplicationSalt as salt, and 32 output bytes to match KeySize 256. The derivation is
        /// deterministic, so the same machine code always yields the same key. A null machine code
        /// is treated as empty.
        /// </summary>
        private static byte[] BuildAesKey(string machineCode)
        {
            byte[] saltBytes = Encoding.UTF8.GetBytes(LicenseRuntimeConfig.ApplicationSalt);
            using (Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(machineCode ?? string.Empty, saltBytes, 50000, HashAlgorithmName.SHA256))
            {
                return deriveBytes.GetBytes(32);
            }
        }

        /// <summary>
        /// Concatenates machine code, IV, ciphertext and salt with no separators; both callers rely
        /// on this exact order. For example, a 44-character machine code, a 16-byte IV and 112
        /// cipher bytes fill 172 bytes, and the salt bytes follow.
        /// </summary>
        private static string BuildIntegrityHash(string machineCode, byte[] ivBytes, byte[] cipherBytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] machineBytes = Encoding.UTF8.GetBytes(machineCode ?? string.Empty);
                byte[] saltBytes = Encoding.UTF8.GetBytes(LicenseRuntimeConfig.ApplicationSalt);
                byte[] combined = new byte[machineBytes.Length + ivBytes.Length + cipherBytes.Length + saltBytes.Length];
                BlockCopy(machineBytes, 0, combined, 0, machineBytes.Length);
                BlockCopy(ivBytes, 0, combined, machineBytes.Length, ivBytes.Length);
                BlockCopy(cipherBytes, 0, combined, machineBytes.Length + ivBytes.Length, cipherBytes.Length);
                BlockCopy(saltBytes, 0, combined, machineBytes.Length + ivBytes.Length + cipherBytes.Length, saltBytes.Length);
                return Convert.ToBase64String(sha256.ComputeHash(combined));
            }
        }
    }

    /// <summary>
    /// DataMember Order fixes the member order in the JSON that gets signed.
    /// DataContractJsonSerializer matches members by name on read, so renaming a member stops
    /// existing codes from filling it.
    /// </summary>
    [DataContract]
    public sealed class LicenseGrantDto
    {
        [DataMember(Order = 1)]
        public string? MachineCode { get; set; }

        [DataMember(Order = 2)]
        public long ExpiresUtcTicks { get; set; }

        [DataMember(Order = 3)]
        public int FeatureFlags { get; set; }

        [DataMember(Order = 4)]
        public string? RandomSalt { get; set; }

        [DataMember(Order = 5)]
        public long IssuedUtcTicks { get; set; }
    }

    /// <summary>
    /// The payload stays a string rather than a nested object, so the bytes verified are exactly
    /// the bytes that were signed.
    /// </summary>
    [DataContract]
    public sealed class LicenseEnvelopeDto
    {
        [DataMember(Order = 1)]
        public string? PayloadJson { get; set; }

        [DataMember(Order = 2)]
        public string? SignatureBase64 { get; set; }
    }

    /// <summary>
    /// The stored form of an encrypted code. The first three fields feed
    /// TryDecryptLicenseForMachine, and all three must be non-blank.
    /// </summary>
    [DataContract]
    public sealed class StoredLicenseBlobDto
    {
        [DataMember(Order = 1)]
        public string? CipherTextBase64 { get; set; }

        [DataMember(Order = 2)]
        public string? IvBase64 { get; set; }

        [DataMember(Order = 3)]
        public string? IntegrityHashBase64 { get; set; }

        [DataMember(Order = 4)]
        public long LastVerifiedUtcTicks { get; set; }
    }

    /// <summary>
    /// GrantedFeatures is typed as LicenseFeatureFlags, whereas LicenseGrantDto carries the flags
    /// as a plain int.
    /// </summary>
    public sealed class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public string? Message { get; set; }
        public LicenseFeatureFlags GrantedFeatures { get; set; }
        public DateTime? ExpiresUtc { get; set; }
        public string? MachineCode { get; set; }
    }
}
