/*
 * Reads and changes the anti-malware launch protection of a Windows service and checks the
 * conditions around it. Open must run first: it obtains a service control manager handle and a
 * service handle, which the launch-protection and recovery-option calls pass to the native
 * advapi32 wrapper, and Close or Dispose releases them. isELAMDriverPresent inspects each device
 * driver's registry Group value. GetStatus and Start work by service name through
 * ServiceController and need no open handles.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using EAEngine.Native.Advapi32;
using log4net;
using Microsoft.Win32;

namespace EAEngine.ELAM
{
    /// <summary>
    /// Anti-malware launch protection (protected process light) of one Windows service, set
    /// through the service control manager. It needs an early-launch anti-malware driver.
    /// </summary>
    internal class ServiceProtectionManager : IServiceProtectionManager
    {
        private const string EarlyLaunchGroup = "Early-Launch";
        private static readonly ILog log = LogManager.GetLogger("ServiceProtectionManager");
        private readonly IAdvapi32 advApi32;
        private readonly IServiceControllerWrapper serviceControllerWrapper;
        /// <summary>
        /// Handles set by Open and zero when not open; Close releases the service first and then
        /// the manager, the reverse of the order in which they are opened.
        /// </summary>
        private IntPtr manager = IntPtr.Zero;
        private IntPtr service = IntPtr.Zero;

        public ServiceProtectionManager(IAdvapi32 advApi32, IServiceControllerWrapper serviceControllerWrapper)
        {
            this.advApi32 = advApi32;
            this.serviceControllerWrapper = serviceControllerWrapper;
        }

        /// <summary>
        /// A device driver in the "Early-Launch" load order group is an ELAM driver.
        /// </summary>
        public bool isELAMDriverPresent => serviceControllerWrapper.GetDevices().Any(d =>
        {
            // A driver with no Services key gives null, so the comparison fails for it. Any stops
            // at the first driver whose Group matches case-insensitively, so "early-launch" also
            // counts.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + d.ServiceName))
            {
                return string.Equals(key?.GetValue("Group") as string, EarlyLaunchGroup, StringComparison.OrdinalIgnoreCase);
            }
        });

        public bool Open(string serviceName)
        {
            // Releases handles from any earlier Open, so opening a second service does not leak
            // the first one's handles.
            Close();
            // Connect access is enough to open a service; the rights to query and change its
            // configuration are requested on the service handle below.
            manager = advApi32.OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero)
            {
                log.Warn($"Could not open the service manager: {Marshal.GetLastWin32Error()}");
                return false;
            }
            service = advApi32.OpenService(manager, serviceName,
                ServiceAccessRights.SERVICE_QUERY_CONFIG | ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_QUERY_STATUS | ServiceAccessRights.SERVICE_START);
            if (service == IntPtr.Zero)
            {
                log.Warn($"Could not open the service {serviceName}: {Marshal.GetLastWin32Error()}");
                // Failures are logged and reported as false rather than thrown; the manager handle
                // stays held until Close or Dispose.
                return false;
            }
            return true;
        }

        public bool IsServiceAntiMalwareProtected => LaunchProtection() == SERVICE_LAUNCH_PROTECTED.ANTIMALWARE_LIGHT;

        public bool AddProtection() => SetLaunchProtection(SERVICE_LAUNCH_PROTECTED.ANTIMALWARE_LIGHT);

        public bool RemoveProtection() => SetLaunchProtection(SERVICE_LAUNCH_PROTECTED.NONE);

        private SERVICE_LAUNCH_PROTECTED LaunchProtection()
        {
            // The returned buffer is freed with FreeHGlobal, so it is expected to be HGlobal
            // memory; its first 32-bit value is the protection level that
            // IsServiceAntiMalwareProtected compares with ANTIMALWARE_LIGHT.
            advApi32.QueryServiceConfig2(service, ServiceConfig2InfoLevel.SERVICE_CONFIG_LAUNCH_PROTECTED, out var buffer);
            try
            {
                return (SERVICE_LAUNCH_PROTECTED)(uint)Marshal.ReadInt32(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private bool SetLaunchProtection(SERVICE_LAUNCH_PROTECTED protection)
        {
            // The launch-protection info is one 32-bit value, so a four-byte unmanaged block holds
            // it for the call and is freed on every path.
            var info = Marshal.AllocHGlobal(sizeof(uint));
            try
            {
                Marshal.WriteInt32(info, (int)protection);
                advApi32.ChangeServiceConfig2(service, ServiceConfig2InfoLevel.SERVICE_CONFIG_LAUNCH_PROTECTED, info);
                // True here means only that the call did not throw; false comes only from an
                // exception, which is logged.
                return true;
            }
            catch (Exception ex)
            {
                log.Warn($"Could not set launch protection {protection}", ex);
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }

        /// <summary>
        /// The service restarts itself after a failure: its failure actions are set.
        /// </summary>
        public bool VerifyServiceRecoveryOptions()
        {
            advApi32.QueryServiceConfig2(service, ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, out var buffer);
            try
            {
                // SERVICE_FAILURE_ACTIONS: dwResetPeriod, lpRebootMsg, lpCommand, cActions, lpsaActions.
                var actions = Marshal.ReadInt32(buffer, sizeof(int) + 2 * IntPtr.Size);
                // A count of zero means no failure actions are configured, so the check fails.
                return actions > 0;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

#pragma warning disable CA1416
        public ServiceControllerStatus GetStatus(string serviceName)
        {
            // Status is read once from a new controller opened by name, separate from the handles
            // held by Open.
            using (var controller = new ServiceController(serviceName))
            {
                return controller.Status;
            }
        }

        public void Start(string serviceName, TimeSpan timeout)
        {
            using (var controller = new ServiceController(serviceName))
            {
                controller.Start();
                // Exceptions from Start, or from WaitForStatus when Running is not reached within
                // the timeout, are not caught here and reach the caller.
                controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }
#pragma warning restore CA1416

        private void Close()
        {
            if (service != IntPtr.Zero)
            {
                advApi32.CloseServiceHandle(service);
                service = IntPtr.Zero;
            }
            if (manager != IntPtr.Zero)
            {
                advApi32.CloseServiceHandle(manager);
                manager = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// Each Create returns a new manager with no open handles, so the caller must call Open before
    /// the handle-based members and dispose it afterwards.
    /// </summary>
    internal class ServiceProtectionManagerFactory : IServiceProtectionManagerFactory
    {
        public IServiceProtectionManager Create(IAdvapi32 advApi32, IServiceControllerWrapper serviceControllerWrapper)
        {
            return new ServiceProtectionManager(advApi32, serviceControllerWrapper);
        }
    }
}
