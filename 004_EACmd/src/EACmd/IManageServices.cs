/*
 * Contract for controlling the agent's service: starting, stopping, restarting, checking that it
 * exists, waiting for it to start or stop, and reaching its process. The internal enums carry
 * WinSvc.h numbers for a service's configuration levels and failure action types.
 */
using SystemInterface.Diagnostics;

namespace EACmd
{
    public interface IManageServices
    {
        bool ProtectedService { get; set; }

        bool StartService();

        /// <summary>
        /// The second argument chooses case-sensitive comparison of the service name.
        /// </summary>
        bool ServiceExists(string serviceName, bool sensitiveCaseCompare);

        bool ServiceExists();

        bool StopService();

        bool RestartService();

        bool RestartProtectedService();

        bool StopService(string serviceName);

        bool WaitForServiceStart();

        bool WaitForServiceStop();

        bool WaitForServiceStop(int timeout);

        IProcess GetServiceProcess();
    }
    //From the WinSvc.h Include file
    internal enum ServiceConfig2InfoLevel
    {
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2
    }

    internal enum SC_ACTION_TYPE : uint
    {
        SC_ACTION_NONE = 0,
        SC_ACTION_RESTART = 1,
        SC_ACTION_REBOOT = 2,
        SC_ACTION_RUN_COMMAND = 3
    }
}
