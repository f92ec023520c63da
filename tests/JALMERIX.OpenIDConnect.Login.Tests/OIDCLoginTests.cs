/*
 * Runs full logins against the OpenID Connect provider process that the SignInService fixture
 * starts once for the class. Each test instance uses its own .token sub-path under the base
 * folder, deleted in Dispose. It also records in launched every URL the login asks to open.
 * Browser plays the user's browser, following redirects until the flow reaches the login's
 * loopback listener. Tests swap in other launchers to time out, to cancel, or to see whether the
 * token file exists at launch time. The cases cover a first login, reuse of the stored refresh
 * token, fallback from an unusable token, a forced prompt and failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace JALMERIX.OpenIDConnect.Login.Tests
{
    public class OIDCLoginTests : IClassFixture<SignInService>, IDisposable
    {
        /// <summary>
        /// The folder the login resolves sub-paths against; tokenPath must land on the same file
        /// for the tests to read the stored token.
        /// </summary>
        private static readonly string baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanleTix Global");
        private readonly SignInService service;
        /// <summary>
        /// A GUID file name keeps each test's token apart, as xUnit makes a new instance for each
        /// test.
        /// </summary>
        private readonly string subPath = Path.Combine("Tests", Guid.NewGuid().ToString("N") + ".token");
        private readonly string tokenPath;
        private readonly List<string> launched = new List<string>();

        public OIDCLoginTests(SignInService service)
        {
            this.service = service;
            tokenPath = Path.Combine(baseFolder, subPath);
        }

        /// <summary>
        /// Removes this test's token so a stored refresh token does not carry over into another
        /// test.
        /// </summary>
        public void Dispose() => File.Delete(tokenPath);

        /// <summary>
        /// offline_access asks the provider for a refresh token, which the login stores. The
        /// 30-second timeout gives the Browser flow time to finish.
        /// </summary>
        private OIDCLoginRequestMessage Request(OIDCLoginRequestMessage.LoginPrompt prompt = OIDCLoginRequestMessage.LoginPrompt.Default) => new OIDCLoginRequestMessage
        {
            Authority = service.Authority,
            ClientID = "login-client",
            Prompt = prompt,
            Scopes = { "openid", "profile", "offline_access" },
            TimeoutSeconds = 30
        };

        /// <summary>
        /// Each login gets a port from NetworkHelper for its loopback redirect listener; the
        /// launcher defaults to Browser.
        /// </summary>
        private OIDCLogin Login(OIDCWebLauncher launcher = null) =>
            new OIDCLogin($"http://127.0.0.1:{new NetworkHelper().GetAvailablePort()}/", subPath, launcher ?? Browser, new NullLogger());

        // Does the browser's part: follows the provider's redirects to the loopback listener, sending back its
        // cookies (kept by hand: the framework's CookieContainer drops cookies whose path differs from the request's).
        private void Browser(string url)
        {
            launched.Add(url);
            // Task.Run returns at once, so the launcher does not hold up the login, which must be
            // listening when the redirects arrive. The task is not awaited, so any failure in it
            // shows only as a login that does not complete.
            Task.Run(async () =>
            {
                var cookies = new Dictionary<string, string>();
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }))
                {
                    // Follows each Location header, resolved against the current URL so relative
                    // redirects work, until a response carries none.
                    for (Uri next = new Uri(url); next != null; )
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, next);
                        // Sends the cookies gathered so far as one "name=value; name=value"
                        // header; on the first request the header is empty.
                        request.Headers.Add("Cookie", string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value)));
                        HttpResponseMessage response = await client.SendAsync(request);
                        // For each Set-Cookie, the name is the text before the first '=' and the
                        // value runs from after that '=' to the first ';'. Attributes such as the
                        // path are dropped, and a later cookie of the same name overwrites the
                        // earlier one. For example, "sid=abc; path=/x" stores sid as abc.
                        foreach (string cookie in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : new string[0])
                            cookies[cookie.Split('=')[0]] = cookie.Split(';')[0].Substring(cookie.IndexOf('=') + 1);
                        next = response.Headers.Location == null ? null : new Uri(next, response.Headers.Location);
                    }
                }
            });
        }

        private static void AssertSuccess(OIDCLoginResponseMessage response)
        {
            // Puts the error fields into the failure message, so a failed login shows why it
            // failed.
            Assert.True(response.Success, response.Error + " " + response.ErrorMessage + " " + response.ErrorDescription);
            Assert.False(string.IsNullOrEmpty(response.IdentityToken));
            Assert.False(string.IsNullOrEmpty(response.AccessToken));
            Assert.True(response.AccessTokenExpiration > DateTimeOffset.Now);
        }

        [Fact]
        public void FirstLogin_GoesThroughBrowser_AndStoresRefreshTokenProtected()
        {
            OIDCLoginResponseMessage response = Login().PerformLogin(Request());

            AssertSuccess(response);
            // Exactly one URL was launched, and it points at the provider's authorization
            // endpoint.
            Assert.StartsWith(service.Authority + "/auth?", Assert.Single(launched));
            byte[] refreshToken = CryptProtectFile.DecryptAndRetrieveData(tokenPath);
            Assert.NotEmpty(refreshToken);
            // Latin-1 maps every byte to one character, so DoesNotContain works as a byte search
            // of the file. The next line repeats the search with byte pairs read as UTF-16; the
            // file must hold the token in neither form.
            string stored = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(tokenPath));
            Assert.DoesNotContain(Encoding.GetEncoding("ISO-8859-1").GetString(refreshToken), stored);
            Assert.DoesNotContain(Encoding.Unicode.GetString(refreshToken), Encoding.Unicode.GetString(File.ReadAllBytes(tokenPath)));
        }

        [Fact]
        public async Task SecondLogin_WithDefaultPrompt_UsesStoredRefreshToken()
        {
            AssertSuccess(await Login().PerformLoginAsync(Request()));
            byte[] first = CryptProtectFile.DecryptAndRetrieveData(tokenPath);
            // Clearing the record makes the next assertion concern only the second login.
            launched.Clear();

            AssertSuccess(await Login().PerformLoginAsync(Request()));

            // No browser launch, and a changed stored token: the second login used the refresh
            // token and stored the new one it received.
            Assert.Empty(launched);
            Assert.NotEqual(first, CryptProtectFile.DecryptAndRetrieveData(tokenPath));
        }

        [Fact]
        public async Task UnusableStoredToken_FallsBackToBrowser()
        {
            // 500 'x' characters stored as the refresh token, which the provider does not accept.
            // The first login must fall back to the browser and store a real token, so the second
            // login needs no browser; that makes one launch in all.
            CryptProtectFile.EncryptAndStoreData(tokenPath, Encoding.Unicode.GetBytes(new string('x', 500)));

            AssertSuccess(await Login().PerformLoginAsync(Request()));
            AssertSuccess(await Login().PerformLoginAsync(Request()));

            Assert.Single(launched);
        }

        [Fact]
        public async Task ForcedPrompt_RemovesStoredToken_AndSendsPrompt()
        {
            AssertSuccess(await Login().PerformLoginAsync(Request()));
            // Starts true, so the assertion also fails if the launcher never runs.
            bool tokenPresentAtLaunch = true;

            // The wrapping launcher records whether the token file exists at the moment of launch,
            // then passes the URL to Browser.
            OIDCLoginResponseMessage response = await Login(url => { tokenPresentAtLaunch = File.Exists(tokenPath); Browser(url); })
                .PerformLoginAsync(Request(OIDCLoginRequestMessage.LoginPrompt.Login));

            AssertSuccess(response);
            // The stored token was removed before the browser opened, prompt=login was sent, and a
            // new token was stored afterwards.
            Assert.False(tokenPresentAtLaunch);
            Assert.Contains("prompt=login", launched.Last());
            Assert.True(File.Exists(tokenPath));
        }

        [Theory]
        [InlineData("timeout", OIDCLoginResponseMessage.ErrorType.Timeout)]
        [InlineData("cancel", OIDCLoginResponseMessage.ErrorType.OperationCanceled)]
        [InlineData("provider error", OIDCLoginResponseMessage.ErrorType.LoginFailed)]
        public async Task LoginThatDoesNotComplete_GivesItsFailure(string what, OIDCLoginResponseMessage.ErrorType expected)
        {
            var cts = new CancellationTokenSource();
            // Browser starts with no cookies, so the provider has no session; with prompt None it
            // answers with an error instead of a sign-in page. The other two cases keep the
            // default prompt and get a one-second timeout.
            OIDCLoginRequestMessage request = Request(what == "provider error" ? OIDCLoginRequestMessage.LoginPrompt.None : OIDCLoginRequestMessage.LoginPrompt.Default);
            if (what != "provider error")
                request.TimeoutSeconds = 1;
            // The "timeout" launcher opens nothing, so the one-second timeout runs out. The
            // "cancel" launcher cancels the token as soon as the login launches. The "provider
            // error" case uses Browser, which carries the provider's error redirect back to the
            // listener.
            OIDCWebLauncher launcher = what == "cancel" ? url => cts.Cancel() : what == "timeout" ? url => { } : (OIDCWebLauncher)Browser;

            OIDCLoginResponseMessage response = await Login(launcher).PerformLoginAsync(request, cts.Token);

            Assert.False(response.Success);
            Assert.Equal(expected, response.Error);
            if (expected == OIDCLoginResponseMessage.ErrorType.LoginFailed)
                Assert.Equal("login_required", response.ErrorMessage);
            // No failure may leave a token file behind.
            Assert.False(File.Exists(tokenPath));
        }
    }
}
