/*
 * Keeps plugin handlers keyed by a fresh Guid cookie and passes each key and value set here to
 * every handler registered at that moment. The dictionary is locked for changes and for copying,
 * while the handlers themselves are called outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BribeTro;
using log4net;

namespace EAEngine
{
    /// <summary>
    /// Plugins that want the server's extra property values; each registration has a cookie to
    /// unregister with. A value set here goes to every registered handler.
    /// </summary>
    internal class ExtraPropertySettingsRegistration
    {
        private static readonly ILog log = LogManager.GetLogger("ExtraPropertySettings");
        private readonly Dictionary<Guid, IExtraPropertySettingsHandler> handlers = new Dictionary<Guid, IExtraPropertySettingsHandler>();

        public Guid Register(IExtraPropertySettingsHandler handler)
        {
            // Each call makes a new cookie, so registering one handler twice makes it receive each
            // value twice.
            var cookie = Guid.NewGuid();
            lock (handlers)
            {
                handlers[cookie] = handler;
            }
            return cookie;
        }

        public void Unregister(Guid cookie)
        {
            lock (handlers)
            {
                handlers.Remove(cookie);
            }
        }

        public void SetExtraPropertyValue(string key, string data)
        {
            List<IExtraPropertySettingsHandler> targets;
            lock (handlers)
            {
                // The snapshot lets a handler register or unregister during the loop; one
                // handler's exception is logged at debug level and the rest still run.
                targets = handlers.Values.ToList();
            }
            foreach (var handler in targets)
            {
                try
                {
                    handler.SetPropertyValue(key, data);
                }
                catch (Exception ex)
                {
                    log.Debug("Error setting extra property " + key, ex);
                }
            }
        }
    }
}
