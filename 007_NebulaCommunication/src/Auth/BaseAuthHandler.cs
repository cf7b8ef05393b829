/*
 * Base delegating handler that holds the shared AuthTokenStore and builds the bearer Authorization
 * header that derived handlers attach to requests.
 */
using NebulaCommunication.Contract;
using System.Net;
using System.Net.Http;

namespace NebulaCommunication.Auth
{
    public class BaseAuthHandler : DelegatingHandler
    {
        protected const string authHeader = "Authorization";

        protected readonly AuthTokenStore store;

        public BaseAuthHandler(HttpMessageHandler innerHandler, AuthTokenStore store) : base(innerHandler)
        {
            this.store = store;
        }

        /// <summary>
        /// Any existing Authorization header is removed first, so only one value is sent. The value
        /// comes from store.AuthToken at call time; the token argument is not read.
        /// </summary>
        protected virtual void AddAuthHeader(APIToken token, HttpRequestMessage request)
        {
            // set the jwt token for the request
            if(request.Headers.Contains(authHeader))
            {
                request.Headers.Remove(authHeader);
            }
            request.Headers.Add(authHeader, GetAuthValue(store.AuthToken));
        }

        protected virtual string GetAuthValue(APIToken token)
        {
            // A null token yields "Bearer " followed by nothing.
            return string.Format("Bearer {0}", token == null ? "" : token.Token);
        }
    }
}
