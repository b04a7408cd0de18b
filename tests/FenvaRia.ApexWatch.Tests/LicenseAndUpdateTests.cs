/*
 * Tests LicenseService and LicenseToken against a temporary folder and a local StandInServer that
 * counts requests. UpdateChecker is tested against a StandInServer that serves files from a
 * folder. The license tests stay on paths that send nothing: code format checks, loading a stored
 * file, token verification and code normalization. The update test rewrites the served version
 * file between checks and follows the resulting state, the Changed count and the failure after the
 * server goes away.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;
using FenvaRia.ApexWatch.StandIn;
using Xunit;

namespace FenvaRia.ApexWatch.Tests
{
    public class LicenseTests : IDisposable
    {
        private readonly string _folder = TestFolder.Create();
        private readonly StandInServer _server;
        private readonly LicenseService _license;

        public LicenseTests()
        {
            _license = new LicenseService(_folder);   // as the plugin creates it
            // The server listens on the URL the service was configured with, so any request the
            // service sends is counted in Requests.
            _server = StandInServer.License(_license.ServerUrl);
        }

        public void Dispose()
        {
            _server.Dispose();
            TestFolder.Delete(_folder);
        }

        // An activation that reaches the stand-in, and a deactivation of a stored code, run
        // LicenseService.CallAsync, which reads ApexWatchPlugin.Version: that class holds WPF
        // windows and cannot be loaded under Mono, so they are not tested here.
        [Fact]
        public async Task AMalformedCodeIsRefusedWithoutARequest()
        {
            Assert.Equal("http://localhost:47830/", _license.ServerUrl);
            // A code shorter than the full pattern is refused with the localized format message
            // before any network call, as Requests staying at 0 confirms.
            Assert.Equal(Loc.T("lic_err_format"), await _license.ActivateAsync("AW-1234"));
            Assert.Equal(0, _server.Requests);
            Assert.False(_license.IsUsable);
        }

        [Fact]
        public void AStoredTokenThatDoesNotVerifyLoadsAsExpired()
        {
            // The file holds the code on its first line and the token on its second. The token
            // does not verify, so Load keeps the code but marks the status Expired.
            File.WriteAllLines(_license.FilePath, new[] { "AW-1234-5678-ABCD", "ZGF0YQ.c2ln" });
            _license.Load();
            Assert.Equal(LicenseStatus.Expired, _license.Status);
            Assert.Equal("AW-1234-5678-ABCD", _license.Code);
            Assert.False(_license.IsUsable);
        }

        [Fact]
        public void TokensWithoutAValidSignatureOrShapeAreRefused()
        {
            // Tokens take the form data "." signature. A 342-character signature that does not
            // verify, a missing signature part, an extra third part and an empty string must each
            // give null.
            string data = "QVdMMXxBVy0xMjM0LTU2NzgtQUJDRHxwbHVnaW58UEMtMXxBbm5hfDF8OTk5OTk5OTk5OXww";
            string fakeSignature = new string('A', 342);
            DateTime now = DateTime.UtcNow;
            Assert.Null(LicenseToken.Verify(data + "." + fakeSignature, "plugin", "PC-1", now));
            Assert.Null(LicenseToken.Verify(data, "plugin", "PC-1", now));
            Assert.Null(LicenseToken.Verify(data + "." + fakeSignature + ".x", "plugin", "PC-1", now));
            Assert.Null(LicenseToken.Verify("", "plugin", "PC-1", now));
        }

        [Fact]
        public void CodesAreNormalized()
        {
            // Normalizing upper-cases the code, drops spaces and hyphens, and returns the
            // AW-xxxx-xxxx-xxxx form. With only 12 characters, a leading AW is treated as part of
            // the body. Too few characters, or null, gives "".
            Assert.Equal("AW-1234-5678-ABCD", LicenseService.NormalizeCode("aw-1234 5678 abcd"));
            Assert.Equal("AW-1234-5678-ABCD", LicenseService.NormalizeCode("12345678abcd"));
            Assert.Equal("AW-AW12-3456-7890", LicenseService.NormalizeCode("AW1234567890"));
            Assert.Equal("", LicenseService.NormalizeCode("AW-1234-5678"));
            Assert.Equal("", LicenseService.NormalizeCode(null));
        }
    }

    public class UpdateTests : IDisposable
    {
        private readonly string _folder = TestFolder.Create();

        public void Dispose() { TestFolder.Delete(_folder); }

        [Fact]
        public async Task TheCheckComparesTheServersVersion()
        {
            var updates = new UpdateChecker();
            Assert.True(updates.IsConfigured);
            // The version file is named after the last segment of the update URL's path, and the
            // server below serves _folder at that URL's root.
            string json = Path.Combine(_folder, Path.GetFileName(new Uri(updates.ServerUrl).LocalPath));
            int changes = 0;
            updates.Changed += () => changes++;

            using (StandInServer.Files(new Uri(new Uri(updates.ServerUrl), "/").ToString(), _folder))
            {
                File.WriteAllText(json, "{\"version\":\"99.0.0\",\"url\":\"FenvaRia.ApexWatch.Setup.exe\"}");
                await updates.CheckAsync();
                Assert.Equal(UpdateState.Available, updates.State);
                Assert.Equal("99.0.0", updates.LatestVersion);
                // One check raises Changed twice.
                Assert.Equal(2, changes);

                // The running assembly version, cut to three parts, equals the served version, so
                // the state becomes UpToDate.
                string running = typeof(UpdateChecker).Assembly.GetName().Version.ToString(3);
                File.WriteAllText(json, "{\"version\":\"" + running + "\",\"url\":\"x.exe\"}");
                await updates.CheckAsync();
                Assert.Equal(UpdateState.UpToDate, updates.State);
            }

            // Once the server is disposed, the check fails, records error text and leaves IsBusy
            // false.
            await updates.CheckAsync();
            Assert.Equal(UpdateState.Failed, updates.State);
            Assert.NotEmpty(updates.Error);
            Assert.False(updates.IsBusy);
        }
    }
}
