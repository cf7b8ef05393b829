using EAEngine.Http.Registration;
using log4net;
using NebulaCommunication.Contract;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Http
{
    /// <summary>
    /// Implementation of the EA WebClient that does not do anything.
    /// </summary>
    class EANullWebClient : IEAWebClient
    {
        private static readonly ILog log = LogManager.GetLogger("EANullWebClient"); 
        private readonly IWebClientStore webClientStore;

        /// <summary>
        /// The store is kept only so dismissed store entries can still be cleared from it.
        /// </summary>
        internal EANullWebClient(IWebClientStore webClientStore)
        {
            this.webClientStore = webClientStore;
        }

        /// <summary>
        /// Dismisses Get request to web API service
        /// </summary>
        /// <param name="apiUrl">API URL that is being called</param>
        /// <param name="cancelToken">Cancellation token to enable to cancellation of task</param>
        /// <param name="extraHeaders">Extra headers to add to the HTTP GET request</param>
        public Task<string> Get(string apiUrl, CancellationToken cancelToken, List<KeyValuePair<string, string>> extraHeaders = null)
        {
            log.Info("Dismissing Get request for URL: " + apiUrl + ".");
            // Completes synchronously with null rather than an empty string, so callers must treat
            // null as "no response" and not parse it.
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Dismisses Get policies request
        /// </summary> 
        /// <param name="cancelToken">Cancellation token to enable to cancellation of task</param>
        public Task<string> GetPolicies(CancellationToken cancelToken)
        {
            log.Info("Dismissing Get Policies request.");
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Dismisses Get schedules request
        /// </summary>
        /// <param name="cancelToken">Cancellation token to enable to cancellation of task</param>
        public Task<IEnumerable<Schedule>> GetSchedules(CancellationToken cancelToken)
        {
            log.Info("Dismissing Get Schedules request.");
            // The result is null, not an empty sequence, so enumerating it without a null check
            // throws.
            return Task.FromResult<IEnumerable<Schedule>>(null);
        }

        /// <summary>
        /// Dismisses Post action to web API service 
        /// </summary>
        /// <param name="req">Web request to be dismissed</param>
        /// <param name="cancelToken">Cancellation token to enable to cancellation of task</param>
        public Task PostWithRetryForever(IWebStoreEntry req, CancellationToken cancelToken)
        {
            log.Info("Dismissing Post action.");
            // The entry is removed so the store stops holding it and it is not sent again later;
            // this removal is the only side effect in this class, and it happens even though
            // nothing is posted.
            webClientStore.Remove(req);
            // The cancellation token is ignored and the task is already complete, so awaiting it
            // never blocks or throws OperationCanceledException.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Dismisses Post action to web API service
        /// </summary> 
        /// <param name="apiUrl">Web URL to do Post action</param>
        /// <param name="dataToPost">Data to do the Post action</param>
        /// <param name="cancelToken">Cancellation token to enable to cancellation of task</param>
        /// <param name="extraHeaders">Extra headers to add to the HTTP POST request</param>
        public Task<string> PostWithRetryForever(string apiUrl, string dataToPost, CancellationToken cancelToken, List<KeyValuePair<string, string>> extraHeaders = null)
        {
            log.Info("Dismissing Post action for url: " + apiUrl + ".");
            // Unlike the store-entry overload, this one has no entry to remove and only logs the
            // URL; dataToPost is never logged.
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Dismisses Refresh Token request to API service
        /// </summary>
        /// <param name="refreshToken">Refresh token</param>
        /// <param name="cancelToken">Cancellation token to enable to cancellation of task</param>
        public Task<APITokens> SendRefreshTokenRequest(string refreshToken, CancellationToken cancelToken)
        {
            log.Info("Dismissing RefreshToken request.");
            // No tokens are returned; a caller that stores the result as its new token pair would
            // end up with none.
            return Task.FromResult<APITokens>(null);
        }

        /// <summary>
        /// Dismisses Registration request to API service
        /// </summary>
        /// <param name="context">Registration context</param>
        /// <param name="cancelToken">Cancellation token to enable to cancellation of task</param>
        /// <param name="autoRetry">Auto retry when request fails</param>
        public Task<RegistrationResponse> SendRegistrationRequest(RegistrationRequest context, CancellationToken cancelToken, bool autoRetry)
        {
            log.Info("Dismissing Registration request.");
            // A null response means registration never succeeds through this client, whether or
            // not autoRetry is set, since the flag is ignored.
            return Task.FromResult<RegistrationResponse>(null);
        }

        /// <summary>
        /// Dismisses UnRegister request to API service
        /// </summary>
        public Task UnRegister()
        {
            log.Info("Dismissing UnRegister request.");
            return Task.CompletedTask;
        }
    }
}
