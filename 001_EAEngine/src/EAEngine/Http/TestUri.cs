/*
 * Sends one HTTP request to a configured address and reports whether it passed, with the status,
 * reason phrase and optionally the response headers. Test maps the method, waits only for the
 * headers, judges the code, and turns any exception into a failed result; the client is disposed
 * afterwards when asked.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Http
{
    /// <summary>
    /// One reachability probe: the address counts as reachable when it answers with a success
    /// code or with the expected one.
    /// </summary>
    public class TestUri : ITestAUri
    {
        private readonly TestMethod method;
        private readonly bool includeHeaders;

        /// <summary>
        /// Defaults are GET, no headers, and 200 as the extra accepted code, which any 2xx already
        /// covers.
        /// </summary>
        public TestUri(string uri) : this(uri, TestMethod.Get, false, HttpStatusCode.OK) { }

        public TestUri(string uri, HttpStatusCode expectedSuccessCode) : this(uri, TestMethod.Get, false, expectedSuccessCode) { }

        public TestUri(string uri, TestMethod method, bool includeHeaders, HttpStatusCode expectedSuccessCode)
        {
            UriToTest = uri;
            this.method = method;
            this.includeHeaders = includeHeaders;
            ExpectedSuccessCode = expectedSuccessCode;
        }

        public string UriToTest { get; }
        public HttpStatusCode ExpectedSuccessCode { get; }

        public async Task<ITestUriResult> Test(HttpClient client, CancellationToken cancelToken, bool disposeOfClient)
        {
            var result = new TestUriResult { UriTested = UriToTest, ExpectedStatusCode = ExpectedSuccessCode };
            try
            {
                // Head and Post map to their verbs; every other value becomes GET.
                var httpMethod = method == TestMethod.Head ? HttpMethod.Head : method == TestMethod.Post ? HttpMethod.Post : HttpMethod.Get;
                using (var request = new HttpRequestMessage(httpMethod, UriToTest))
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancelToken).ConfigureAwait(false))
                {
                    result.StatusCode = response.StatusCode;
                    // Any 2xx passes, and so does the expected code: with 401 expected, a 401
                    // passes while a 404 fails.
                    result.Result = response.IsSuccessStatusCode || response.StatusCode == ExpectedSuccessCode;
                    result.Message = response.ReasonPhrase;
                    if (includeHeaders)
                    {
                        // Headers come out as "Name: v1,v2; Other: v", without the content
                        // headers.
                        result.Headers = string.Join("; ", response.Headers.Select(h => $"{h.Key}: {string.Join(",", h.Value)}"));
                    }
                }
            }
            catch (Exception ex)
            {
                result.Result = false;
                // The inner exception's message is used when there is one, such as the socket
                // error under an HttpRequestException; a cancellation also ends here as a failed
                // result.
                result.Message = ex.InnerException?.Message ?? ex.Message;
            }
            finally
            {
                if (disposeOfClient)
                {
                    client.Dispose();
                }
            }
            return result;
        }
    }
}
