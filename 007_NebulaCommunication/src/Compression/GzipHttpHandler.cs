/*
 * Delegating handler that gzip-compresses outgoing request bodies by wrapping them in GzipContent.
 * Only POST and PUT requests that have content are wrapped. Every other request passes through
 * unchanged, and responses are never modified.
 */
using System;
using System.Threading.Tasks;

using System.Net.Http;
using System.IO.Compression;
using System.Threading;

namespace NebulaCommunication.Compression
{
    public class GzipHttpHandler : DelegatingHandler
    {
        public GzipHttpHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
            if (innerHandler == null)
            {
                throw new ArgumentNullException("An instance innerHandler is required");
            }

            // The base constructor already received innerHandler; this sets the same value again.
            InnerHandler = innerHandler;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // This specific instance only handles POST and PUT requests
            if((request.Method == HttpMethod.Post || request.Method == HttpMethod.Put) && request.Content != null)
            {
                request.Content = new GzipContent(request.Content);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
