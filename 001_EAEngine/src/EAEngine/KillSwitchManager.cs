/*
 * Keeps one KillSwitchItem per process id, and fires, removes and disposes those items on request.
 * Monitor registers a pid once and starts that item's monitoring. KillProcess handles one pid,
 * TriggerAllSwitches handles every item, and Close disposes every item without firing any. All
 * methods share the Items dictionary under a static lock, so calls from every instance of this
 * manager run one at a time.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EAEngine
{
    public class KillSwitchManager
    {
        /// <summary>
        /// Keyed by process id, so there is at most one item per pid; only Monitor adds entries.
        /// </summary>
        private Dictionary<int, KillSwitchItem> Items { get; set; } = new Dictionary<int, KillSwitchItem>();

        private static Object _critsec = new object();
        private static readonly ILog log = LogManager.GetLogger("KillSwitchManager");

        internal void Monitor(int pid, int sessionId, string sid)
        {
            lock (_critsec)
            {
                log.Debug("Monitor - LOCKED");

                // if it doens't already exist, add it.
                if (!Items.ContainsKey(pid))
                {
                    var newItem = new KillSwitchItem(pid, sessionId, sid);
                    log.Debug(string.Format("Monitor - pid({0}) - adding new item to list", pid));
                    Items.Add(pid, newItem);
                    // Monitoring starts while the lock is still held, after the item is already in
                    // the dictionary.
                    newItem.Monitor();
                }
                else
                {
                    // A repeated pid leaves the existing item as it is, and the sessionId and sid
                    // of this call are ignored.
                    log.Debug(string.Format("Monitor - pid({0}) - already in the list. IsActivated={1}", pid, Items[pid].IsMonitoring));
                }

                log.Debug("Monitor - UNLOCKED");
            }
        }

        internal void KillProcess(int processId)
        {
            lock (_critsec)
            {
                // An unregistered pid throws KeyNotFoundException here, before anything is
                // triggered or removed.
                var item = Items[processId];
                // The switch fires before the item leaves the dictionary and is disposed.
                item.TriggerKillSwitch();
                Items.Remove(processId);
                item.Dispose();
            }
        }

        internal void TriggerAllSwitches()
        {
            var itemsList = new List<KillSwitchItem>();
            lock (_critsec)
            {
                log.Debug("Monitor - TriggerAllSwitches - LOCKED");
                // The snapshot lets the loop below remove entries from Items without changing the
                // collection it is walking.
                itemsList.AddRange(Items.Values);
                // ForAll returns only after every switch has fired, so removal and disposal below
                // start once all kills are done.
                itemsList.AsParallel().ForAll((item) => item.TriggerKillSwitch());
                itemsList.ForEach((r) =>
                {
                    // A failure on one item is logged, and the remaining items are still removed
                    // and disposed.
                    try
                    {
                        Items.Remove(r.PID);
                        r.Dispose();
                    }
                    catch (Exception e)
                    {
                        log.Info(string.Format("TriggerAllSwitches - Exception when removing KSI for PID: {0}", r.PID), e);
                    }
                });
                log.Debug("Monitor - TriggerAllSwitches - UNLOCKED");
            }
        }

        internal void Close()
        {
            lock (_critsec)
            {
                try
                {
                    log.Debug("Monitor - Close - Locked");
                    // The values are copied first, and items are disposed without triggering their
                    // switches.
                    Items.Values.ToList().ForEach((r) =>
                    {
                        try { r.Dispose(); }
                        catch (ObjectDisposedException ob)
                        {
                            log.Error(String.Format("Close - ObjectDisposedException '{0}' when removing KSI for PID: {1}", ob.ObjectName, r.PID), ob);
                        }
                        catch (Exception e)
                        {
                            log.Info(string.Format("Close - Exception when removing KSI for PID: {0}", r.PID), e);
                        }
                    });
                    // This is reached only if nothing escapes the per-item catches above.
                    Items.Clear();
                }
                catch (Exception e)
                {
                    log.Info("Close - Exception", e);
                }
                log.Debug("Monitor - Close - Unlocked");
            }
        }
    }
}
