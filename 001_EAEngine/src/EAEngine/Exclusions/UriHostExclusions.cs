/*
 * Keeps a case-insensitive set of host names, locking on the set itself, and raises
 * UriHostExclusionsChanged after any add, remove or clear that altered it. Every edit goes through
 * Change, which runs the edit under the lock and fires the event afterwards, outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EAEngine.Exclusions
{
    /// <summary>
    /// Hosts excluded from web protection, case-insensitive; every change raises
    /// UriHostExclusionsChanged.
    /// </summary>
    internal class UriHostExclusions
    {
        private readonly HashSet<string> hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler UriHostExclusionsChanged;

        public IEnumerable<string> GetUriHosts()
        {
            lock (hosts)
            {
                // A copied list is returned so callers can enumerate it without holding the lock.
                return hosts.ToList();
            }
        }

        public void AddUriHosts(IEnumerable<string> uriHosts)
        {
            // Blank and whitespace-only entries are skipped and the rest trimmed, so " Example.com
            // " and "example.com" share one entry; changed is true if any Add was new.
            Change(() => uriHosts.Where(h => !string.IsNullOrWhiteSpace(h)).Aggregate(false, (changed, h) => hosts.Add(h.Trim()) | changed));
        }

        public void RemoveUriHosts(IEnumerable<string> uriHosts)
        {
            Change(() => uriHosts.Aggregate(false, (changed, h) => hosts.Remove(h?.Trim() ?? string.Empty) | changed));
        }

        public void ClearUriHosts()
        {
            Change(() =>
            {
                var changed = hosts.Any();
                hosts.Clear();
                return changed;
            });
        }

        public bool ContainsUriHost(string uriHost)
        {
            lock (hosts)
            {
                return uriHost != null && hosts.Contains(uriHost.Trim());
            }
        }

        private void Change(Func<bool> change)
        {
            bool changed;
            lock (hosts)
            {
                changed = change();
            }
            if (changed)
            {
                UriHostExclusionsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
