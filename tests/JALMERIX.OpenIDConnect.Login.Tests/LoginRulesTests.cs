/*
 * Checks rules of the login library that need no sign-in server. It covers which refresh-token
 * sub-paths the OIDCLogin constructor refuses, and how GetOidcClientOptions sets scope and
 * validation flags per server type. It also checks that CryptProtectFile round-trips data and
 * refuses data over DATALIMIT, and that NetworkHelper picks free ports in 55000–55999. Each test
 * builds its inputs directly and checks the result, with no shared state between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// Mono makes its DPAPI user key on first use without a lock, so two tests protecting data at once
// can each make their own key and one of them cannot read its data back: these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALMERIX.OpenIDConnect.Login.Tests
{
    public class LoginRulesTests
    {
        /// <summary>
        /// Null and empty give ArgumentNullException. A parent-relative path, an absolute path, a
        /// path with another extension and a path with no extension all give ArgumentException. An
        /// accepted sub-path must therefore stay under the base folder and end in .token.
        /// </summary>
        [Theory]
        [InlineData(null, typeof(ArgumentNullException))]
        [InlineData("", typeof(ArgumentNullException))]
        [InlineData("../outside.token", typeof(ArgumentException))]
        [InlineData("/tmp/absolute.token", typeof(ArgumentException))]
        [InlineData("Tests/refresh.txt", typeof(ArgumentException))]
        [InlineData("Tests/refresh", typeof(ArgumentException))]
        public void RefreshTokenPath_OutsideBaseFolderOrWithoutTokenExtension_IsRefused(string subPath, Type expected)
        {
            // The redirect URL, the empty launcher and the NullLogger only fill the other
            // constructor arguments; the sub-path alone decides the outcome.
            Assert.Throws(expected, () => new OIDCLogin("http://127.0.0.1:55000/", subPath, url => { }, new NullLogger()));
        }

        [Theory]
        [InlineData(OIDCLoginRequestMessage.OIDCServer.Generic, "openid profile offline_access")]
        [InlineData(OIDCLoginRequestMessage.OIDCServer.Azure, "openid profile offline_access")]
        [InlineData(OIDCLoginRequestMessage.OIDCServer.OneLogin, "openid profile")]
        public void Scope_LeavesOutOfflineAccessOnlyForOneLogin(OIDCLoginRequestMessage.OIDCServer server, string expected)
        {
            // For OneLogin the offline scope is written "Offline_Access", so the expected "openid
            // profile" shows it is dropped even in another letter case. For the other servers it
            // stays, and all scopes are joined with single spaces.
            var request = new OIDCLoginRequestMessage { Scopes = { "openid", "profile", server == OIDCLoginRequestMessage.OIDCServer.OneLogin ? "Offline_Access" : "offline_access" } };

            Assert.Equal(expected, OIDCLogin.GetOidcClientOptions(server, request, "http://127.0.0.1:55000/").Scope);
        }

        /// <summary>
        /// Each row gives the expected loadProfile, validateEndpoints, validateIssuerName and
        /// validateTokenIssuerName flags. Generic keeps all four on, Okta turns off only endpoint
        /// validation, and Azure turns all four off.
        /// </summary>
        [Theory]
        [InlineData(OIDCLoginRequestMessage.OIDCServer.Generic, true, true, true, true)]
        [InlineData(OIDCLoginRequestMessage.OIDCServer.Okta, true, false, true, true)]
        [InlineData(OIDCLoginRequestMessage.OIDCServer.Azure, false, false, false, false)]
        public void Options_FollowTheServerType(OIDCLoginRequestMessage.OIDCServer server, bool loadProfile, bool validateEndpoints, bool validateIssuerName, bool validateTokenIssuerName)
        {
            var request = new OIDCLoginRequestMessage { Authority = "http://127.0.0.1:5005", ClientID = "client" };

            var options = OIDCLogin.GetOidcClientOptions(server, request, "http://127.0.0.1:55000/");

            // Authority and client id come from the request and the redirect URI from the
            // argument, whatever the server type.
            Assert.Equal(("http://127.0.0.1:5005", "client", "http://127.0.0.1:55000/"), (options.Authority, options.ClientId, options.RedirectUri));
            Assert.Equal(loadProfile, options.LoadProfile);
            Assert.Equal(validateEndpoints, options.Policy.Discovery.ValidateEndpoints);
            Assert.Equal(validateIssuerName, options.Policy.Discovery.ValidateIssuerName);
            Assert.Equal(validateTokenIssuerName, options.Policy.ValidateTokenIssuerName);
        }

        [Fact]
        public async Task CryptProtectFile_RoundTrips_AndRefusesMoreThanItsLimit()
        {
            // The path's folder is new, so the first store must create it; the finally block
            // removes the whole folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "data.token");
            // 5000 bytes counting 0 to 255 over and over, so a truncated or partly overwritten
            // file reads back differently.
            byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            try
            {
                CryptProtectFile.EncryptAndStoreData(path, data);
                // The file's leading bytes must differ from the plain data, so the data is not
                // stored as it is.
                Assert.NotEqual(data, File.ReadAllBytes(path).Take(data.Length));
                Assert.Equal(data, CryptProtectFile.DecryptAndRetrieveData(path));
                Assert.Equal(data, await CryptProtectFile.DecryptAndRetrieveDataAsync(path));
                // Deleting the file first makes the async store also start from a missing file.
                File.Delete(path);
                await CryptProtectFile.EncryptAndStoreDataAsync(path, data);
                Assert.Equal(data, CryptProtectFile.DecryptAndRetrieveData(path));
                // a shorter value replaces a longer one whole
                CryptProtectFile.EncryptAndStoreData(path, data.Take(10).ToArray());
                Assert.Equal(data.Take(10), CryptProtectFile.DecryptAndRetrieveData(path));
                // Storing the full data and then 20 bytes checks that the async write also drops
                // the old, longer contents.
                await CryptProtectFile.EncryptAndStoreDataAsync(path, data);
                await CryptProtectFile.EncryptAndStoreDataAsync(path, data.Take(20).ToArray());
                Assert.Equal(data.Take(20), CryptProtectFile.DecryptAndRetrieveData(path));

                // DATALIMIT + 1 is the smallest size over the limit; both the sync and async
                // stores must throw IOException for it.
                byte[] tooLarge = new byte[CryptProtectFile.DATALIMIT + 1];
                Assert.Throws<IOException>(() => CryptProtectFile.EncryptAndStoreData(path, tooLarge));
                await Assert.ThrowsAsync<IOException>(() => CryptProtectFile.EncryptAndStoreDataAsync(path, tooLarge));
                // A file of that size written directly must make the async read throw IOException
                // too.
                File.WriteAllBytes(path, tooLarge);
                await Assert.ThrowsAsync<IOException>(() => CryptProtectFile.DecryptAndRetrieveDataAsync(path));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }

        [Fact]
        public void AvailablePort_IsFreeAndInItsRange()
        {
            // The listener keeps the first port busy, so a second call must return a different
            // port; both ports must lie in 55000–55999.
            int first = new NetworkHelper().GetAvailablePort();
            var listener = new TcpListener(IPAddress.Loopback, first);
            listener.Start();
            try
            {
                int second = new NetworkHelper().GetAvailablePort();

                Assert.InRange(first, 55000, 55999);
                Assert.InRange(second, 55000, 55999);
                Assert.NotEqual(first, second);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
