/*
 * Checks two parts of licensing that need no server: offline codes without a valid signature are
 * refused with a specific status, and the registry storage keeps, normalizes and clears what it
 * saves. The constructor calls TestHome.Ensure for each test, and the storage test points
 * RegistryLicenseStorage at a fresh GUID subkey, so its values never meet those of other tests.
 */
using System;
using System.IO;
using MelleRix.License.Models;
using MelleRix.License.Offline;
using MelleRix.License.Storage;
using Xunit;

namespace MelleRix.Tests
{
    public class LicenseTests
    {
        private readonly string _home;

        public LicenseTests() { _home = TestHome.Ensure(); }

        /// <summary>
        /// Each row pairs a code with the status it must produce, and every row must also come back
        /// Invalid, unlicensed and unsuccessful.
        /// </summary>
        [Theory]
        [InlineData("VFOFF-99991231-LIFETIME-", "SIGNATURE_MISMATCH")]
        [InlineData("VFOFF-20991231-YEARLY-0123456789ABCDEF", "LEGACY_OFFLINE_CODE")]
        [InlineData("ABCDE-99991231-LIFETIME-00", "INVALID_OFFLINE_FORMAT")]
        public void AnOfflineCodeWithoutAValidSignatureIsRefused(string code, string status)
        {
            // The first row's code ends in a dash, so 512 'A' characters are appended as its
            // signature part; that row's expected status is SIGNATURE_MISMATCH, not a format
            // error.
            if (code.EndsWith("-")) code += new string('A', 512);

            LicenseCheckResult result = OfflineLicenseValidator.VerifyOfflineCode("VF-ABCD-EFGH-1234", "HWID-1234-5678", code);

            Assert.False(result.IsSuccess);
            Assert.False(result.IsLicensed);
            Assert.Equal(LicenseStatus.Invalid, result.Status);
            Assert.Equal(status, result.StatusCodeString);
        }

        [Fact]
        public void RegistryStorageKeepsWhatItSavesAndClearsIt()
        {
            // A new GUID subkey per run, so values cached by earlier tests or runs cannot satisfy
            // the assertions below.
            RegistryLicenseStorage.UseTestStorage(@"Software\MelleRix\Tests\Release228\" + Guid.NewGuid().ToString("N"));

            // The key goes in padded and in lower case and must read back trimmed and upper-cased:
            // " vf-abcd-efgh-1234 " becomes "VF-ABCD-EFGH-1234".
            RegistryLicenseStorage.SaveLicenseCache(" vf-abcd-efgh-1234 ", "ACTIVE", "yearly", "Sở Tài chính", "2027-12-31", 378);

            Assert.Equal("VF-ABCD-EFGH-1234", RegistryLicenseStorage.GetLicenseKey());
            Assert.Equal("ACTIVE", RegistryLicenseStorage.GetCachedStatus());
            Assert.Equal("Sở Tài chính", RegistryLicenseStorage.GetCachedCustomerName());
            Assert.Equal(378, RegistryLicenseStorage.GetCachedDaysLeft());
            Assert.False(RegistryLicenseStorage.IsOfflineLicense());
            Assert.NotNull(RegistryLicenseStorage.GetLastVerifiedTime());
            // HOME holds Mono's emulated registry, so the save must have created .mono/registry
            // under it.
            Assert.True(Directory.Exists(Path.Combine(_home, ".mono", "registry")));

            // With clearKey: true the key is removed as well, and the cached status becomes the
            // one passed in.
            RegistryLicenseStorage.PurgeLicenseCache("NO_LICENSE", clearKey: true);

            Assert.Equal("NO_LICENSE", RegistryLicenseStorage.GetCachedStatus());
            Assert.True(string.IsNullOrEmpty(RegistryLicenseStorage.GetLicenseKey()));
        }
    }
}
