/*
 * Contract for applying an EAPolicy: it processes machine policy, checks for updates, and
 * uninstalls or recovers plugins. It also exposes the host plugins and the unloaded directory.
 * Handlers are not built directly but come from IPolicyHandlerFactory, which receives the engine
 * and each collaborator it needs.
 */
using EAEngine.Boomerang;
using EAEngine.Rpc;
using EAEngine.SiriusIntegration;
using EAEngine.SoftwareUpdates;
using EAEngine.SystemIO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Policies
{
    internal interface IPolicyHandler
    {
        /// <summary>
        /// Both policy operations are asynchronous and cancellable and report a PolicyResult, while
        /// the plugin recovery below is synchronous yet still takes a token.
        /// </summary>
        Task<PolicyResult> ProcessMachinePolicy(EAPolicy policy, CancellationToken cancelToken);
        Task<PolicyResult> CheckForUpdates(EAPolicy policy, CancellationToken cancelToken);
        void UninstallAllPlugins();
        bool AttemptToRecoverPlugin(string productName, CancellationToken cancelToken);
        string UnloadedDir { get; }
        bool UpdateCheckRequired(EAPolicy policy);
        IList<IHostPluginData> HostPlugins { get; }
    }

    internal interface IPolicyHandlerFactory
    {
        /// <summary>
        /// All six collaborators are passed in at creation, so a handler gets its engine, plugin
        /// factory and IO access only from the caller.
        /// </summary>
        IPolicyHandler GetInstance(IEAEngineInternal engine, IBoomerangHandler boomerang, IPluginFactory pluginFactory, ISiriusWrapper siriusWrapper, ISoftwareUpdateControl softwareUpdateControl, IDirectoryInfoFactory directoryInfoFactory);
    }
}
