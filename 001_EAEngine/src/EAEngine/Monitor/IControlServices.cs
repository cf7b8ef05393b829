/*
 * Checks for a Windows service, starts or stops it, and waits on it. Start and stop default to
 * zero wait seconds, while the two wait calls default to 60 and 180 seconds.
 */
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;

namespace EAEngine.Monitor
{
    public interface IControlServices
    {
        bool ServiceExists(bool sensitiveCaseCompare = true);
        bool IsServiceRunning { get; }
        bool IsServiceStopped { get; }
        bool StartService(int maxWaitSeconds = 0);
        bool StopService(int maxWaitSeconds = 0);
        bool WaitForServiceStart(int maxWaitSeconds = 60);
        bool WaitForServiceStop(int maxWaitSeconds = 180);
    }
}
