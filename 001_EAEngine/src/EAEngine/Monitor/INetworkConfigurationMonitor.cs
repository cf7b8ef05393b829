using System;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Monitor
{
    /// <summary>
    /// Watches network configuration for changes.
    /// </summary>
    public interface INetworkConfigurationMonitor : IDisposable
    {
        bool IsNetworkAvailable { get; }

        void Start(CancellationToken cancelToken);
        void Stop();
        /// <summary>
        /// Async counterpart of Stop for callers that must await shutdown.
        /// </summary>
        Task StopAsync();
        /// <summary>
        /// Determines if the network configuration has changed since the last call to this method
        /// </summary>
        /// <returns>True or False indicating if any adjuscent network state has changed</returns>
        bool NetworkConfigHasChanged();
    }
}
