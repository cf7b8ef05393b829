/*
 * Controls one Windows service, named at construction: it checks that the service exists, reads
 * its status, starts and stops it, waits for a status, and writes its failure actions through the
 * native Service Control Manager API. Each query takes a fresh snapshot from
 * ServiceController.GetServices and picks the entry whose ServiceName matches. GetService and
 * WaitForServiceStatus are shared by the status properties and the wait methods. StartService and
 * StopService send the request and, when asked, poll through WaitForServiceStatus in one-second
 * slices. SetFailureActions opens a manager handle and then a service handle, marshals the actions
 * into unmanaged memory, applies them, and frees everything in a finally block.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.ServiceProcess;
using EAEngine.Native.Advapi32;
using NativeMethods = EAEngine.Native.Advapi32.Advapi32Imports;

namespace EAEngine.Monitor
{
    /// <summary>
    /// Every member works on the single service name held in _serviceName; the protected
    /// constructor leaves that name null.
    /// </summary>
    class SCM: IControlServices
    {
        /// <summary>
        /// Default limit, in one-second wait slices, for WaitForServiceStop.
        /// </summary>
        public const int MaxWaitTime = 180;
        /// <summary>
        /// Default limit, in one-second wait slices, for WaitForServiceStart; StartService also
        /// uses it for any positive wait request.
        /// </summary>
        public const int MaxStartWaitTime = 60;

        static readonly ILog _log = LogManager.GetLogger("SCM");
        private string _serviceName;

        protected SCM()
        {
        }

        public SCM(string serviceName)
        {
            _serviceName = serviceName;
        }

        /// <summary>
        /// Case-sensitive ordinal match by default; passing false matches "MySvc" against "mysvc".
        /// The using block disposes the matched controller, and a null match is allowed there.
        /// </summary>
        public bool ServiceExists(bool sensitiveCaseCompare = true)
        {
            ServiceController[] services = ServiceController.GetServices();
            using(var svc = services.FirstOrDefault(s => s.ServiceName.Equals(_serviceName, sensitiveCaseCompare ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)))
            {
                return svc != null;
            }
        }

        /// <summary>
        /// Any status other than Stopped counts as running, so StartPending, StopPending and Paused
        /// all return true. A missing service logs an error and returns false.
        /// </summary>
        public bool IsServiceRunning
        {
            get
            {
                bool result = false;
                
                ServiceController controller = GetService(_serviceName);
                if (controller == null)
                {
                    _log.Error(@"IsServiceRunning -- Service " + _serviceName + " not found."); 
                    return false;
                }

                using (controller)
                {
                    result = (controller.Status != ServiceControllerStatus.Stopped);
                }

                return result;
            }
        }
        /// <summary>
        /// Only the exact Stopped status returns true, so StopPending gives false here and also
        /// false from IsServiceRunning's opposite case. A missing service returns false.
        /// </summary>
        public bool IsServiceStopped
        {
            get
            {
                bool result = false;

                ServiceController controller = GetService(_serviceName);
                if (controller == null)
                {
                    _log.Error(@"IsServiceStopped -- Service " + _serviceName + " not found.");
                    return false;
                }

                using (controller)
                {
                    result = controller.Status == ServiceControllerStatus.Stopped;
                }

                return result;
            }
        }

        /// <summary>
        /// Start is sent only when the service is found and fully Stopped; in any other state the
        /// method returns false without acting. The name match here is case-sensitive.
        /// </summary>
        public bool StartService(int maxWaitSeconds = 0)
        {
            bool result = false;
            ServiceController[] services = ServiceController.GetServices();
            using (var svc = services.FirstOrDefault(s => s.ServiceName == _serviceName))
            {
                if ((svc != null)&&(svc.Status == ServiceControllerStatus.Stopped))
                {
                    svc.Start();

                    // A positive maxWaitSeconds only turns waiting on; the wait length is
                    // MaxStartWaitTime (60 slices), whatever value was passed. With 0, success
                    // means only that Start did not throw.
                    if (maxWaitSeconds > 0)
                    {
                        result = WaitForServiceStart(MaxStartWaitTime);
                    }
                    else
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when a stop was requested (or was already pending) and, if maxWaitSeconds
        /// is positive, the service reached Stopped within that many one-second slices. A missing
        /// service, or any status other than Running or StopPending, gives false.
        /// </summary>
        public bool StopService(int maxWaitSeconds = 0)
        {
            bool result = false;
            ServiceController[] services = ServiceController.GetServices();
            using (var svc = services.FirstOrDefault(s => s.ServiceName == _serviceName))
            {
                if (svc != null)
                {
                    if (svc.Status == ServiceControllerStatus.Running)
                    {
                        try
                        {
                            _log.Debug("Stopping service: " + _serviceName);
                            svc.Stop();
                            if (maxWaitSeconds > 0)
                            {
                                _log.Debug($"Waiting up to {maxWaitSeconds} seconds for {_serviceName} to stop");
                                if (WaitForServiceStop(maxWaitSeconds))
                                {
                                    result = true;
                                    _log.Debug("Service " + _serviceName + " stopped");
                                }
                                else
                                {
                                    _log.Debug($"Service {_serviceName} did not stop by {maxWaitSeconds} seconds");
                                }
                            }
                            else
                            {
                                result = true;
                            }
                        }
                        catch (Exception eStop)
                        {
                            _log.Error("Error attempting to stop the service: " + eStop.Message);
                        }
                    }
                    else if (svc.Status == ServiceControllerStatus.StopPending)
                    {
                        // A pending stop is treated like a fresh request: no new Stop call, only
                        // the same optional wait.
                        _log.Debug("Service " + _serviceName + " already has a stop pending");
                        if (maxWaitSeconds > 0)
                        {
                            _log.Debug($"Waiting up to {maxWaitSeconds} seconds for {_serviceName} to stop");
                            if (WaitForServiceStop(maxWaitSeconds))
                            {
                                result = true;
                                _log.Debug("Service " + _serviceName + " stopped");
                            }
                            else
                            {
                                _log.Debug($"Service {_serviceName} did not stop by {maxWaitSeconds} seconds");
                            }
                        }
                        else
                        {
                            result = true;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Waits for Running; true once the service reports Running within the limit.
        /// </summary>
        public bool WaitForServiceStart(int maxWaitSeconds = MaxStartWaitTime)
        {
            return WaitForServiceStatus(_serviceName, ServiceControllerStatus.Running, maxWaitSeconds);
        }

        /// <summary>
        /// Waits for Stopped; true once the service reports Stopped within the limit.
        /// </summary>
        public bool WaitForServiceStop(int maxWaitSeconds = MaxWaitTime)
        {
            return WaitForServiceStatus(_serviceName, ServiceControllerStatus.Stopped, maxWaitSeconds);
        }
        
        /// <summary>
        /// Polls in one-second WaitForStatus calls, so attemptsInSeconds is a count of slices: with
        /// 3 the loop runs at most three times, about three seconds, and stops early once the
        /// status matches.
        /// </summary>
        bool WaitForServiceStatus(string serviceName, ServiceControllerStatus statusWait, int attemptsInSeconds)
        {
            ServiceController controller = GetService(serviceName);
            if (controller == null)
            {
                _log.Error(@"WaitForServiceStatus -- Service " + _serviceName + " not found.");
                return false;
            }

            using (controller)
            {
                int maxWaitTime = attemptsInSeconds;
                // A limit of 0 or less skips the loop, and the result is just the current status
                // check.
                while (controller.Status != statusWait && (maxWaitTime>0))
                {
                    maxWaitTime--;
                    try
                    {
                        controller.WaitForStatus(statusWait, TimeSpan.FromSeconds(1));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        ;// do nothing, loop
                    }
                    catch (Exception)
                    {
                        // Any error other than a timeout, such as the service vanishing, ends the
                        // loop at once; the final status comparison still decides the result.
                        maxWaitTime = 0;//kill it, something bad is happening
                    }

                }

                // The result comes from the status after the last wait, so a status reached during
                // the final slice still counts as success.
                return controller.Status==statusWait;
            }
        }

        /// <summary>
        /// Returns the first exact-name match or null; the caller owns the controller and disposes
        /// it.
        /// </summary>
        ServiceController GetService(string serviceName)
        {
            ServiceController[] scServices = ServiceController.GetServices();
            return scServices.FirstOrDefault(s => (s.ServiceName == serviceName));
        }

        /// <summary>
        /// Writes the given actions as the service's failure actions, with a reset period of 0 and
        /// empty reboot message and command. A failure at any step throws Win32Exception, carrying
        /// the last Win32 error code, after the finally block has released what was opened.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        void SetFailureActions(SC_ACTION[] actions)
        {
            IntPtr hService=IntPtr.Zero;
            IntPtr pFailureActions = IntPtr.Zero;
            IntPtr pActions= IntPtr.Zero;

            IntPtr hSCManager = IntPtr.Zero;
            try
            {
                // Connect rights are enough to open a service handle; the change itself is
                // authorised by the rights requested on the service handle.
                hSCManager = NativeMethods.OpenSCManager(
                    null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);

                if (hSCManager == IntPtr.Zero)
                  throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open Service Control Manager.");

                // SERVICE_CHANGE_CONFIG allows ChangeServiceConfig2. SERVICE_START is also
                // requested because restart-type failure actions need it.
                hService = NativeMethods.OpenService(hSCManager, _serviceName,
                  ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);

                if (hService == IntPtr.Zero)
                  throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open the requested Service.");

                //notice we could use many SC_ACTION each one with its times (Restart, then reboot...)
                pActions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SC_ACTION)) * actions.Count());

                for (int i = 0; i < actions.Count(); i++)
                {
                    // Each SC_ACTION is copied into the unmanaged block at offset i times the
                    // struct size; for example, with an 8-byte struct, the third entry starts at
                    // byte 16. The long cast keeps the pointer arithmetic 64-bit.
                    Marshal.StructureToPtr(actions[i], (IntPtr)((long)(IntPtr)pActions + (i * Marshal.SizeOf(typeof(SC_ACTION)))), false);
                }

                SERVICE_FAILURE_ACTIONS fa = new SERVICE_FAILURE_ACTIONS();
                fa.lpRebootMsg = String.Empty;
                fa.lpCommand = String.Empty;
                // dwResetPeriod is in seconds, so the failure count kept by the SCM is not reset
                // after a set time.
                fa.dwResetPeriod = (uint)(0);
                fa.cActions = Convert.ToUInt32(actions.Count());
                fa.lpsaActions = pActions;

                pFailureActions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONS)));
                Marshal.StructureToPtr(fa, pFailureActions, false);

                // ChangeServiceConfig2 returns zero on failure, and the error code must be read
                // from GetLastWin32Error before any other native call.
                int returncode = NativeMethods.ChangeServiceConfig2(hService,ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS,pFailureActions);
                if (returncode == 0)
                {
                  throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to change the Service configuration.");
                }
            }
            finally
            {
                // Each resource is freed only if it was obtained, so cleanup is correct whichever
                // step threw. Memory is freed before handles, and the service handle is closed
                // before the manager handle.
                if (pFailureActions != IntPtr.Zero)
                    Marshal.FreeHGlobal(pFailureActions);
                if(pActions!=IntPtr.Zero)
                    Marshal.FreeHGlobal(pActions);

                if (hService != IntPtr.Zero)
                    NativeMethods.CloseServiceHandle(hService);
                if(hSCManager!=IntPtr.Zero)
                {
                    NativeMethods.CloseServiceHandle(hSCManager);
                    hSCManager = IntPtr.Zero;
                }
            }
        }

    }
}
