/*
 * Queue of pending web requests. Entries are created, added, removed or reset, checked by
 * priority, and fetched with a cancellation token; the whole store can also be emptied or tested
 * for emptiness.
 */
using System.Threading;

namespace EAEngine.Http
{
    interface IWebClientStore
    {
        IWebStoreEntry CreateEntry();
        void Add(IWebStoreEntry request);
        void Remove(IWebStoreEntry request);
        void Reset(IWebStoreEntry request);
        bool ContainsPriority(RequestPriority priority);
        IWebStoreEntry Get(CancellationToken cancelToken);
        void EmptyStore();
        bool IsEmpty();
    }
}
