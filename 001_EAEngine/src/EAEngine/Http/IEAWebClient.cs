/*
 * HTTP client contract for the agent's back end. It covers fetching policies, schedules and
 * arbitrary URLs, registering, refreshing tokens, posting and unregistering. Every call except
 * UnRegister takes a CancellationToken, which is how a caller can end a post that retries forever.
 */
using EAEngine.Http.Registration;
using NebulaCommunication.Contract;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Http
{
    interface IEAWebClient
    {
        Task<string> GetPolicies(CancellationToken cancelToken);
        /// <summary>
        /// autoRetry chooses whether a failed registration is retried inside the call.
        /// </summary>
        Task<RegistrationResponse> SendRegistrationRequest(RegistrationRequest context, CancellationToken cancelToken, bool autoRetry);
        Task<APITokens> SendRefreshTokenRequest(string refreshToken, CancellationToken cancelToken);
        Task<IEnumerable<Schedule>> GetSchedules(CancellationToken cancelToken);
        /// <summary>
        /// extraHeaders defaults to null, so callers with no additional headers can leave it out.
        /// </summary>
        Task<string> Get(string apiUrl, CancellationToken cancelToken, List<KeyValuePair<string, string>> extraHeaders = null);
        /// <summary>
        /// This overload posts a queued store entry and returns no body; the next one posts a URL
        /// and text and returns the response as a string.
        /// </summary>
        Task PostWithRetryForever(IWebStoreEntry req, CancellationToken cancelToken);
        Task<string> PostWithRetryForever(string apiUrl, string dataToPost, CancellationToken cancelToken, List<KeyValuePair<string, string>> extraHeaders = null);
        Task UnRegister();
    }
}
