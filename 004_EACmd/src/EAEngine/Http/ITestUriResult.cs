/*
 * Outcome of testing a URI: a pass flag, a message, the expected and actual HTTP status codes, the
 * URI tested and the headers.
 */
using System.Net;

namespace EAEngine.Http
{
    public interface ITestUriResult
    {
        string Message { get; set; }
        bool Result { get; set; }
        HttpStatusCode ExpectedStatusCode { get; set; }
        HttpStatusCode StatusCode { get; set; }
        string UriTested { get; set; }
        string Headers { get; set; }
    }
}
