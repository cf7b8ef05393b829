/*
 * Contract for talking to the Sirius update service: it asks for plugin, service and engine
 * version information, downloads packages and holds the current channel.
 */
using Sirius;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.SiriusIntegration
{
    internal interface ISiriusWrapper
    {
        /// <summary>
        /// Takes the policy packages and a map from installed plugin name to version, and returns
        /// an UpdateResponse for them.
        /// </summary>
        Task<UpdateResponse> GetPluginVersionInfo(IEnumerable<Package> policyPackages, Dictionary<string, System.Version> installedPlugins, CancellationToken cancellationToken);
        Task<UpdateResponse> GetServiceAndEngineVersionInfo(CancellationToken cancellationToken);
        Task<string> Download(AvailablePackage package, CancellationToken cancellationToken);
        Task<UpdateResponse> GetPackageUpdate(string packageName, System.Version currentVersion, bool ignoreMetering, CancellationToken cancellationToken);

        /// <summary>
        /// The channel is recorded with a flag that says whether it came from policy; ChannelSource
        /// exposes that origin and ResetSiriusChannel clears the setting.
        /// </summary>
        void SetSiriusChannel(string channel, bool fromPolicy);
        void ResetSiriusChannel();

        string ClientFileVersion { get; set; }
        UpdateResponse EmptyResponse { get; }
        string Channel { get; }
        string ChannelSource { get; }
    }
}
