/*
 * Holds a collection of URI host strings that can be listed, added, removed, cleared and searched,
 * and lets IUriHostExclusionsHandler instances register and unregister for notification.
 */
using System.Collections.Generic;

namespace BribeTro
{
    public interface IEAEngineHasUriHostExclusions
    {
        IEnumerable<string> GetUriHosts();
        void AddUriHosts(IEnumerable<string> uriHosts);
        void RemoveUriHosts(IEnumerable<string> uriHosts);
        void ClearUriHosts();
        bool ContainsUriHost(string uriHost);

        void RegisterForNotification(IUriHostExclusionsHandler handler);
        void UnRegisterForNotification(IUriHostExclusionsHandler handler);
    }
}
