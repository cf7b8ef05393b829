using System.Net;
using System.Net.Http;

namespace EAEngine.Http
{
    /// <summary>
    /// Result of the test
    /// </summary>
    public interface ITestUriResult
    {
        /// <summary>
        /// Text describing the outcome of the test.
        /// </summary>
        string Message { get; set; }
        bool Result { get; set; }

        /// <summary>
        /// Stores the status specified
        /// </summary>
        HttpStatusCode ExpectedStatusCode { get; set; }
        /// <summary>
        /// Stored the status returned
        /// </summary>
        HttpStatusCode StatusCode { get; set; }
        /// <summary>
        /// Original Uri tested
        /// </summary>
        string UriTested { get; set; }
        /// <summary>
        /// Response headers captured as a single string.
        /// </summary>
        string Headers { get; set; }
    }
}
