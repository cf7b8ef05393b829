/*
 * Sends the engine's HTTP calls to the server's machine API through an IClient: GETs for policies,
 * schedules and token refresh, a DELETE to unregister, and POSTs for registration and queued data.
 * Every POST runs through PostAsync inside a Polly policy. There, a non-success response goes back
 * to the policy's result check. Connection, I/O and timeout failures become
 * HttpTransientRequestException, which the policy's Or clause retries. The wait between retries
 * comes from GetServerWaitDuration, which combines exponential backoff, a settings override, a
 * server rate-limit header and a random delay fixed per instance. Non-success responses that reach
 * a caller are turned into HttpException by EnsureSuccessStatusCode.
 */
using EAEngine.Http.Registration;
using log4net;
using NebulaCommunication;
using NebulaCommunication.Contract;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Policy = Polly.Policy;

namespace EAEngine.Http
{
    /// <summary>
    /// EAWebClientFactory builds instances, one for the authenticated IClient and one for the
    /// unauthenticated one. machineId is fixed at construction, while the factory reassigns
    /// NebMachineId each time it hands the client out.
    /// </summary>
    class EAWebClient : IEAWebClient
    {
        /// <summary>
        /// mb_trace carries a per-request id, which PostAsync writes to the log when a request
        /// fails. The two machine keys carry the machine ids and are added only when the id is
        /// non-empty.
        /// </summary>
        const string TraceKey = "mb_trace";
        const string MachineKey = "mb_machine";
        const string NebMachineKey = "mb_neb_machine";
        const string RegistrationApiEndpoint = "/api/v1/machine";
        const string RefreshApiEndpoint = "/api/v1/auth/refreshmachine";
        /// <summary>
        /// This 60 is the base unit in seconds. It is the starting wait in CalculateWaitSeconds,
        /// the lower bound for the PostRetryOverride setting, and the factor that turns
        /// retryMinutes into seconds.
        /// </summary>
        const int MinPostRetryOverride = 60;
        static readonly ILog log = LogManager.GetLogger(nameof(EAWebClient));
        readonly IClient webClient;
        string machineId;
        /// <summary>
        /// GetServerWaitDuration uses this for responses whose status is outside 400–451, giving
        /// waits of 900 to 3540 seconds.
        /// </summary>
        readonly int retryMinutes;
        readonly IWebClientStore webClientStore;
        readonly global::EAEngine.Configuration.IEASafeSettings _safeSettings;

        /// <summary>
        /// Sent as the mb_neb_machine header by Get and by both PostWithRetryForever overloads, but
        /// not by the registration POST.
        /// </summary>
        public string NebMachineId { get; set; }

        internal EAWebClient(IClient client,
                             string machineId,
                             IWebClientStore webClientStore,
                             global::EAEngine.Configuration.IEASafeSettings safeSettings)
        {
            webClient = client;
            this.machineId = machineId;
            this.webClientStore = webClientStore;
            _safeSettings = safeSettings;
            // Random.Next excludes its upper bound, so the value is 15 to 59 and stays fixed for
            // the life of this instance.
            retryMinutes = new Random().Next(15, MinPostRetryOverride);
        }

        public async Task<string> GetPolicies(CancellationToken cancelToken)
        {
            // Goes through Get, so an error status throws HttpException instead of returning a
            // body, and no retry is applied.
            var jsonString = await this.Get("/api/v1/machine/policy", cancelToken, null);
            return jsonString;
        }

        /// <summary>
        /// With autoRetry, the POST is retried without limit until ShouldRetryWithMimeCheck accepts
        /// a response or the token is cancelled. Without it, a single attempt is made and its
        /// response is judged below.
        /// </summary>
        public async Task<RegistrationResponse> SendRegistrationRequest(RegistrationRequest context, CancellationToken cancelToken, bool autoRetry)
        {
            var reqJsonString = JsonConvert.SerializeObject(context);
            var retryCount = 0;
            Polly.Policy<HttpResponseMessage> httpPolicy;
            if (autoRetry)
            {
                // Retries every non-JSON response, any JSON response whose status
                // HttpResponseCodes.Nebula.Registration.ShouldRetry accepts, and every
                // HttpTransientRequestException thrown by PostAsync.
                httpPolicy = Policy.HandleResult<HttpResponseMessage>(ShouldRetryWithMimeCheck)
                    .Or<HttpTransientRequestException>()
                    .WaitAndRetryForeverAsync(GetServerWaitDuration, (response, calculatedWaitDuration, a) =>
                    {
                        log.Info($"Http Exception OnRetry Registration({retryCount}) Retrying in {calculatedWaitDuration}");

                        if (null != response)
                        {
                            var httpException = response.Exception;
                            var reasonPhrase = response.Result == null ? "Could not reach server" : response.Result.ReasonPhrase;
                            log.Info($"Response - status: {response.Result?.StatusCode}; reason: {reasonPhrase}; exception: {httpException}");
                        }

                        // Incremented after logging, so the first retry is logged as 0.
                        retryCount++;

                        // The onRetry callback has to return a Task; this one does no work.
                        return Task.Factory.StartNew(() => { /* Backoff Log event */ });
                    });
            }
            else
            {
                // The no-op policy runs the POST once. A non-success response flows to the checks
                // below, and a transient exception propagates to the caller.
                httpPolicy = Policy.NoOpAsync<HttpResponseMessage>();
            }

            string respJsonString;
            // One GUID per call, so all retries inside this call share the same trace id.
            var headers = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(TraceKey, Guid.NewGuid().ToString()) };

            if (!string.IsNullOrEmpty(machineId)) { headers.Add(new KeyValuePair<string, string>(MachineKey, machineId)); }

            using (var resp = await PostAsync(httpPolicy, RegistrationApiEndpoint, reqJsonString, headers, cancelToken))
            {
                // PostAsync returns null in two cases: the caller cancelled, which is rethrown
                // here as OperationCanceledException, or an HttpRequestException had no
                // WebException inner, which becomes a failure with no status code.
                if (resp == null)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    return new RegistrationResponse { IsFailure = true };
                }

                // A JSON failure is a definitive answer from the server, so it is reported as a
                // failed registration instead of an exception. A response without a Content-Type
                // header is treated as non-JSON.
                if (string.Equals(resp.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)
                    && HttpResponseCodes.Nebula.Registration.IsFailure(resp.StatusCode))
                    return new RegistrationResponse { HttpStatusCode = resp.StatusCode, IsFailure = true }; //bad registration, or malformed request

                // Success passes through. So do non-JSON error responses and JSON errors that
                // IsFailure does not flag, and these throw HttpException carrying the response
                // body.
                await EnsureSuccessStatusCode(RegistrationApiEndpoint, resp);

                respJsonString = await resp.Content.ReadAsStringAsync();
            }


            return JsonConvert.DeserializeObject<RegistrationResponse>(respJsonString);
        }

        public async Task<APITokens> SendRefreshTokenRequest(string refreshToken, CancellationToken cancelToken)
        {
            // Get appends this Authorization header after the trace and machine headers.
            var extraHeaders = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Authorization", "Bearer " + refreshToken)
            };
            var jsonString = await Get(RefreshApiEndpoint, cancelToken, extraHeaders);
            return JsonConvert.DeserializeObject<APITokens>(jsonString);
        }

        public async Task UnRegister()
        {
            log.Info("Calling nebula unregister");
            // No headers are sent, cancellation is ignored and the response status is not checked.
            await this.webClient.DeleteAsync(RegistrationApiEndpoint, CancellationToken.None);
        }

        public async Task<IEnumerable<Schedule>> GetSchedules(CancellationToken cancelToken)
        {
            var jsonString = await Get("/api/v1/machine/schedule", cancelToken, null);
            // Get has already thrown on any error status, so only a success body is deserialized
            // here.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<Schedule>>(jsonString);
        }

        /// <summary>
        /// Builds the headers in the order trace, machine, Neb machine, then extraHeaders. It makes
        /// a single GET with no retry and throws HttpException on any non-success status.
        /// </summary>
        public async Task<string> Get(string apiUrl, CancellationToken cancelToken, List<KeyValuePair<string, string>> extraHeaders = null)
        {
            try
            {
                var headers = new List<KeyValuePair<string, string>>();
                headers.Add(new KeyValuePair<string, string>(TraceKey, Guid.NewGuid().ToString()));
                if (!string.IsNullOrEmpty(machineId)) { headers.Add(new KeyValuePair<string, string>(MachineKey, machineId)); }
                if (!string.IsNullOrEmpty(NebMachineId)) { headers.Add(new KeyValuePair<string, string>(NebMachineKey, NebMachineId)); }
                // Concat appends, so an extra header whose key matches a built-in one becomes a
                // second entry in the list instead of replacing it.
                if (null != extraHeaders) { headers = headers.Concat(extraHeaders).ToList(); }
                var resp = await this.webClient.GetAsync(apiUrl, headers, cancelToken);
                await EnsureSuccessStatusCode(apiUrl, resp);
                var respJsonString = await resp.Content.ReadAsStringAsync();
                return respJsonString;
            }
            catch (Exception ex)
            {
                // BaseAddress is logged only when the IClient is an HttpClient; otherwise an empty
                // string is logged. The exception is rethrown unchanged.
                var baseUri = this.webClient as HttpClient;
                var baseAddress = baseUri?.BaseAddress?.ToString() ?? string.Empty;
                log.Info($"Error Getting {apiUrl}, BaseAddress: {baseAddress}", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs one logical POST under the given policy. It returns the last response, or null when
        /// the caller cancelled or an HttpRequestException had no WebException inner. Inside the
        /// policy, a non-success response is returned for the result check instead of thrown.
        /// Network, I/O and timeout failures are rethrown as HttpTransientRequestException so the
        /// policy's Or clause retries them.
        /// </summary>
        async Task<HttpResponseMessage> PostAsync(Polly.Policy<HttpResponseMessage> policy, string url, string jsonRequest,
            IList<KeyValuePair<string, string>> headers, CancellationToken cancelToken)
        {
            HttpResponseMessage resp = null;
            resp = await policy.ExecuteAsync(async token =>
            {
                var mbTrace = string.Empty;
                try
                {
                    // Created inside the lambda, so each attempt sends its own content instance.
                    var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");
                    resp = await this.webClient.PostAsync(url: url, content: content, headers: headers,
                        ct: token);
                    // Returning the response lets ShouldRetry or ShouldRetryWithMimeCheck decide
                    // whether to try again. Only the statuses those accept are actually retried.
                    if (!resp.IsSuccessStatusCode) //transient
                    {
                        mbTrace = headers.Where(h => h.Key == TraceKey).Select(h => h.Value).DefaultIfEmpty("No trace to display").FirstOrDefault();
                        log.Info("Request mb_trace: " + mbTrace);
                        return resp;
                    }
                    // Only reached with a success status, so this call does not throw here.
                    await EnsureSuccessStatusCode(url, resp);
                    return resp;
                }
                catch (HttpRequestException httpRequestException)
                {
                    // Only a WebException inner counts as transient. Any other
                    // HttpRequestException returns null, which both retry checks treat as final.
                    if (httpRequestException.InnerException != null && httpRequestException.InnerException is WebException)
                    {
                        var webEx = (WebException)httpRequestException.InnerException;
                        if (webEx.Status.Equals(WebExceptionStatus.Success))
                            log.Info($"HttpRequestException... why is WebException returning success?");

                            mbTrace = headers.Where(h => h.Key == TraceKey).Select(h => h.Value).DefaultIfEmpty("No trace to display").FirstOrDefault();
                        log.Info($"Request mb_trace: {mbTrace}");

                        // Thrown so the policy's Or clause retries the POST after the computed
                        // wait.
                        throw new HttpTransientRequestException(webEx);
                    }
                    return null;
                }
                catch (IOException ioEx)
                {
                    mbTrace = headers.Where(h => h.Key == TraceKey).Select(h => h.Value).DefaultIfEmpty("No trace to display").FirstOrDefault();
                    log.Info($"Request mb_trace: {mbTrace}");

                    throw new HttpTransientRequestException(ioEx);
                }
                catch (TaskCanceledException tcEx)
                {
                    // TaskCanceledException derives from OperationCanceledException, so it has to
                    // be caught first. A cancellation not caused by the caller's token, such as a
                    // client timeout, is treated as transient and retried.
                    if (cancelToken.IsCancellationRequested)
                        return null; //Do not want to retry if caller cancels
                    log.Debug($"Task Cancellation Exception {tcEx}");

                    mbTrace = headers.Where(h => h.Key == TraceKey).Select(h => h.Value).DefaultIfEmpty("No trace to display").FirstOrDefault();
                    log.Info($"Request mb_trace: {mbTrace}");
                    throw new HttpTransientRequestException(tcEx);
                }
                catch (OperationCanceledException ocEx)
                {
                    // Other cancellations follow the same rule: a caller cancel returns null
                    // without retrying, and anything else is retried.
                    if (cancelToken.IsCancellationRequested)
                        return null; //Do not want to retry if caller cancels
                    log.Debug($"Operation Cancellation Exception {ocEx}");

                    mbTrace = headers.Where(h => h.Key == TraceKey).Select(h => h.Value).DefaultIfEmpty("No trace to display").FirstOrDefault();
                    log.Info($"Request mb_trace: {mbTrace}");
                    throw new HttpTransientRequestException(ocEx);
                }
                catch (System.Exception ex)
                {
                    // Any other exception ends the policy at once and reaches the caller. The
                    // logged message includes the full request JSON.
                    log.Error("Post async error. Url: " + url + ", Json: " + jsonRequest, ex);
                    throw;
                }
            }, cancelToken);
            // Holds the policy's final result: the last response once retrying stops, or null.
            return resp;
        }

        /// <summary>
        /// Result check for both PostWithRetryForever policies. A null response is never retried
        /// here. The listed server-error, gateway, throttling, proxy-auth and timeout statuses are
        /// retried, and anything else, such as 404, is final.
        /// </summary>
        bool ShouldRetry(HttpResponseMessage response)
        {

            if (null == response) { return false; } // transient errors
            // only retry for, service unavailable, timeout, too many requests, gateway errors, internal server, and timeout
            var shouldRetry = HttpStatusCode.ServiceUnavailable == response.StatusCode ||
                              HttpStatusCode.GatewayTimeout == response.StatusCode ||
                              HttpStatusCode.BadGateway == response.StatusCode ||
                              HttpStatusCode.InternalServerError == response.StatusCode ||
                              (HttpStatusCode)429 == response.StatusCode ||
                              HttpStatusCode.ProxyAuthenticationRequired == response.StatusCode ||
                              HttpStatusCode.RequestTimeout == response.StatusCode;

            // do not log successful responses
            if (!shouldRetry && response.StatusCode != HttpStatusCode.OK)
            {
                log.Info($"Will not retry, response status code: {response.StatusCode}");
            }
            return shouldRetry;
        }


        /// <summary>
        /// Handles logic to determine success, retry or error based on
        /// POST HTTP status code AND Response Content MIME type
        /// </summary>
        /// <param name="response">
        /// HTTP response of POST request
        /// </param>
        /// <returns>
        /// True for a retryable condition based on the HTTP response
        /// </returns>
        bool ShouldRetryWithMimeCheck(HttpResponseMessage response)
        {
            // Result check for registration retries; null comes only from cancellation or a
            // non-transient HttpRequestException and stops the policy.
            if (null == response) { return false; } // transient errors

            var mimeIsJson = string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase);
            // Example: a 502 page served as text/html is retried whatever its status, while a 400
            // with application/json is retried only if the registration code table says so.
            var shouldRetry = !mimeIsJson || HttpResponseCodes.Nebula.Registration.ShouldRetry(response.StatusCode);

            // do not log successful responses
            if (!shouldRetry && response.StatusCode != HttpStatusCode.OK)
            {
                // Only reached when mimeIsJson is true, so ContentType is non-null here.
                log.Info($"Will not retry, response status code: {response.StatusCode}, MIME type: {response.Content.Headers.ContentType.MediaType}");
            }
            return shouldRetry;
        }

        /// <summary>
        /// Exponential backoff in seconds: 60 × 2^retry, with the exponent capped at 6 and the
        /// result at 1800. Polly passes 1 for the first retry, so waits run 120, 240, 480, 960,
        /// then 1800 from retry 5 on (1920 is capped). Capping the exponent also keeps the int
        /// product from overflowing for large retry counts.
        /// </summary>
        internal int CalculateWaitSeconds(int retry)
        {
            return Math.Min(MinPostRetryOverride * (int)Math.Pow(2, (retry > 6 ? 6 : retry)), 1800);
        }

        TimeSpan GetServerWaitDuration(int retry, DelegateResult<HttpResponseMessage> response, Context context)
        {
            var serverWaitSeconds = CalculateWaitSeconds(retry);

            // A PostRetryOverride setting replaces every other rule, with a floor of 60. For
            // example, a value of 30 gives 60, 300 gives 300, and a missing value gives 60.
            if (_safeSettings.ContainsSetting("PostRetryOverride"))
            {
                serverWaitSeconds = _safeSettings.GetIntegerSetting("PostRetryOverride") ?? MinPostRetryOverride;
                serverWaitSeconds = Math.Max(MinPostRetryOverride, serverWaitSeconds);
            }
            else if (response.Result != null)
            {
                // With no override, the status picks the wait. When the attempt threw instead of
                // returning a response, Result is null and the exponential backoff stands.
                var code = response.Result.StatusCode;
                // Statuses 400–451 keep the exponential backoff, except that 429 may take the
                // server's X-RateLimit-Delay value in seconds. Other statuses, such as 503, wait
                // retryMinutes × 60 seconds; for example, 20 minutes gives 1200 seconds.
                if (400 <= (int)code && (int)code <= 451)
                {
                    if (code == (HttpStatusCode)429)
                    {
                        if (response.Result.Headers.TryGetValues("X-RateLimit-Delay", out var values))
                        {
                            if (values != null && values.Any())
                                int.TryParse(values.FirstOrDefault(), out serverWaitSeconds);
                        }
                    }
                }
                else
                    serverWaitSeconds = retryMinutes * MinPostRetryOverride;
            }
            return TimeSpan.FromSeconds(serverWaitSeconds);
        }

        /// <summary>
        /// Posts a queued store entry until the retry policy stops, then updates the store. The
        /// entry is removed after a final response (success or a status ShouldRetry declines) or an
        /// HttpException. It is reset when the POST is cancelled or fails with any other exception,
        /// and the exception is then rethrown.
        /// </summary>
        public async Task PostWithRetryForever(IWebStoreEntry req, CancellationToken cancelToken)
        {
            int retryCount = 0;
            var jsonDataString = string.Empty;
            // The entry writes its JSON payload into jsonDataString through the ref parameter.
            req.GetData(ref jsonDataString);

            var policy = Policy.HandleResult<HttpResponseMessage>(ShouldRetry)
                .Or<HttpTransientRequestException>()
                .WaitAndRetryForeverAsync(GetServerWaitDuration, (response, timespan, context) =>
                {
                    log.Info(
                        $"Http Exception OnRetry({retryCount}) id: {req.Id} url:{req.ApiUrl} retrying in:{timespan}");

                    if (null != response)
                    {
                        var httpException = response.Exception;
                        var reasonPhrase = response.Result == null ? "Could not reach server" : response.Result.ReasonPhrase;
                        log.Info($"Response - status: {response.Result?.StatusCode}; reason: {reasonPhrase}; exception: {httpException}");
                    }

                    ++retryCount;
                    return Task.Factory.StartNew(() => { /* Backoff Log event */ });
                });

            try
            {
                var headers = new List<KeyValuePair<string, string>>();
                // The entry's Id is the trace value, so every retry of this entry carries the same
                // mb_trace.
                headers.Add(new KeyValuePair<string, string>(TraceKey, req.Id.ToString()));
                if (!string.IsNullOrEmpty(machineId)) { headers.Add(new KeyValuePair<string, string>(MachineKey, machineId)); }
                if (!string.IsNullOrEmpty(NebMachineId)) { headers.Add(new KeyValuePair<string, string>(NebMachineKey, NebMachineId)); }
                // A caller cancel makes PostAsync return null; it is thrown as a cancel, so the
                // entry is reset instead of removed. A null from a non-transient failure removes it.
                using (var resp = await PostAsync(policy, req.ApiUrl, jsonDataString, headers, cancelToken))
                {
                    if (resp == null)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                    }
                    // Reached both for success and for a non-success status that ShouldRetry
                    // declines, so both cases remove the entry.
                    webClientStore.Remove(req);
                }
            }
            catch (HttpException hEx)
            {
                log.Info("A non transient Http exception happened", hEx);
                webClientStore.Remove(req);
                throw;
            }
            catch (OperationCanceledException)
            {
                log.Info("Operation canceled");
                webClientStore.Reset(req);
                throw;
            }
            catch (Exception ex)
            {
                log.Info("Error PostWithRetryForever", ex);
                // This also covers an exception thrown by Remove itself, which then resets the
                // entry.
                webClientStore.Reset(req);
                throw;
            }
        }

        /// <summary>
        /// Uses the same retry policy but no store. It returns the final response body, whether
        /// from a success or a non-retryable error status. No mb_trace header is sent, so failure
        /// logs show the "No trace to display" fallback.
        /// </summary>
        public async Task<string> PostWithRetryForever(string apiUrl, string dataToPost,
            CancellationToken cancelToken, List<KeyValuePair<string, string>> extraHeaders = null)
        {
            var retryCount = 0;

            var policy = Policy.HandleResult<HttpResponseMessage>(ShouldRetry)
                .Or<HttpTransientRequestException>()
                .WaitAndRetryForeverAsync(GetServerWaitDuration, (response, timespan, context) =>
                {
                    log.Info($"Http Exception OnRetry({retryCount}) url:{apiUrl} retrying in:{timespan}");

                    if (null != response)
                    {
                        var httpException = response.Exception;
                        var reasonPhrase = response.Result == null ? "Could not reach server" : response.Result.ReasonPhrase;
                        log.Info($"Response - status: {response.Result?.StatusCode}; reason: {reasonPhrase}; exception: {httpException}");
                    }

                    ++retryCount;
                    return Task.Factory.StartNew(() => { /* Backoff Log event */ });
                });

            try
            {
                var headers = new List<KeyValuePair<string, string>>();
                if (!string.IsNullOrEmpty(machineId)) { headers.Add(new KeyValuePair<string, string>(MachineKey, machineId)); }
                if (!string.IsNullOrEmpty(NebMachineId)) { headers.Add(new KeyValuePair<string, string>(NebMachineKey, NebMachineId)); }
                using (var resp = await PostAsync(policy, apiUrl, dataToPost, headers, cancelToken))
                {
                    var respJsonString = await resp.Content?.ReadAsStringAsync();
                    return respJsonString;
                }
            }
            catch (HttpException hEx)
            {
                log.Info("A non transient Http exception happened", hEx);
                throw;
            }
            catch (OperationCanceledException)
            {
                log.Info("Operation canceled");
                throw;
            }
            catch (Exception ex)
            {
                log.Info("Error PostWithRetryForever", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns normally on success. Otherwise it reads the body, disposes the content even if
        /// reading fails, and throws HttpException with the numeric status, reason phrase and body.
        /// If reading throws, that exception propagates instead of the HttpException.
        /// </summary>
        async Task EnsureSuccessStatusCode(string apiUrl, HttpResponseMessage resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                string errorBody = String.Empty;
                if (resp.Content != null)
                {
                    try
                    {
                        errorBody = await resp.Content.ReadAsStringAsync();
                    }
                    finally
                    {
                        resp.Content.Dispose();
                    }
                }

                throw new HttpException(
                    $"HTTP Request failed to {apiUrl}. Http Code: {(int)resp.StatusCode} Reason:{resp.ReasonPhrase}\r\n\tBody Response: {errorBody}");
            }
        }

        /// <summary>
        /// Marks failures that are worth retrying. It is thrown only from PostAsync, and the
        /// Or&lt;HttpTransientRequestException&gt; clause in each retry policy keys on this type.
        /// </summary>
        class HttpTransientRequestException : Exception
        {
            HttpTransientRequestException()
            { }

            public HttpTransientRequestException(HttpResponseMessage resp)
                : base($"Http Transient Error. HttpStatusCode:{resp.StatusCode.ToString()} Reason:{resp.ReasonPhrase}")
            {
            }

            public HttpTransientRequestException(HttpResponseMessage resp, Exception inner)
                : base(
                    $"Http Transient Error. HttpStatusCode:{resp.StatusCode.ToString()}\t\r\n{resp.ReasonPhrase}",
                    inner)
            { }

            public HttpTransientRequestException(WebException webEx)
                : base($"Http Transient Error. StatusCode:{webEx.Status.ToString()}")
            { }

            public HttpTransientRequestException(IOException ioEx)
                : base("Http Transient Error. IOException", ioEx)
            { }

            public HttpTransientRequestException(TaskCanceledException tcEx)
                : base("Http Transient Error. TimedOut.", tcEx)
            { }

            public HttpTransientRequestException(OperationCanceledException ocEx)
                : base("Http Transient Error. TimedOut.", ocEx)
            { }
        }

    }
}
