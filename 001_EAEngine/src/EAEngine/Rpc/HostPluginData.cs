using System.Collections.Generic;
using System.Linq;
using Draberia.EA.Rpc;
using Grpc.Core;

namespace EAEngine.Rpc
{
    /// <summary>
    /// A plugin hosted in its own process: the client of its main service and, on the same pipe,
    /// of the optional services (a host without one answers Unimplemented).
    /// </summary>
    internal class HostPluginData : IHostPluginData
    {
        public HostPluginData(string pluginName, string pluginFolderName, string productName, string clientAbsolutePath, int processId, CallInvoker invoker, bool pipeServerExists)
        {
            PluginName = pluginName;
            PluginFolderName = pluginFolderName;
            ProductName = productName;
            ClientAbsolutePath = clientAbsolutePath;
            PipeServerExists = pipeServerExists;
            Services = new object[]
            {
                new IEAPluginPrepForUninstall.IEAPluginPrepForUninstallClient(invoker),
                new IExtraDetailsHandler.IExtraDetailsHandlerClient(invoker),
                new IUriHostExclusionsHandler.IUriHostExclusionsHandlerClient(invoker),
                new IExtraPropertySettingsHandler.IExtraPropertySettingsHandlerClient(invoker),
                new IProtectService2.IProtectService2Client(invoker),
                new IExclusionStorage.IExclusionStorageClient(invoker)
            };
            UpdateState(processId, new IEAPlugin.IEAPluginClient(invoker));
        }

        public string PluginName { get; }
        public string PluginFolderName { get; }
        public string ProductName { get; }
        public string ClientAbsolutePath { get; }
        public int ProcessId { get; private set; }
        public IEAPlugin.IEAPluginClient PluginClient { get; private set; }
        public IEnumerable<object> Services { get; }
        /// <summary>
        /// The engine has no call that hands a hosted plugin a command, so none is routed to it.
        /// </summary>
        public IEnumerable<string> Commands { get; } = Enumerable.Empty<string>();
        public bool PipeServerExists { get; }

        public void UpdateState(int pid, IEAPlugin.IEAPluginClient pluginClient)
        {
            ProcessId = pid;
            PluginClient = pluginClient;
        }
    }
}
