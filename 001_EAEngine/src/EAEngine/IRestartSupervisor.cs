/*
 * Interface that tracks the restart count and reboot state, holds reboot settings, takes restart
 * requests returning a bool, and resets.
 */
using EAEngine.Policies;
using System.ServiceProcess;

namespace EAEngine
{
    internal interface IRestartSupervisor
    {
        bool RebootRequired { get; }
        bool RebootPending { get; }
        int RestartCount { get; }
        RebootSettings RebootSettings { get; set; }

        void Reset();

        bool RequestARestart(string requestMessage, bool suppressRestartCounter = false);
    }
}
