/*
 * HTTP client contract with GET, POST, PUT and DELETE methods, plus paged GET, user login and
 * on-demand installer retrieval. Most verbs have one overload without headers and one taking extra
 * headers as key/value pairs. Every method returns a Task and takes a CancellationToken.
 */
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.User;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NebulaCommunication
{
    public interface IClient
    {
        /// <summary>
        /// AuthTokenRefreshHandler uses the GetAsync overload that takes headers to send the
        /// refresh token explicitly.
        /// </summary>
        Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PostAsync(string url, HttpContent content, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken ct);
        /// <summary>
        /// The JSON overloads take the body as text that has already been serialized.
        /// </summary>
        Task<HttpResponseMessage> PostJsonAsync(string requestUri, string json, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PostJsonAsync(string requestUri, string json, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PutJsonAsync(string requestUri, string json, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PutJsonAsync(string requestUri, string json, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
        Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken);
        Task<HttpResponseMessage> DeleteAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
        Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken);
        Task<HttpResponseMessage> GetAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the other methods, the paging parameters come after the CancellationToken.
        /// </summary>
        Task<HttpResponseMessage> GetPagedDataAsync(string requestUri, CancellationToken cancellationToken, PagingParamsQuery pagingParams);
        Task<HttpResponseMessage> GetPagedDataAsync(string requestUri, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken, PagingParamsQuery pagingParams);
        /// <summary>
        /// The password is passed as a SecureString; one overload also carries a two-factor code.
        /// </summary>
        Task<LoginResponse> UserLogin(string user, SecureString password, CancellationToken cancellationToken);
        Task<LoginResponse> UserLogin(string user, SecureString password, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
        Task<LoginResponse> UserLogin(string user, SecureString password, string twoFACode, IEnumerable<KeyValuePair<string, string>> headers, CancellationToken cancellationToken);
        Task<OnDemandInstallersResponse> GetOnDemandInstallers(CancellationToken cancellationToken);
        /// <summary>
        /// Takes a full API URL and returns the raw response.
        /// </summary>
        Task<HttpResponseMessage> GetOnDemandInstallerFromUrl(string apiUrl, CancellationToken cancellationToken);
    }
}
