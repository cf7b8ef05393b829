/*
 * Read-only view of one hosted plugin: its names and paths, process id, RPC client, and the
 * services and commands it offers.
 */
using System.Collections.Generic;
using Draberia.EA.Rpc;

namespace EAEngine.Rpc
{
    public interface IHostPluginData
    {
        string PluginName { get; }
        string PluginFolderName { get; }
        string ProductName { get; }
        string ClientAbsolutePath { get; }
        int ProcessId { get; }
        IEAPlugin.IEAPluginClient PluginClient { get; }
        IEnumerable<object> Services { get; }
        IEnumerable<string> Commands { get; }
        bool PipeServerExists { get; }
        /// <summary>
        /// This is the only mutator in the contract, and it replaces the process id and plugin
        /// client in a single call.
        /// </summary>
        void UpdateState(int pid, IEAPlugin.IEAPluginClient pluginClient);
    }
}
