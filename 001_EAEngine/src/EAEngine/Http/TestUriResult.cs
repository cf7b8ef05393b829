/*
 * Records the result of testing one URI: the expected and received status codes, a message and the
 * headers, with ToString giving one log line.
 */
using System.Net;

namespace EAEngine.Http
{
    public class TestUriResult: ITestUriResult
    {
        public string Message { get; set; }
        public bool Result { get; set; }
        public HttpStatusCode ExpectedStatusCode { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string UriTested { get; set; }
        public string Headers { get; set; }

        public override string ToString()
        {
            // The received code is shown as a number and a name, for example "404 - NotFound".
            return $"Uri tested: {UriTested}; Result: {(Result ? "Success" : "Failure")}; Expected Status Code: {ExpectedStatusCode}; Status Code Received: {(int)StatusCode} - {StatusCode}; Message: {Message}; Headers: {Headers}";
        }
    }
}
