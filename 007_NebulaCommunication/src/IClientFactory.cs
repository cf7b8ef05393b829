/*
 * Builds authenticated or unauthenticated clients and base handlers, using a settable proxy and
 * base URI.
 */
using System;
using System.Net;
using System.Net.Http;

namespace NebulaCommunication
{
    public interface IClientFactory : IDisposable
    {
        /// <summary>
        /// Set-only; the proxy cannot be read back through this interface.
        /// </summary>
        IWebProxy WebProxy { set; }
        Uri BaseUri { get; set; }
        bool LogRequests { get; set; }
        IClient BuildAuthenticatedClient(HttpMessageHandler baseHandler);
        IClient BuildAuthenticatedClient();
        HttpMessageHandler GetBaseHandler();
        HttpMessageHandler GetBaseHandler(bool autoRedirect);
        HttpMessageHandler GetBaseHandler(bool enableTraceLog, bool disableCompression);
        /// <summary>
        /// AuthTokenRefreshHandler uses a client from this method for its refresh calls.
        /// </summary>
        IClient BuildUnAuthenticatedClient();
    }
}
