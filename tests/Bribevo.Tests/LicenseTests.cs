/*
 * Runs license validation against a cleared registry store, checking that nothing validates and
 * nothing is saved when no license is stored or the code is malformed.
 */
using Bribevo.Core.Licensing;
using Xunit;

namespace Bribevo.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void MissingStoredLicenseIsRefused()
        {
            var store = new RegistryLicenseStore();
            // Clearing first keeps the result independent of any license already in the registry.
            store.Clear();
            var service = new LicenseValidationService(store);

            Assert.False(service.TryValidateStoredLicense(LicenseFeatureFlags.None, false, out var result));
            Assert.False(result.IsValid);
            Assert.Equal("未找到本地授权。", result.Message);
            // With no license, the status summary begins with 未激活.
            Assert.StartsWith("未激活", service.GetStatusSummary());
        }

        [Fact]
        public void WrongActivationCodeIsRefusedAndNothingIsStored()
        {
            var store = new RegistryLicenseStore();
            store.Clear();
            var service = new LicenseValidationService(store);

            // A refused activation still returns a non-blank message, and Load afterwards returns
            // null.
            Assert.False(service.ActivateLicense("NOT-A-LICENSE-CODE", null, out var message));
            Assert.False(string.IsNullOrWhiteSpace(message));
            Assert.Null(store.Load());
        }
    }
}
