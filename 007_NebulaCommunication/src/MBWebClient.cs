/*
 * Wraps HttpClient as an IClient for a JSON web API whose paths are resolved against the client's
 * BaseAddress. Overloads that take a header list build a request in ConvertToSendAsync and send it
 * with SendAsync. Overloads without headers go to the base HttpClient methods, directly or through
 * the explicit IClient implementations. Paging overloads append query parameters first, and login
 * serializes the credentials, posts them and returns a LoginResponse or throws.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.User;
using Newtonsoft.Json;

namespace NebulaCommunication
{
    public class MBWebClient : HttpClient, IClient
    {
        /// <summary>
        /// The leading slash on the installers path roots it at the host, while the login path
        /// resolves relative to BaseAddress's own path.
        /// </summary>
        private const string UserLoginUrl = "api/v1/auth/login";
        private const string OnDemandInstallersUrl = "/api/v1/installers/on_demand";

        /// <summary>
        /// Passing false means disposing this client leaves the handler alive, so its creator must
        /// dispose it and may share it.
        /// </summary>
        public MBWebClient(HttpMessageHandler handler)
            : base(handler, false)
        {
        }

        public Task<HttpResponseMessage> GetAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            return ConvertToSendAsync(HttpMethod.Get, null, requestUri, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> GetPagedDataAsync(string requestUri, CancellationToken cancellationToken, PagingParamsQuery pagingParams)
        {
            requestUri = ProcessPagingParams(requestUri, pagingParams);
            return GetAsync(requestUri, cancellationToken);
        }

        public Task<HttpResponseMessage> GetPagedDataAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken, PagingParamsQuery pagingParams)
        {
            requestUri = ProcessPagingParams(requestUri, pagingParams);
            return ConvertToSendAsync(HttpMethod.Get, null, requestUri, headers, cancellationToken);
        }

        /// <summary>
        /// Returns the URI unchanged when pagingParams is null. start_index is always added,
        /// page_size only when it is positive, and since only when it has a value, all without URL
        /// escaping. Example: "api/items" with StartIndex 10 and PageSize 0 gives
        /// "api/items?start_index=10", and "api/items?q=a" with PageSize 25 gives
        /// "api/items?q=a&amp;start_index=10&amp;page_size=25".
        /// </summary>
        private static string ProcessPagingParams(string requestUri, PagingParamsQuery pagingParams)
        {
            if (pagingParams != null)
            {

                string op = "?";
                // The choice depends only on whether a '?' appears anywhere in the URI.
                if (requestUri.Contains("?")) op = "&";

                requestUri += $"{op}start_index={pagingParams.StartIndex}";
                if(pagingParams.PageSize>0) 
                    requestUri += $"&page_size={pagingParams.PageSize}";

                if (pagingParams.Since.HasValue)
                    requestUri += $"&since={pagingParams.Since}";
            }
            return requestUri;
        }


        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            return ConvertToSendAsync(HttpMethod.Post, content, requestUri, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> PostJsonAsync(string requestUri, string json, CancellationToken cancellationToken)
        {
            // Sent as application/json; charset=utf-8. The header-less PostAsync here is the base
            // HttpClient method.
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return PostAsync(requestUri, content, cancellationToken);
        }

        public Task<HttpResponseMessage> PostJsonAsync(string requestUri, string json, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return PostAsync(requestUri, content, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            return ConvertToSendAsync(HttpMethod.Put, content, requestUri, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> PutJsonAsync(string requestUri, string json, CancellationToken cancellationToken)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return PutAsync(requestUri, content, cancellationToken);
        }

        public Task<HttpResponseMessage> PutJsonAsync(string requestUri, string json, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return PutAsync(requestUri, content, headers, cancellationToken);
        }

        public Task<HttpResponseMessage> DeleteAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            return ConvertToSendAsync(HttpMethod.Delete, null, requestUri, headers, cancellationToken);
        }

        public Task<LoginResponse> UserLogin(string user, SecureString password, CancellationToken cancellationToken)
        {
            return UserLogin(user, password, null, cancellationToken);
        }

        public async Task<LoginResponse> UserLogin(string user, SecureString password, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var credentials = PrepUserCreds(user, password);
            return await ProcessUserLoginResult(await PostJsonAsync(UserLoginUrl, credentials, headers, cancellationToken));
        }

        public async Task<LoginResponse> UserLogin(string user, SecureString password, string twoFACode, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            var credentials = PrepUserCreds(user, password, twoFACode);
            return await ProcessUserLoginResult(await PostJsonAsync(UserLoginUrl, credentials, headers, cancellationToken));
        }

        private static async Task<LoginResponse> ProcessUserLoginResult(HttpResponseMessage response)
        {
            // 401 is checked before the general status check, so callers can tell rejected
            // credentials (UnauthorizedAccessException) from other failures (HttpException).
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException();

            await response.EnsureSuccessStatusCodeAndReadBody();
            var loginInfo = await response.DeserializeResponse<LoginResponse>();

            return loginInfo;
        }

        /// <summary>
        /// NetworkCredential only unwraps the SecureString into a plain string. The JSON holds the
        /// email, the password and the two-factor code, which is null when not supplied.
        /// </summary>
        private static string PrepUserCreds(string user, SecureString password, string twoFACode = null)
        {
            var unsecPass = new NetworkCredential(string.Empty, password);
            var profTosend = new UserLoginRequest { Email = user, Password = unsecPass.Password, TwoFACode = twoFACode };
            var inf = JsonConvert.SerializeObject(profTosend);
            return inf;
        }

        public async Task<OnDemandInstallersResponse> GetOnDemandInstallers(CancellationToken cancellationToken)
        {
            // A non-success status throws HttpException before any JSON parsing.
            return await (await GetAsync(OnDemandInstallersUrl, cancellationToken)).DeserializeResponse<OnDemandInstallersResponse>();
        }

        /// <summary>
        /// ResponseHeadersRead completes once the headers arrive and leaves the body unbuffered, so
        /// installers can be streamed, for example with CopyToStream. The caller owns the response
        /// and must dispose it, and its status is not checked here.
        /// </summary>
        public async Task<HttpResponseMessage> GetOnDemandInstallerFromUrl(string requestUri, CancellationToken cancellationToken)
        {
            return await GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead);
        }

        private Task<HttpResponseMessage> ConvertToSendAsync(HttpMethod method, HttpContent content, string requestUri,
            IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken)
        {
            // Headers.Add validates names, so content headers such as Content-Type passed here
            // throw, and a repeated key adds another value.
            HttpRequestMessage request = new HttpRequestMessage(method, requestUri) { Content = content };
            if (headers != null)
            {
                foreach (var h in headers)
                {
                    request.Headers.Add(h.Key, h.Value);
                }
            }
            // The default ResponseContentRead buffers the body before the task completes.
            return SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Header-less IClient calls go to the base HttpClient, because this class's public
        /// overloads with these names require headers.
        /// </summary>
        Task<HttpResponseMessage> IClient.PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
        {
            return base.PostAsync(requestUri, content, cancellationToken);
        }

        Task<HttpResponseMessage> IClient.PutAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
        {
            return base.PutAsync(requestUri, content, cancellationToken);
        }

        Task<HttpResponseMessage> IClient.DeleteAsync(string requestUri, CancellationToken cancellationToken)
        {
            return base.DeleteAsync(requestUri, cancellationToken);
        }

        Task<HttpResponseMessage> IClient.GetAsync(string requestUri, CancellationToken cancellationToken)
        {
            return base.GetAsync(requestUri, cancellationToken);
        }
    }
}
