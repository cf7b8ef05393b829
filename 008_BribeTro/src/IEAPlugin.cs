using System;
using System.Collections.Generic;

namespace BribeTro
{
    /// <summary>
    /// IEAPlugin
    /// Interface implemented by the plugins that the controller engine loads and drives.
    /// </summary>
    public interface IEAPlugin
    {
        /// <summary>
        /// Returns strings to the engine; an empty sequence is allowed.
        /// </summary>
        IEnumerable<string> Initialize(IEAEngine engine, string jsonPolicy);
        void Stop();
        void UninstallCleanup();
        string Name { get; }
        Version PluginVersion { get; }
        /// <summary>
        /// Prefer SDKVersions, which reports one version per SDK part.
        /// </summary>
        [Obsolete]
        Version SDKVersion { get; }
        Dictionary<string, string> SDKVersions { get; }
        /// <summary>
        /// Called per command; the returned completion reports the outcome.
        /// </summary>
        CommandCompletion Command(CommandContext context, string jsonCmd);
        /// <summary>
        /// Called after POSTing the indicated context, with the server response to that POST (Expect 202 only for success)
        /// </summary>
        void NebulaSyncResult(string json);
        /// <summary>
        /// Last reply from 'Fetch' calls
        /// </summary>
        void NebulaFetchResults(string json, Guid fetchId);
        PluginState PluginState { get; }
        /// <summary>
        /// When false, NebulaSyncResult need not be called for this plugin.
        /// </summary>
        bool NotifySyncResult { get; }
    }
}
