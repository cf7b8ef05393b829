using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Http
{
    /// <summary>
    /// Class that represents uris added to test for network access
    /// </summary>
    public interface ITestAUri
    {
        /// <summary>
        /// Uri to ping for response
        /// </summary>
        string UriToTest { get; }
        /// <summary>
        /// A expect response code, we only test for succeed behavior.
        /// </summary>
        HttpStatusCode ExpectedSuccessCode { get; }

        /// <summary>
        /// Tests a Uri for succeed response code.
        /// </summary>
        /// <param name="client">HttpClient provided by caller. If provided presumed to be not disposed of.</param>
        /// <param name="disposeOfClient">Tests will dispose what they create, set to false to keep open</param>
        Task<ITestUriResult> Test(HttpClient client, CancellationToken cancelToken, bool disposeOfClient);
    }
}
