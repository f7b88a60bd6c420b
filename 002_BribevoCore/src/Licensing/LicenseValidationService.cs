/*
 * Activates and checks a signed license bound to this machine. Activation verifies the code
 * against candidate public keys, compares its machine code and expiry, then encrypts it for this
 * machine and saves it through ILicenseStore. Stored validation repeats those checks after
 * decrypting. It also rejects a clock running more than five minutes behind the last recorded
 * check, optionally requires feature flags, and saves a fresh check time on success.
 * RegistryLicenseStore keeps the blob as a JSON string under the current user's registry hive.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Bribevo.Core.Licensing
{
    public sealed class LicenseValidationService
    {
        private readonly ILicenseStore _licenseStore;
        /// <summary>
        /// Filled lazily by GetMachineCode. A null or whitespace value is rebuilt on the next call.
        /// </summary>
        private string _cachedMachineCode;

        public LicenseValidationService(ILicenseStore licenseStore)
        {
            _licenseStore = licenseStore ?? throw new ArgumentNullException(nameof(licenseStore));
        }

        public string GetMachineCode()
        {
            if (string.IsNullOrWhiteSpace(_cachedMachineCode))
            {
                _cachedMachineCode = LicenseMachineCodeService.BuildMachineCode();
            }

            return _cachedMachineCode;
        }

        /// <summary>
        /// Passes None with the feature check off, so only decryption, signature, machine, expiry
        /// and clock are checked. On success the stored check time is also rewritten.
        /// </summary>
        public string GetStatusSummary()
        {
            if (TryValidateStoredLicense(LicenseFeatureFlags.None, false, out var result))
            {
                return "已激活\r\n授权到期: " + (result.ExpiresUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "-") + "\r\n授权模块: " + LicenseRuntimeConfig.DescribeFeatureFlags(result.GrantedFeatures);
            }

            return "未激活\r\n原因: " + (result?.Message ?? "未找到本地授权。");
        }

        public bool ActivateLicense(string licenseCode, string publicKeyXml, out string message)
        {
            message = string.Empty;
            if (!TryParseAndVerifyWithTrustedKeys(licenseCode, publicKeyXml, out var grant, out var errorMessage))
            {
                // The default "no key" error survives only when the candidate list was empty,
                // because any verify attempt overwrites errorMessage. In that case, with no key
                // passed in, the message is swapped for a contact-the-administrator text.
                message = string.IsNullOrWhiteSpace(publicKeyXml) && string.Equals(errorMessage, "未找到 RSA 公钥。", StringComparison.Ordinal)
                    ? "未找到授权校验文件，请联系管理员。"
                    : errorMessage;
                return false;
            }

            var machineCode = GetMachineCode();
            if (!string.Equals(grant.MachineCode, machineCode, StringComparison.Ordinal))
            {
                message = "激活码与当前电脑不匹配，请联系管理员重新签发。";
                return false;
            }

            // The ticks are read as UTC, and the comparison is strict, so a code whose expiry
            // equals the current instant still activates.
            var expiresUtc = new DateTime(grant.ExpiresUtcTicks, DateTimeKind.Utc);
            if (DateTime.UtcNow > expiresUtc)
            {
                message = "激活码已过期。";
                return false;
            }

            // The trimmed code is encrypted with the machine code as input, so the stored blob can
            // only be decrypted again with the same machine code.
            var blob = LicenseCryptoService.EncryptLicenseForMachine(licenseCode.Trim(), machineCode);
            _licenseStore.Save(blob);
            message = "激活成功。\r\n到期时间: " + expiresUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            return true;
        }

        public bool TryValidateStoredLicense(LicenseFeatureFlags feature, bool requireFeatureCheck, out LicenseValidationResult result)
        {
            // The result starts as not-found, and each failing step overwrites only its message,
            // so callers always receive a non-null result.
            result = new LicenseValidationResult { IsValid = false, Message = "未找到本地授权。" };
            var blob = _licenseStore.Load();
            if (blob == null)
            {
                return false;
            }

            var machineCode = GetMachineCode();
            if (!LicenseCryptoService.TryDecryptLicenseForMachine(blob, machineCode, out var licenseCode))
            {
                result.Message = "本地授权已损坏或不属于当前电脑。";
                return false;
            }

            if (!TryParseAndVerifyWithTrustedKeys(licenseCode, LicenseRuntimeConfig.TryLoadPublicKeyXml(), out var grant, out var errorMessage))
            {
                result.Message = errorMessage;
                return false;
            }

            if (!string.Equals(grant.MachineCode, machineCode, StringComparison.Ordinal))
            {
                result.Message = "授权与当前电脑不匹配，请联系管理员重新激活。";
                return false;
            }

            var expiresUtc = new DateTime(grant.ExpiresUtcTicks, DateTimeKind.Utc);
            if (DateTime.UtcNow > expiresUtc)
            {
                result.Message = "授权已过期。";
                return false;
            }

            // Zero ticks mean no check has been recorded. Example: with the last check at 12:00, a
            // clock reading 11:54 gives 11:59 < 12:00 and locks, while 11:56 gives 12:01 and
            // passes.
            var lastVerifiedUtc = blob.LastVerifiedUtcTicks > 0 ? new DateTime(blob.LastVerifiedUtcTicks, DateTimeKind.Utc) : DateTime.MinValue;
            if (lastVerifiedUtc != DateTime.MinValue && DateTime.UtcNow.AddMinutes(5) < lastVerifiedUtc)
            {
                result.Message = "检测到系统时间回退，授权已锁定。";
                return false;
            }

            var grantedFeatures = (LicenseFeatureFlags)grant.FeatureFlags;
            // Every requested bit must be granted: asking for A|B when only A is granted fails.
            // None or requireFeatureCheck false skips this test.
            if (requireFeatureCheck && feature != LicenseFeatureFlags.None && (grantedFeatures & feature) != feature)
            {
                result.Message = "当前授权不包含该模块权限。\r\n已授权模块: " + LicenseRuntimeConfig.DescribeFeatureFlags(grantedFeatures);
                return false;
            }

            // Every successful check writes the current time back, which raises the baseline for
            // the rollback test above.
            blob.LastVerifiedUtcTicks = DateTime.UtcNow.Ticks;
            _licenseStore.Save(blob);

            result.IsValid = true;
            result.Message = "授权有效";
            result.GrantedFeatures = grantedFeatures;
            result.ExpiresUtc = expiresUtc;
            result.MachineCode = machineCode;
            return true;
        }

        public void ClearLocalLicense()
        {
            _licenseStore.Clear();
        }

        /// <summary>
        /// The preferred key is tried first, then configured keys not already listed, compared by
        /// exact string. The first key that verifies wins. When all fail, grant and errorMessage
        /// hold whatever the last attempt returned.
        /// </summary>
        private static bool TryParseAndVerifyWithTrustedKeys(string licenseCode, string preferredPublicKeyXml, out LicenseGrantDto grant, out string errorMessage)
        {
            grant = null;
            errorMessage = "未找到 RSA 公钥。";
            var candidates = new System.Collections.Generic.List<string>();

            if (!string.IsNullOrWhiteSpace(preferredPublicKeyXml))
            {
                candidates.Add(preferredPublicKeyXml);
            }

            foreach (var xml in LicenseRuntimeConfig.GetPublicKeyXmls())
            {
                if (!string.IsNullOrWhiteSpace(xml) && !candidates.Contains(xml))
                {
                    candidates.Add(xml);
                }
            }

            foreach (var xml in candidates)
            {
                if (LicenseCryptoService.TryParseAndVerifyLicenseCode(licenseCode, xml, out grant, out errorMessage))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class RegistryLicenseStore : ILicenseStore
    {
        private const string BlobValueName = "BlobJson";
        private const string RegistrySubKey = "Software\\Classes\\CLSID\\{24AA1CB9-9BB5-4C37-9D8C-15FD716FC7C3}\\License";

        /// <summary>
        /// CreateSubKey opens the path or creates it if missing. When it yields null, nothing is
        /// saved and no error is raised.
        /// </summary>
        public void Save(StoredLicenseBlobDto blob)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
            {
                if (key == null)
                {
                    return;
                }

                var blobJson = LicenseSerializationService.SerializeStoredBlob(blob);
                key.SetValue(BlobValueName, blobJson, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// A missing key returns null, which TryValidateStoredLicense reports as no local license.
        /// A missing or non-string value passes null to the deserializer.
        /// </summary>
        public StoredLicenseBlobDto Load()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey, false))
            {
                if (key == null)
                {
                    return null;
                }

                var blobJson = key.GetValue(BlobValueName) as string;
                return LicenseSerializationService.DeserializeStoredBlob(blobJson);
            }
        }

        /// <summary>
        /// The whole subkey tree is removed. The false argument makes a missing key no error, and
        /// any exception from the delete is caught and ignored.
        /// </summary>
        public void Clear()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(RegistrySubKey, false);
            }
            catch
            {
            }
        }
    }
}
