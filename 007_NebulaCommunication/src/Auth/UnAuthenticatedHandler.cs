/*
 * Delegating handler that retries a request once after a 401 response. It calls the supplied
 * authenticate delegate, stores the returned tokens, reattaches the Authorization header and
 * resends the same request. If the delegate returns null, the 401 response is returned with its
 * status changed to 503. Every other status passes through unchanged.
 */
using log4net;
using NebulaCommunication.Contract;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace NebulaCommunication.Auth
{
    public class UnAuthenticatedHandler : BaseAuthHandler
    {
        private static readonly ILog logger = LogManager.GetLogger("UnAuthenticatedHandler");

        private readonly Func<Task<APITokens>> authenticate;

        public UnAuthenticatedHandler(HttpMessageHandler innerHandler, AuthTokenStore store, Func<Task<APITokens>> authenticate) : base(innerHandler, store)
        {
            this.authenticate = authenticate;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Authenticate
                APITokens tokens = await authenticate();
                if (tokens != null)
                {
                    store.SetTokens(tokens);
                    AddAuthHeader(store.AuthToken, request);
                    // The second response is returned as is, even if it is another 401, so there
                    // is at most one retry.
                    return await base.SendAsync(request, cancellationToken);
                }
                else
                {
                    // Changes the status code only; headers and body stay those of the original
                    // 401.
                    response.StatusCode = HttpStatusCode.ServiceUnavailable;
                    logger.Info("Authenticate method returned null tokens");
                }
            }
            return response;
        }
    }
}
