/*
 * Wraps an inner HTTP handler so that each outgoing request is logged before it is sent on. The
 * URI and the body text go to the Info level. All headers go to one Debug entry, with the
 * Authorization value masked. The request is then passed to the inner handler given at
 * construction, and the response comes back without being logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace EAEngine.SiriusIntegration
{
    public class HttpMessageLoggingHandler : DelegatingHandler
    {
        private readonly ILog _log;

        public HttpMessageLoggingHandler(HttpMessageHandler innerHandler, ILog log) : base(innerHandler)
        {
            _log = log;
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            _log.Info($"Sending request to {request.RequestUri}");

            // Log the headers
            // For security reasons, the Authorization header value is logged as '*****' followed by at most four characters of its tail
            if (request.Headers != null)
            {
                var step = new List<string> {"Headers"};
                foreach (var header in request.Headers)
                {
                    string headerValue = null;

                    // Several Authorization values are joined with commas first. For a
                    // 10-character value, Substring(5, 4) keeps characters 5 to 8 and leaves out
                    // the last one. A value of 5 characters or fewer is logged as asterisks only.
                    if (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        var fullAuth = string.Join(",", header.Value.ToArray());

                        headerValue = "*****";
                        if (fullAuth.Length > 5)
                        {
                            headerValue += fullAuth.Substring(fullAuth.Length - 5, 4);
                        }
                    }
                    else if (header.Value != null)
                    {
                        headerValue = string.Join(",", header.Value.ToArray());
                    }

                    // A header whose value is null is logged as "Key=" with nothing after the
                    // equals sign.
                    step.Add($"{header.Key}={headerValue}");
                }
                _log.Debug(string.Join(Environment.NewLine, step));
            }

            // Write out the request content
            if (request.Content != null)
            {
                var contentTask = request.Content.ReadAsStringAsync();
                // Blocks until the body text is read, because this method is not async and returns
                // the base call's task directly.
                contentTask.Wait();
                var content = contentTask.Result;

                _log.Info($"Request content {content}");
            }

            // Send it on its way!
            return base.SendAsync(request, cancellationToken);
        }
    }
}
