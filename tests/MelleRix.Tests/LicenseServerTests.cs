using System;
using System.Net;
using System.Net.Sockets;
using MelleRix.License;
using MelleRix.License.Client;
using MelleRix.License.Models;
using MelleRix.License.Storage;
using MelleRix.LicenseServer;
using Xunit;

namespace MelleRix.Tests
{
    /// <summary>
    /// These tests set a process-wide environment variable and the static test registry root, so
    /// they run alone, after the parallel collections.
    /// </summary>
    [CollectionDefinition("LicenseServer", DisableParallelization = true)]
    public class LicenseServerCollection { }

    /// <summary>
    /// The client against the refusing stand-in (stubs/LicenseServer), reached through
    /// MELLERIX_LICENSE_SERVER, as the add-in uses it.
    /// </summary>
    [Collection("LicenseServer")]
    public class LicenseServerTests : IDisposable
    {
        private const string Key = "VF-ABCD-EFGH-1234";
        private readonly string? _previousServer;
        private readonly RefusingLicenseServer _server = new RefusingLicenseServer();

        public LicenseServerTests()
        {
            TestHome.Ensure();
            RegistryLicenseStorage.UseTestStorage(@"Software\MelleRix\Tests\Release228\" + Guid.NewGuid().ToString("N"));
            _previousServer = Environment.GetEnvironmentVariable(BrivinexClient.ServerVariable);
            _server.Start(FreeLoopbackPort());
            Environment.SetEnvironmentVariable(BrivinexClient.ServerVariable, _server.Url);
        }

        public void Dispose()
        {
            _server.Stop();
            Environment.SetEnvironmentVariable(BrivinexClient.ServerVariable, _previousServer);
        }

        [Fact]
        public void OnlineActivationIsRefusedAndTheRefusalIsStored()
        {
            LicenseCheckResult activation = new LicenseManager().ActivateOnline(Key);

            Assert.False(activation.IsSuccess);
            Assert.False(activation.IsLicensed);
            Assert.Equal("UNSIGNED_SERVER_RESPONSE", activation.StatusCodeString);
            Assert.NotEqual("ACTIVE", RegistryLicenseStorage.GetCachedStatus());

            LicenseCheckResult startup = new LicenseManager().CheckLicenseAtStartup();

            Assert.False(startup.IsSuccess);
            Assert.False(startup.IsLicensed);
            Assert.Equal("UNSIGNED_SERVER_RESPONSE", RegistryLicenseStorage.GetCachedStatus());
            Assert.Equal("", RegistryLicenseStorage.GetSignedActiveResponse());
            Assert.Equal(new[] { "POST /api/license/activate.php", "POST /api/license/check.php" }, _server.Requests);
        }

        [Fact]
        public void TheStartupCheckWithoutAKeySendsNoRequest()
        {
            LicenseCheckResult startup = new LicenseManager().CheckLicenseAtStartup();

            Assert.False(startup.IsLicensed);
            Assert.Equal("NO_LICENSE", startup.StatusCodeString);
            Assert.Empty(_server.Requests);
        }

        [Fact]
        public void DeviceTransferStatusIsRefused()
        {
            RegistryLicenseStorage.SaveLicenseKey(Key);

            DeviceTransferStatus status = new LicenseManager().GetDeviceTransferStatus();

            // An unsigned answer is read like an unreachable server: nothing is decided from it.
            Assert.Equal(DeviceTransferState.Unknown, status.State);
            Assert.True(status.IsNetworkError);
            Assert.False(RegistryLicenseStorage.IsMarkedTransferred());
            Assert.Equal(new[] { "POST /api/license/transfer.php action=status" }, _server.Requests);
        }

        [Fact]
        public void TheUpdateCheckGetsOnlyAnUnsignedManifestAndRefusesIt()
        {
            // Ribbon_CheckUpdate's two steps: fetch the manifest, then verify it before anything
            // is downloaded or started.
            var manifest = new BrivinexClient().CheckVersion();

            Assert.NotNull(manifest);
            Assert.Equal("1", manifest!["manifest_version"]);
            Assert.False(manifest.ContainsKey("update_signature"));
            Assert.Equal(new[] { "GET /version.json" }, _server.Requests);

            // Well formed and on the allowed host, so the missing signature is what refuses it
            // (an empty signature can't be checked at all; Mono's RSA reports that as an error).
            Assert.False(MelleRix.Addin.UpdateManifestVerifier.TryVerify(manifest, out var verified, out string error));
            Assert.Null(verified);
            Assert.False(string.IsNullOrEmpty(error));

            // A signature of the right length that doesn't match fails the signature check itself.
            manifest["update_signature"] = Convert.ToBase64String(new byte[256]);
            Assert.False(MelleRix.Addin.UpdateManifestVerifier.TryVerify(manifest, out verified, out error));
            Assert.Null(verified);
            Assert.Equal("Chữ ký bản cập nhật không hợp lệ.", error);
        }

        [Fact]
        public void WithTheServerStoppedTheClientReportsTheNetworkErrorAndGraceRefuses()
        {
            _server.Stop();
            // A cached ACTIVE status without a signed response: grace must not pass on it.
            RegistryLicenseStorage.SaveLicenseCache(Key, "ACTIVE", "yearly", "", "2099-12-31", 365);

            var manager = new LicenseManager();
            LicenseCheckResult direct = new BrivinexClient().CheckLicense(manager.GetMachineHwid(), Key);
            LicenseCheckResult startup = manager.CheckLicenseAtStartup();

            Assert.Equal("NETWORK_ERROR", direct.StatusCodeString);
            Assert.Equal("NETWORK_ERROR", startup.StatusCodeString);
            Assert.False(startup.IsSuccess);
            Assert.False(startup.IsLicensed);
            Assert.StartsWith("Không thể xác minh bản quyền ngoại tuyến", startup.Message);
            Assert.Empty(_server.Requests);
        }

        internal static int FreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
