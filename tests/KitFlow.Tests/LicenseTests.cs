/*
 * Tests the licence code against per-user storage, with Isolation.ClearKitFlowData called before
 * each test. The cases cover the hardware id and clean-machine state, the demo usage counter,
 * online activation, refresh and deactivation against the local refusing server, offline token and
 * legacy key checks, clearing stored data, and the clock-rollback guard. BaseUrlOverride is
 * static, so it is reset both in the constructor and in Dispose, which stops one test's server
 * address from reaching the next test.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace KitFlow.Tests
{
    public class LicenseTests : IDisposable
    {
        private const string OnlineKey = "KF-ABCD-1234-EFGH-5678";
        private static readonly string LocalDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow");
        private static readonly string RoamingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KitFlow");

        public LicenseTests()
        {
            Isolation.ClearKitFlowData();
            LicenseClient.BaseUrlOverride = null;
        }

        public void Dispose() { LicenseClient.BaseUrlOverride = null; }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port, and the listener is
            // stopped at once so the server or the unreachable-address test can use that number.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static LicenseServer.LicenseServer StartServer()
        {
            int port = FreePort();
            var server = new LicenseServer.LicenseServer(port);
            // This points the client at the refusing server; the caller disposes the returned
            // server, while the override is cleared by Dispose or by the next constructor.
            LicenseClient.BaseUrlOverride = "http://127.0.0.1:" + port + "/";
            return server;
        }

        /// <summary>
        /// Decode and Encode are plain base64 over UTF-8 and are used to read and rewrite
        /// usage.dat, while Base64Url drops the padding and swaps + and / for - and _ to build
        /// token parts.
        /// </summary>
        private static string Decode(string token) => Encoding.UTF8.GetString(Convert.FromBase64String(token));
        private static string Encode(string raw) => Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
        private static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public void LicenseInfoOnACleanMachine()
        {
            string hwid = KitFlowLicense.GetHardwareId();

            // The id must be four groups of four uppercase hex digits, and it must be the same on
            // a second call.
            Assert.Matches(new Regex("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$"), hwid);
            Assert.Equal(hwid, KitFlowLicense.GetHardwareId());
            Assert.False(KitFlowLicense.IsLicensedFull());
            Assert.False(KitFlowLicense.IsActivated());
            Assert.Null(KitFlowLicense.InspectStoredToken());
            Assert.Equal(0, DemoUsage.Read());
        }

        [Fact]
        public void DemoCounterCountsUpAndKeepsTheHighestValidStore()
        {
            string localStore = Path.Combine(LocalDir, "usage.dat");
            // Each Increment returns the new count, giving 1, then 2, then 3, and first keeps the
            // local store as it was at count 1.
            Assert.Equal(1, DemoUsage.Increment());
            string first = File.ReadAllText(localStore);
            DemoUsage.Increment();
            Assert.Equal(3, DemoUsage.Increment());

            // An older store copied back and a deleted registry value do not lower the count.
            File.SetAttributes(localStore, FileAttributes.Normal);
            File.WriteAllText(localStore, first);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\KitFlow");
            // The local store now says 1 and the registry value is gone, yet Read still gives 3,
            // so another stored copy still holds 3 and the highest valid count wins.
            Assert.Equal(3, DemoUsage.Read());

            // A store edited to a higher count, or one bound to another hardware id, is ignored.
            string[] parts = Decode(first).Split('|');
            File.WriteAllText(Path.Combine(RoamingDir, "usage.dat"), Encode("40|" + parts[1] + "|" + parts[2]));
            File.WriteAllText(localStore, Encode("45|0000-0000-0000-0000|" + parts[2]));
            // The roaming store raised to 40 and the local store bound to another id are both
            // rejected, and no other valid store is left, so Read gives 0 rather than 1 or 3.
            Assert.Equal(0, DemoUsage.Read());
        }

        [Fact]
        public async Task OnlineKeyRefusedByTheServerStoresNothing()
        {
            using (var server = StartServer())
            {
                // The server refuses every key with license_not_found, so the client reports
                // Failed after exactly one request, and the checks after the using block show that
                // nothing was stored.
                var r = await LicenseClient.ActivateAsync(OnlineKey);

                Assert.False(r.Ok);
                Assert.Equal(LicenseClient.Outcome.Failed, r.Outcome);
                Assert.Equal("license_not_found", r.Code);
                Assert.Equal(1, server.Requests);
            }
            Assert.Null(KitFlowLicense.ReadLicenseKey());
            Assert.Null(KitFlowLicense.ReadToken());
            Assert.False(KitFlowLicense.IsLicensedFull());
        }

        [Fact]
        public async Task UnreachableServerOrEmptyKeyFailsWithItsCode()
        {
            // Nothing listens on the free port, so the request fails at the network level with the
            // Offline outcome and the network_error code.
            LicenseClient.BaseUrlOverride = "http://127.0.0.1:" + FreePort();
            var offline = await LicenseClient.ActivateAsync(OnlineKey);
            Assert.Equal(LicenseClient.Outcome.Offline, offline.Outcome);
            Assert.Equal("network_error", offline.Code);

            // This call still uses the unreachable address, so getting Failed with empty_key
            // instead of Offline shows that a whitespace-only key is rejected before any request
            // is made.
            var empty = await LicenseClient.ActivateAsync("  ");
            Assert.Equal(LicenseClient.Outcome.Failed, empty.Outcome);
            Assert.Equal("empty_key", empty.Code);
        }

        [Fact]
        public void OfflineTokensThatDoNotVerifyAreNotSaved()
        {
            string payload = "{\"v\":1,\"hwid\":\"" + KitFlowLicense.GetHardwareId() + "\",\"plan\":\"pro\",\"nbf\":0,\"exp\":4102444800}";
            // The payload carries this machine's id, so only the filler signature of 256 'x'
            // characters can fail it, and the result must be BadSignature rather than Malformed.
            string forged = Base64Url(payload) + "." + Base64Url(new string('x', 256));

            // Three parts, or no dot at all, is Malformed, so a token must be exactly two parts
            // separated by a dot.
            Assert.Equal(KitFlowLicense.TokenStatus.Malformed, KitFlowLicense.VerifyToken("a.b.c").Status);
            Assert.Equal(KitFlowLicense.TokenStatus.Malformed, KitFlowLicense.VerifyToken("no-dot-here").Status);
            Assert.Equal(KitFlowLicense.TokenStatus.BadSignature, KitFlowLicense.VerifyToken(forged).Status);
            Assert.False(KitFlowLicense.SaveToken("a.b.c"));
            Assert.False(KitFlowLicense.SaveToken(forged));
            Assert.Null(KitFlowLicense.ReadToken());
        }

        [Fact]
        public void LegacyPerpetualKeyThatDoesNotVerifyIsNotWritten()
        {
            // Neither a well-formed base64 string that does not verify nor text that is not base64
            // at all activates anything, and neither one writes license.key.
            Assert.False(KitFlowLicense.Activate(Convert.ToBase64String(new byte[256])));
            Assert.False(KitFlowLicense.Activate("not base64!"));
            Assert.False(File.Exists(Path.Combine(LocalDir, "license.key")));
            Assert.False(KitFlowLicense.IsActivated());
        }

        [Fact]
        public async Task DeactivationRefusedByTheServerKeepsTheKey()
        {
            // The key is saved first so the test can show that a deactivation refused by the
            // server leaves it in place.
            Assert.True(KitFlowLicense.SaveLicenseKey(OnlineKey));
            using (StartServer())
            {
                var r = await LicenseClient.DeactivateAsync(OnlineKey);
                Assert.False(r.Ok);
                Assert.Equal("license_not_found", r.Code);
            }
            Assert.Equal(OnlineKey, KitFlowLicense.ReadLicenseKey());
        }

        [Fact]
        public void ClearAllLocalRemovesWhatIsStored()
        {
            Assert.True(KitFlowLicense.SaveLicenseKey(OnlineKey));
            // These files are written directly, without the save checks, so ClearAllLocal has to
            // remove them whatever they hold and leave the directory with no files at all.
            File.WriteAllText(Path.Combine(LocalDir, "sub.token"), "stored.token");
            File.WriteAllText(Path.Combine(LocalDir, "license.key"), "c3RvcmVk");

            KitFlowLicense.ClearAllLocal();

            Assert.Null(KitFlowLicense.ReadLicenseKey());
            Assert.Null(KitFlowLicense.ReadToken());
            Assert.Empty(Directory.GetFiles(LocalDir));
        }

        [Fact]
        public async Task RefreshAsksTheServerOnlyWithAStoredKey()
        {
            using (var server = StartServer())
            {
                await LicenseClient.RefreshIfNeededAsync();
                // With no stored key, the refresh returns without contacting the server.
                Assert.Equal(0, server.Requests);

                KitFlowLicense.SaveLicenseKey(OnlineKey);
                await LicenseClient.RefreshIfNeededAsync();
                Assert.Equal(1, server.Requests);
                // With a key, the refresh makes one request, and because the server refuses it, no
                // token is stored.
                Assert.Null(KitFlowLicense.ReadToken());
            }
        }

        [Fact]
        public void ClockGuardDeniesARollbackOfMoreThanADayAndNeverLowersItsMark()
        {
            // Observe refuses a time more than one day below the highest mark it has seen:
            // now-day-1 is refused while now-day is exactly at the limit and allowed.
            const long day = 24 * 60 * 60;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            Assert.True(SubscriptionClockGuard.Observe(now));
            Assert.False(SubscriptionClockGuard.Observe(now - day - 1));
            Assert.True(SubscriptionClockGuard.Observe(now - day));
            // now+1000 raises the mark, so now is then 1000 s back and allowed, and now+1000-day-1
            // is one second past a day below the new mark and refused, which also shows the
            // earlier refusal never lowered the mark.
            Assert.True(SubscriptionClockGuard.Observe(now + 1000));
            Assert.True(SubscriptionClockGuard.Observe(now));
            Assert.False(SubscriptionClockGuard.Observe(now + 1000 - day - 1));
        }
    }
}
