/*
 * Signs a user in through OpenID Connect with IdentityModel.OidcClient and returns the tokens in
 * an OIDCLoginResponseMessage. With the default prompt it first tries a refresh token cached in a
 * DPAPI-protected file; other prompts delete that file. Otherwise it builds an authorize request,
 * hands the URL to webLauncher and waits on an HttpListener at redirectUri for the callback. It
 * then exchanges the callback for tokens, answers the browser, drains the listener with a
 * self-request and caches any new refresh token. Most failures and cancellations come back as
 * failed response messages, not exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;

namespace JALMERIX.OpenIDConnect.Login
{
    public sealed class OIDCLogin
    {
        private readonly string redirectUri;
        private readonly string tokenPath;
        private readonly OIDCWebLauncher webLauncher;
        private readonly ILogger logger;
        private readonly LoginAdditionalParameters loginAdditionalParameters;
        private readonly OIDCClientOptionsFactory oidcClientOptionsFactory;
        /// <summary>
        /// Every token file must resolve strictly inside this per-user folder;
        /// ValidateTheRefreshTokenPath enforces this.
        /// </summary>
        private static readonly string refreshTokenBasePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "LanleTix Global");
        private const string fileExtension = ".token";

        /// <summary>
        /// tokenPath is validated here, so a bad sub path throws from the constructor. When no
        /// factories are given, options come from GetOidcClientOptions and no extra authorize
        /// parameters are added.
        /// </summary>
        public OIDCLogin(string redirectURI, string refreshTokenSubPath, OIDCWebLauncher webLauncher, ILogger logger
            , OIDCClientOptionsFactory oidcClientOptionsFactory = null, LoginAdditionalParameters loginAdditionalParameters = null)
        {
            this.redirectUri = redirectURI;
            this.tokenPath = ValidateTheRefreshTokenPath(refreshTokenSubPath);
            this.logger = logger;
            this.webLauncher = webLauncher;
            // The lambda reads the redirectUri field, which is assigned above before the lambda
            // can run.
            this.oidcClientOptionsFactory = oidcClientOptionsFactory ?? new OIDCClientOptionsFactory((serverType, requestMessage) => GetOidcClientOptions(serverType, requestMessage, redirectUri));
            this.loginAdditionalParameters = loginAdditionalParameters ?? new LoginAdditionalParameters((serverType, requestMessage) => new Parameters());
        }

        private string ValidateTheRefreshTokenPath(string refreshTokenSubPath)
        {
            // Empty strings are also reported with ArgumentNullException.
            if (string.IsNullOrEmpty(refreshTokenSubPath))
            {
                throw new ArgumentNullException(nameof(refreshTokenSubPath));
            }

            var combinedRefreshToken = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(refreshTokenBasePath, refreshTokenSubPath));

            // Appending the separator stops a sibling folder whose name merely begins with the
            // base name from matching, and it also rejects the base folder itself.
            if (!combinedRefreshToken.StartsWith(refreshTokenBasePath + System.IO.Path.DirectorySeparatorChar))
            {
                throw new ArgumentException($"The refresh token additional path '{refreshTokenSubPath}' results in an invalid full path {combinedRefreshToken}.", nameof(refreshTokenSubPath));
            }

            // Ordinal, case-sensitive comparison, so '.TOKEN' is refused.
            if (System.IO.Path.GetExtension(combinedRefreshToken) != fileExtension)
            {
                throw new ArgumentException($"The refresh token additional path '{refreshTokenSubPath}' should have '{fileExtension}' extension.", nameof(refreshTokenSubPath));
            }

            return combinedRefreshToken;
        }


        /// <summary>
        /// Blocking wrapper. Because the async method runs on the thread pool, its continuations do
        /// not need the caller's synchronization context, which GetResult is blocking.
        /// </summary>
        public OIDCLoginResponseMessage PerformLogin(OIDCLoginRequestMessage loginRequestMessage, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => PerformLoginAsync(loginRequestMessage, cancellationToken)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The same token flows into the refresh, prepare, wait and response-processing steps, so
        /// cancelling at any stage ends the login. A null request returns null rather than
        /// throwing.
        /// </summary>
        public async Task<OIDCLoginResponseMessage> PerformLoginAsync(OIDCLoginRequestMessage loginRequestMessage, CancellationToken cancellationToken = default) // Use same cancellation token for both async opperations.
        {
            if (loginRequestMessage == null)
                return null;

            // The lambda, including the XML serialization of the whole request, runs only if the
            // logger invokes it.
            logger.Log(() =>
            {
                //Just need the serializer to create a nice string
                MemoryStream requestAsStream = new MemoryStream();
                XmlSerializer serializer = new XmlSerializer(typeof(OIDCLoginRequestMessage));
                serializer.Serialize(requestAsStream, loginRequestMessage);
                return "Login Request received. Request Message: " + Encoding.UTF8.GetString(requestAsStream.ToArray());
            });

            OidcClientOptions oidcClientOptions = oidcClientOptionsFactory(loginRequestMessage.ServerType, loginRequestMessage);

            OidcClient oidcClient = new OidcClient(oidcClientOptions);

            // Only the default prompt may reuse the cached token; any other prompt value forces an
            // interactive login.
            if (loginRequestMessage.Prompt == OIDCLoginRequestMessage.LoginPrompt.Default)
            {
                //attempt to do a refresh on the local token
                try
                {
                    //Load the previous refresh token
                    string refreshToken = Encoding.Unicode.GetString(CryptProtectFile.DecryptAndRetrieveData(this.tokenPath));
                    logger.Log("Retrieved refresh token from cache");

                    //Use the refresh token within singleSignOnPipe
                    RefreshTokenResult refreshResult = await oidcClient.RefreshTokenAsync(refreshToken, cancellationToken: cancellationToken).ConfigureAwait(false);
                    // An error result is not logged. It falls through to the interactive login, as
                    // do the exceptions caught below, such as a missing file, failed decryption or
                    // network errors.
                    if (!refreshResult.IsError)
                    {
                        // The old file is deleted first with errors ignored. If the server returns
                        // no new refresh token, StoreRefreshToken writes nothing and the cache
                        // stays empty.
                        RemoveRefreshToken(false);
                        StoreRefreshToken(refreshResult.RefreshToken);

                        logger.Log("Successfully obtained IdentityToken and AccessToken from RefreshToken");
                        return OIDCLoginResponseMessage.CreateSuccessResponse(refreshResult.IdentityToken, refreshResult.AccessToken, refreshResult.AccessTokenExpiration);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the refresh ends the whole login instead of falling back
                    // to the browser.
                    return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.OperationCanceled, "Operation Cancelled", string.Empty);
                }
                catch (Exception ex)
                {
                    logger.Log(() => "Could not load Refresh Token: " + ex.Message);
                }
            }
            else
            {
                logger.Log("Forced Login prompt, remove any existing refresh token");
                try
                {
                    // Passing true rethrows after the retries, so a token file that cannot be
                    // deleted stops the forced login.
                    RemoveRefreshToken(true);
                }
                catch (Exception ex)
                {
                    return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, "Exception while attempting to remove existing refresh token", ex.Message);
                }
            }

            AuthorizeState state;
            try
            {
                logger.Log("Prepare for Login");
                // The caller-supplied parameters come first; prompt and domain_hint are appended
                // to that same object.
                IdentityModel.Client.Parameters parameters = loginAdditionalParameters(loginRequestMessage.ServerType, loginRequestMessage);
                parameters = AddAdditionalParameter(parameters, loginRequestMessage);
                // The returned state carries the start URL and the values ProcessResponseAsync
                // uses for the callback, so the same OidcClient and state are reused below.
                state = await oidcClient.PrepareLoginAsync(parameters, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.OperationCanceled, "Operation Cancelled", string.Empty);
            }
            catch (Exception ex)
            {
                logger.LogException("Exception while preparing Identity Server login request", ex);
                return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, "Exception while preparing Identity Server login request", ex.Message);
            }

            LoginResult loginResult = null;
            try
            {
                HttpListenerContext httpListenerContext;

                logger.Log(() => "Start local http listener for redirect on: " + redirectUri);
                // The listener starts before the browser is launched, so the redirect cannot
                // arrive while nothing is listening. Prefixes.Add requires redirectUri to be a
                // valid HttpListener prefix ending in '/'.
                using (HttpListener httpListener = new HttpListener())
                {
                    httpListener.Prefixes.Add(redirectUri);
                    httpListener.Start();

                    logger.Log(() => "Launch webbrowser: " + state.StartUrl);
                    // The delegate receives only the authorize URL; how it presents it is up to
                    // the caller.
                    webLauncher(state.StartUrl);

                    Task<HttpListenerContext> getContextTask = httpListener.GetContextAsync();
                    using (CancellationTokenSource linkedTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        CancellationToken token = linkedTS.Token;
                        // checked makes a very large TimeoutSeconds throw OverflowException, which
                        // the generic catch reports; 120 seconds gives a 120000 ms delay. The
                        // linked source lets this delay be cancelled locally without cancelling
                        // the caller's token.
                        Task timeoutTask = Task.Delay(checked(loginRequestMessage.TimeoutSeconds * 1000), token);

                        try
                        {
                            await Task.WhenAny(new Task[] { getContextTask, timeoutTask }).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { }
                        finally
                        {
                            // Cancelling and awaiting an unfinished delay releases its timer
                            // before the linked source is disposed.
                            if (!timeoutTask.IsCompleted)
                            {
                                linkedTS.Cancel();
                                try
                                {
                                    await timeoutTask.ConfigureAwait(false);
                                }
                                catch (OperationCanceledException) { }
                            }
                        }
                    }

                    // Reached when the callback did not arrive in time or the caller cancelled.
                    // Stopping the listener ends the pending GetContextAsync with an exception,
                    // which is awaited and discarded so that it is observed.
                    if (!getContextTask.IsCompleted || cancellationToken.IsCancellationRequested)
                    {
                        httpListener.Stop();
                        try
                        {
                            await getContextTask.ConfigureAwait(false);
                        }
                        catch (Exception) { }

                        // A cancellation becomes an OperationCanceledException, which the outer
                        // catch turns into an OperationCanceled response; otherwise this is a
                        // timeout.
                        cancellationToken.ThrowIfCancellationRequested();

                        logger.Log(() => $"Timeout. Authentication did not complete in the allocated time. {loginRequestMessage.TimeoutSeconds} seconds");
                        return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Timeout, "Timeout", "Authentication did not complete in the allocated time");
                    }

                    // The task is known to be complete here, so Result does not block.
                    httpListenerContext = getContextTask.Result;

                    // The finally below runs on each exit from this try, including the returns, so
                    // the browser is always answered. It gets SuccessfulResponseString only when
                    // loginResult is set and not an error, otherwise FailedResponseString.
                    try
                    {
                        logger.Log(() => "Process identity server response: " + httpListenerContext.Request.Url.AbsoluteUri);
                        // The full callback URL, with its query, is exchanged for tokens; failures
                        // reported through the result are checked through IsError below.
                        loginResult = await oidcClient.ProcessResponseAsync(httpListenerContext.Request.Url.AbsoluteUri, state, cancellationToken: cancellationToken).ConfigureAwait(false);
                        if (loginResult.IsError)
                        {
                            logger.Log(() => "Login Failure. " + loginResult.Error + ", " + loginResult.ErrorDescription);
                            return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.LoginFailed, loginResult.Error, loginResult.ErrorDescription);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogException("Exception while processing Identity Server response", ex);
                        return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, "Exception while processing Identity Server response", ex.Message);
                    }
                    finally
                    {
                        //write a response
                        byte[] buffer = Encoding.UTF8.GetBytes(
                              (loginResult != null && !loginResult.IsError) ? loginRequestMessage.SuccessfulResponseString : loginRequestMessage.FailedResponseString);

                        httpListenerContext.Response.SendChunked = true;
                        httpListenerContext.Response.StatusCode = 200;
                        httpListenerContext.Response.ContentLength64 = buffer.Length;
                        // Close with a buffer writes the page and ends the response; true makes
                        // the write block until it completes.
                        httpListenerContext.Response.Close(buffer, true);

                        // Drains the listener with a self-request before the using block disposes
                        // it.
                        await this.FlushHttpListener(httpListener, redirectUri, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.OperationCanceled, "Operation Cancelled", string.Empty);
            }
            catch (Exception ex)
            {
                logger.LogException("Exception while waiting for Identity Server login response", ex);
                // Any other failure in the listener phase becomes a generic exception response,
                // including listener start errors and the timeout overflow.
                return OIDCLoginResponseMessage.CreateFailedResponse(OIDCLoginResponseMessage.ErrorType.Exception, "Exception while waiting for Identity Server login response", ex.Message);
            }

            // Reached only after a successful interactive login; a storage failure is logged
            // inside StoreRefreshToken and does not change the success result.
            StoreRefreshToken(loginResult.RefreshToken);

            logger.Log("Successfully obtained IdentityToken and AccessToken from user login");
            return OIDCLoginResponseMessage.CreateSuccessResponse(loginResult.IdentityToken, loginResult.AccessToken, loginResult.AccessTokenExpiration);
        }

        /// <summary>
        /// Builds client options from the request's authority, client id and scopes, plus the fixed
        /// redirectUri. Okta turns off discovery endpoint validation. Azure also skips loading the
        /// user profile and checking issuer names in both discovery and tokens. Other server types
        /// keep the library defaults.
        /// </summary>
        internal static OidcClientOptions GetOidcClientOptions(OIDCLoginRequestMessage.OIDCServer serverType, OIDCLoginRequestMessage loginRequestMessage, string redirectUri)
        {
            string scope = GetScope(loginRequestMessage.Scopes, serverType);
            OidcClientOptions oidcClientOptions = new OidcClientOptions
            {
                Authority = loginRequestMessage.Authority,
                ClientId = loginRequestMessage.ClientID,
                RedirectUri = redirectUri,
                Scope = scope
            };
            switch (serverType)
            {
                case OIDCLoginRequestMessage.OIDCServer.Okta:
                    oidcClientOptions.Policy = new IdentityModel.OidcClient.Policy()
                    {
                        Discovery = new DiscoveryPolicy()
                        {
                            ValidateEndpoints = false
                        }
                    };
                    break;
                case OIDCLoginRequestMessage.OIDCServer.Azure:
                    oidcClientOptions.LoadProfile = false;
                    oidcClientOptions.Policy = new IdentityModel.OidcClient.Policy()
                    {
                        ValidateTokenIssuerName = false,
                        Discovery = new DiscoveryPolicy()
                        {
                            ValidateIssuerName = false,
                            ValidateEndpoints = false
                        }
                    };
                    break;
            }

            return oidcClientOptions;
        }

        /// <summary>
        /// Deletes the cached token file with up to four tries. attempt counts failed tries: after
        /// failures 1 to 3 the thread sleeps 100 ms and retries, and the fourth failure either
        /// rethrows or gives up. File.Delete does not throw for a missing file in an existing
        /// folder, so that case logs 'removed'. A missing folder means there is nothing to delete.
        /// </summary>
        private void RemoveRefreshToken(bool reThrowException = false)
        {
            int maxRetries = 3;
            int attempt = 0;
            while (attempt <= maxRetries)
            {
                try
                {
                    File.Delete(tokenPath);
                    logger.Log("Refresh token removed");
                    break;
                }
                catch (DirectoryNotFoundException)
                {
                    //Token not found no need for action
                    logger.Log("Refresh token did not exist");
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogException("IO Exception while trying to remove refresh token", ex);
                    if (++attempt > maxRetries)
                    {
                        if (reThrowException)
                            throw;
                        break;
                    }
                    Thread.Sleep(100);
                    logger.Log($"Retry to remove refresh token, retry count = {attempt}");
                }
            }
        }

        /// <summary>
        /// Writes the token as UTF-16 bytes, which matches the Encoding.Unicode decode in
        /// PerformLoginAsync. Null or empty tokens are not written, and write errors are only
        /// logged, so callers never see them.
        /// </summary>
        private void StoreRefreshToken(string refreshToken)
        {
            if (!string.IsNullOrEmpty(refreshToken))
            {
                try
                {
                    logger.Log("Store RefreshToken");
                    CryptProtectFile.EncryptAndStoreData(tokenPath, Encoding.Unicode.GetBytes(refreshToken));
                }
                catch (Exception ex)
                {
                    logger.LogException("Could not store Refresh Token", ex);
                }
            }
            else
            {
                logger.Log("No refresh token was returned and none was stored");
            }
        }

        /// <summary>
        /// Joins scopes with spaces, and null gives an empty scope. For OneLogin, offline_access is
        /// dropped ignoring case, so [openid, Offline_Access, profile] becomes 'openid profile'.
        /// </summary>
        private static string GetScope(System.Collections.Generic.IEnumerable<string> scopes, OIDCLoginRequestMessage.OIDCServer serverType)
        {
            if (scopes == null)
                return string.Empty;

            //OneLogin offline_access not supported
            if (serverType == OIDCLoginRequestMessage.OIDCServer.OneLogin)
            {
                return string.Join(" ", scopes.Where(s => !string.Equals(s, "offline_access", StringComparison.OrdinalIgnoreCase)));
            }
            else
                return string.Join(" ", scopes);
        }

        /// <summary>
        /// Mutates and returns the given Parameters. prompt is added for every non-default prompt,
        /// and domain_hint is added when one is set.
        /// </summary>
        private Parameters AddAdditionalParameter(IdentityModel.Client.Parameters parameters, OIDCLoginRequestMessage loginRequestMessage)
        {
            if (loginRequestMessage.Prompt != OIDCLoginRequestMessage.LoginPrompt.Default)
            {
                parameters.Add("prompt", loginRequestMessage.PromptQueryValue);
                logger.Log("Additional Parameter: prompt=" + loginRequestMessage.PromptQueryValue);
            }
            if (!string.IsNullOrEmpty(loginRequestMessage.DomainHint))
            {
                parameters.Add("domain_hint", loginRequestMessage.DomainHint);
            }

            return parameters;
        }

        /// <summary>
        /// After the browser is answered, waits for one more request on the listener and produces
        /// that request itself with an HttpClient GET to listeningURL. Each wait is bounded by a
        /// 5-second delay on its own linked token source. If the server side does not receive the
        /// request in time, or the caller cancels, the listener is stopped and the method returns.
        /// Otherwise the request is answered with 500, and the client gets another 5 seconds before
        /// its request is cancelled.
        /// </summary>
        private async Task FlushHttpListener(HttpListener httpListener, string listeningURL, CancellationToken cancellationToken)
        {
            Task<HttpListenerContext> flushTaskServerSide = httpListener.GetContextAsync();

            //create a 'dummy' http client to establish a temporary connection to the listener and push the race condition
            using (CancellationTokenSource clientFlushTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (HttpClient httpClient = new HttpClient())
            {
                using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, listeningURL))
                {
                    Task<HttpResponseMessage> flushTaskClientSide = httpClient.SendAsync(requestMessage, clientFlushTS.Token);

                    // Declared outside a using so that it can be reassigned for the second wait;
                    // each instance is disposed in its finally.
                    CancellationTokenSource linkedTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    try
                    {
                        CancellationToken token = linkedTS.Token;
                        Task timeoutTask = Task.Delay(5000, token);
                        try
                        {
                            await Task.WhenAny(new Task[] { timeoutTask, flushTaskServerSide }).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { }
                        finally
                        {
                            if (!timeoutTask.IsCompleted)
                            {
                                linkedTS.Cancel();
                                try
                                {
                                    await timeoutTask.ConfigureAwait(false);
                                }
                                catch (OperationCanceledException) { }
                            }
                        }
                    }
                    finally
                    {
                        linkedTS?.Dispose();
                    }

                    // Stopping the listener faults the pending accept, and awaiting it here
                    // observes and discards that exception.
                    if (!flushTaskServerSide.IsCompleted || cancellationToken.IsCancellationRequested)
                    {
                        httpListener.Stop();
                        try
                        {
                            await flushTaskServerSide.ConfigureAwait(false);
                        }
                        catch (Exception) { }
                        return;
                    }

                    // The task is already complete here, so the await only unwraps the context.
                    HttpListenerContext flushContext = await flushTaskServerSide.ConfigureAwait(false);
                    // The client's response is never inspected; this reply only completes the
                    // self-request.
                    flushContext.Response.StatusCode = 500;
                    flushContext.Response.Close();

                    //Needs timeout to ensure test completes

                    linkedTS = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    try
                    {
                        CancellationToken token = linkedTS.Token;
                        Task timeoutTask = Task.Delay(5000, token);
                        try
                        {
                            await Task.WhenAny(new Task[] { timeoutTask, flushTaskClientSide }).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { }
                        finally
                        {
                            if (!timeoutTask.IsCompleted)
                            {
                                linkedTS.Cancel();
                                try
                                {
                                    await timeoutTask.ConfigureAwait(false);
                                }
                                catch (OperationCanceledException) { }
                            }
                        }
                    }
                    finally
                    {
                        linkedTS?.Dispose();
                    }

                    // If the client did not get its reply in time, its request is cancelled and
                    // the resulting OperationCanceledException is discarded. Other exceptions from
                    // the request are not caught here.
                    if (!flushTaskClientSide.IsCompleted || clientFlushTS.Token.IsCancellationRequested)
                    {
                        clientFlushTS.Cancel();
                        try
                        {
                            await flushTaskClientSide.ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { }
                        return;
                    }
                }
            }

        }
    }
}
