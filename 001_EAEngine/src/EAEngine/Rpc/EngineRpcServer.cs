using Draberia.EA.Rpc;
using GrpcDotNetNamedPipes;

namespace EAEngine.Rpc
{
    /// <summary>
    /// The engine's gRPC server for the plug-in hosts: EngineRPC, the tray relays and the
    /// IPCServerLogic services, on one pipe.
    /// </summary>
    internal static class EngineRpcServer
    {
        /// <summary>
        /// The pipe the plug-in hosts call the engine on (their own pipes are named after their
        /// package ids).
        /// </summary>
        internal const string PipeName = "EAEngine";

        internal static NamedPipeServer Start(EAEngine engine)
        {
            var server = new NamedPipeServer(PipeName);
            IEAEngine.BindService(server.ServiceBinder, new EngineRPC(engine));
            IEAEngineSupportTrayIPCEvents.BindService(server.ServiceBinder, new IEAEngineSupportTrayIPCEventsRpc(engine));
            IEAEngineSupportTrayIPCScanEvents.BindService(server.ServiceBinder, new IEAEngineSupportTrayIPCScanEventsRpc(engine));
            IEAEngineSupportTrayIPCCommandEvents.BindService(server.ServiceBinder, new IEAEngineSupportTrayIPCCommandEventsRpc(engine));
            IEAEngineSupportTrayIPCResultsEvents.BindService(server.ServiceBinder, new IEAEngineSupportTrayIPCResultsEventsRpc(engine));
            IManageELAM.BindService(server.ServiceBinder, new ManageELAMRpc(engine));
            IEAEngineHasUriHostExclusions.BindService(server.ServiceBinder, new UriHostExclusionsRpc(engine));
            server.Start();
            return server;
        }
    }
}
