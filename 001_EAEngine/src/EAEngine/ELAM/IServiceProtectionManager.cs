/*
 * Opens a service by name, reads its status and starts it with a timeout. It also adds or removes
 * the service's protection, verifies its recovery options, and reports ELAM driver presence and
 * anti-malware protection state. It is disposable.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;

using EAEngine.Native.Advapi32;

namespace EAEngine.ELAM
{
    interface IServiceProtectionManager : IDisposable
    {
        bool AddProtection();
        bool RemoveProtection();
        bool isELAMDriverPresent { get; }
        #pragma warning disable CA1416
        ServiceControllerStatus GetStatus(string serviceName);
        bool Open(string serviceName);
        void Start(string serviceName, TimeSpan timeout);
        bool VerifyServiceRecoveryOptions();
        bool IsServiceAntiMalwareProtected { get; }
    }
}
