/*
 * Holds an HTTP request with its cancellation token, a completion source for the response and a
 * SyncObject, with no logic.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NebulaCommunication.XP
{
    public class SbbMessageState
    {
        public TaskCompletionSource<HttpResponseMessage> Tcs { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public HttpRequestMessage Request { get; set; }
        public object SyncObject { get; set; }
    }
}
