/*
 * Manages the service monitor. Initialize receives the Sirius wrapper, the update control, the
 * scheduler host, the compression factory and a cancellation token. LoadModule supplies the module
 * exposed by Module, and UpdatePolicy, StartServiceMonitor and the asynchronous CheckSirius with
 * its force flag complete the contract.
 */
using System.Threading;
using System.Threading.Tasks;
using EAEngine.Compression;
using EAEngine.Scheduler;
using EAEngine.SiriusIntegration;
using EAEngine.SoftwareUpdates;
using EAEngine.UserModules;

namespace EAEngine.Monitor
{
    interface IManageServiceMonitor
    {
        IServiceMonitorModule Module { get; }
        void Initialize(ISiriusWrapper siriusWrapper, ISoftwareUpdateControl softwareUpdateControl, ISchedulerHost schedulerHost, ICompressionFactory compressionFactory, CancellationToken cancellationToken);
        Task<bool> CheckSirius(bool force);
        void LoadModule(IServiceMonitorModule module);
        void UpdatePolicy(ServicePolicy policy);
        bool StartServiceMonitor();
    }
}
