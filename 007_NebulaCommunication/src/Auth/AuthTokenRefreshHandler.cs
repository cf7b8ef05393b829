/*
 * A delegating HTTP handler that checks the stored access and refresh tokens before each request
 * goes out, refreshes them when needed, and attaches the access token as a bearer Authorization
 * header. A refresh uses an unauthenticated client from the factory and sends the refresh token to
 * the user or machine refresh path. It deserializes the reply into APITokens and passes them to
 * the shared AuthTokenStore. The check and the refresh run under a static lock, so concurrent
 * requests wait instead of refreshing in parallel.
 */
using log4net;
using Newtonsoft.Json;
using NebulaCommunication.Contract;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NebulaCommunication.Auth
{
    public class AuthTokenRefreshHandler : BaseAuthHandler
    {
        /// <summary>
        /// Refresh endpoints; RefreshTokens chooses one by isUserAuth.
        /// </summary>
        private const string machineRefreshPath = "/api/v1/auth/refreshmachine";
        private const string userRefreshPath = "/api/v1/auth/refreshuser";

        private readonly bool isUserAuth;
        private static readonly ILog logger = LogManager.GetLogger("AuthTokenRefreshHandler");

        /// <summary>
        /// Static, so every handler instance in the process shares this one lock, whatever store it
        /// uses. Token checks and refreshes therefore run one at a time.
        /// </summary>
        private static object _sync = new object();

        private Uri baseAddress;
        private IClientFactory httpFactory;

        public AuthTokenRefreshHandler(HttpMessageHandler innerHandler, AuthTokenStore store, Uri root, bool isUserAuth, IClientFactory factory) : base(innerHandler, store)
        {
            if (innerHandler == null)
            {
                throw new ArgumentNullException("An instance innerHandler is required");
            }

            InnerHandler = innerHandler;
            baseAddress = root;
            this.isUserAuth = isUserAuth;
            httpFactory = factory;
        }

        /// <summary>
        /// Runs the token check synchronously on the caller's thread, which may block on a refresh,
        /// before the request is passed down the chain.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            ValidateAuthorizationHeader(request, cancellationToken);
            return base.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// With no store or no access token, the request is left without an Authorization header.
        /// With a valid access token, a refresh runs if the refresh token is invalid or has fewer
        /// than 3 whole days left. With an invalid access token, a refresh runs only if the refresh
        /// token is valid. Example: 2 days 23 hours left gives Days = 2, so a refresh runs; 3 days
        /// 1 hour left gives Days = 3, so none runs.
        /// </summary>
        private void ValidateAuthorizationHeader(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (_sync)
            {
                if (store != null && store.AuthToken != null)
                { // we have a token
                    if (store.AuthToken.IsValid())
                    { // token is valid
                        if(!store.RefreshToken.IsValid())
                        { // we have a token but no refresh token - or it is expired, try updating token
                            RefreshTokens(cancellationToken);
                        }
                        else
                        {   // we have a valid looking refresh token, if it's within 3 days of expiring, update it
                            // TimeSpan.Days truncates toward zero, so any time under 3 full days
                            // counts as under 3.
                            if ((store.RefreshToken.Expiration - DateTime.UtcNow).Days < 3)
                            {
                                RefreshTokens(cancellationToken);
                            }
                        }
                    }
                    else if (!store.AuthToken.IsValid() && store.RefreshToken.IsValid())
                    { // we could refresh the token
                        RefreshTokens(cancellationToken);
                    }
                    // set the jwt token for the request
                    AddAuthHeader(store.AuthToken, request);
                }
            }
        }

        /// <summary>
        /// Blocks on each task with Wait, so failures arrive as AggregateException and land in the
        /// catch below. The store changes only if every step succeeds.
        /// </summary>
        private void RefreshTokens(CancellationToken cancellationToken)
        {
            try
            {
                // do refresh
                IClient client = httpFactory.BuildUnAuthenticatedClient();
                string path = isUserAuth ? userRefreshPath : machineRefreshPath;
                // The refresh token, not the access token, goes in the Authorization header as the
                // bearer value.
                var headers = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>(authHeader, GetAuthValue(store.RefreshToken)) };
                var result = client.GetAsync(path, headers, cancellationToken);
                result.Wait();
                HttpResponseMessage resp = result.Result;
                // check if we got valid tokens
                resp.EnsureSuccessStatusCodeAndReadBody().Wait();
                var tres = resp.Content.ReadAsStringAsync();
                tres.Wait();
                APITokens tokens = JsonConvert.DeserializeObject<APITokens>(tres.Result);
                // update the store
                store.SetTokens(tokens);
            }
            catch (Exception ex)
            {
                // A failure is only logged at debug level. The caller carries on and sends
                // whatever token the store holds.
                logger.Debug("Could not refresh tokens", ex);
            }
        }
    }
}
