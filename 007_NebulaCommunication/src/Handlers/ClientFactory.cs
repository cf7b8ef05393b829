/*
 * Builds HttpClient-based clients and base handlers for the management server. Each build creates
 * a new handler chain over a fresh HttpClientHandler that uses the current proxy and base uri. The
 * authenticated client adds token handling in front of the gzip layer and shares the token store
 * and the authenticate delegate across all clients it builds.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using NebulaCommunication.Auth;
using NebulaCommunication.Compression;
using NebulaCommunication.Contract;

namespace NebulaCommunication.Handlers
{
    /// <summary>
    /// Builds the management-server clients on one base uri and proxy. The authenticated chain is
    /// UnAuthenticatedHandler (on 401 re-authenticate once and resend) → AuthTokenRefreshHandler
    /// (bearer token, refreshed first when needed) → GzipHttpHandler (gzip bodies) → HttpClientHandler.
    /// </summary>
    public class ClientFactory : IClientFactoryV2
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(ClientFactory));
        private readonly AuthTokenStore store;
        private readonly Func<Task<APITokens>> authenticate;
        /// <summary>
        /// The setter replaces this, and only handlers built afterwards use the new proxy.
        /// </summary>
        private IWebProxy webProxy;

        /// <param name="store">tokens sent and refreshed by the authenticated client</param>
        /// <param name="authenticate">registers again when the server answers 401</param>
        /// <param name="webProxy">proxy for every request; null for none</param>
        public ClientFactory(AuthTokenStore store, Func<Task<APITokens>> authenticate, IWebProxy webProxy)
        {
            this.store = store;
            this.authenticate = authenticate;
            this.webProxy = webProxy;
        }

        public IWebProxy WebProxy { set => webProxy = value; }
        public Uri BaseUri { get; set; }
        public bool LogRequests { get; set; }

        public IClient BuildAuthenticatedClient() => BuildAuthenticatedClient(GetBaseHandler());

        public IClient BuildAuthenticatedClient(HttpMessageHandler baseHandler)
        {
            // Requests enter at UnAuthenticatedHandler and leave through baseHandler. A
            // caller-supplied base handler is wrapped as given, without the proxy logic.
            var handler = new UnAuthenticatedHandler(new AuthTokenRefreshHandler(new GzipHttpHandler(baseHandler), store, BaseUri, false, this), store, authenticate);
            return new MBWebClient(handler) { BaseAddress = BaseUri };
        }

        public IClient BuildUnAuthenticatedClient()
        {
            // There is no token layer, so requests go out without authorisation.
            return new MBWebClient(new GzipHttpHandler(GetBaseHandler())) { BaseAddress = BaseUri };
        }

        /// <summary>
        /// Tracing follows LogRequests.
        /// </summary>
        public HttpMessageHandler GetBaseHandler() => GetBaseHandler(LogRequests, false);

        public HttpMessageHandler GetBaseHandler(bool enableTraceLog) => GetBaseHandler(enableTraceLog, false);

        public HttpMessageHandler GetBaseHandler(bool enableTraceLog, bool disableCompression)
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = disableCompression ? DecompressionMethods.None : DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };
            if (webProxy != null)
            {
                handler.Proxy = webProxy;
                handler.UseProxy = true;
            }
            // Tracing needs both flags, so GetBaseHandler(true) returns a plain handler while
            // LogRequests is false.
            return enableTraceLog && LogRequests ? (HttpMessageHandler)new TraceLogHandler(handler) : handler;
        }

        public HttpMessageHandler GetBaseUncompressedHandler(bool autoRedirect = true)
        {
            // Tracing is off here, so the result is always an HttpClientHandler and the cast
            // holds.
            var handler = (HttpClientHandler)GetBaseHandler(false, true);
            handler.AllowAutoRedirect = autoRedirect;
            return handler;
        }

        /// <summary>
        /// The factory keeps no handlers or clients, so there is nothing here to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Logs each request and the status it got.
        /// </summary>
        private class TraceLogHandler : DelegatingHandler
        {
            public TraceLogHandler(HttpMessageHandler inner) : base(inner) { }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                log.Debug($"{request.Method} {request.RequestUri}");
                // An exception from the inner handler propagates after the first line without a
                // status line.
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                log.Debug($"{request.Method} {request.RequestUri} -> {(int)response.StatusCode}");
                return response;
            }
        }
    }
}
