/*
 * Starts, stops, restarts and finds the process of one named service, either through the Windows
 * service control manager or, on Unix, through mono-service and its lock file. Each operation
 * first checks IsMonoService and then uses the lock-file path; otherwise it looks the service up
 * by name in ServiceController.GetServices. Stopping moves from ServiceController.Stop to killing
 * processes named ProcessName, and status waits poll for a bounded number of rounds.
 * RestartService stops and then starts unless ProtectedService is set, while
 * RestartProtectedService only waits for a stop made elsewhere and then starts. Process ids come
 * from a native service status query, with a lookup by process name when the service is not
 * registered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace EACmd
{
    using SystemInterface.Diagnostics;

    class SCM : IManageServices
    {
        /// <summary>
        /// Interval to wait for the service to stop or start before trying to restart it
        /// </summary>
        private const int MaxWaitTime = 180; // 3 minutes
        /// <summary>
        /// Number of one-second attempts WaitForServiceStart allows for the service to reach
        /// Running, so about 20 seconds.
        /// </summary>
        private const int MaxStartWaitTime = 20;

        private string ServiceName { get; }
        private string ProcessName { get; }

        /// <summary>
        /// Mono has no service control manager: there mono-service runs the service (README),
        /// which is running while mono-service's lock file exists; the file holds its pid.
        /// </summary>
        private static readonly bool IsMonoService = Environment.OSVersion.Platform == PlatformID.Unix;
        /// <summary>
        /// Temp directory plus ProcessName and ".exe.lock", the same path StartService passes to
        /// mono-service with -l, so a file here means the service is running and its text is the
        /// pid.
        /// </summary>
        private string LockFile => Path.Combine(Path.GetTempPath(), ProcessName + ".exe.lock");

        #region Implementation of IManageServices
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("SCM");
        private bool _protectedService;

        /// <summary>
        /// When true, RestartService neither stops nor starts the service and returns false;
        /// RestartProtectedService does not read it.
        /// </summary>
        public bool ProtectedService
        {
            get { return _protectedService; }
            set { _protectedService = value; }
        }

        public SCM(string serviceName, string processName, bool protectedService)
        {
            ServiceName = serviceName;
            ProcessName = processName;
            ProtectedService = protectedService;
        }

        /// <summary>
        /// Returns true once a start has been requested, not once the service is running;
        /// WaitForServiceStart waits for Running.
        /// </summary>
        public bool StartService()
        {
            bool result = false;
            if (IsMonoService)
            {
                // An existing lock file means mono-service is already running the service, so
                // nothing is launched and false is returned.
                if (File.Exists(LockFile))
                    return false;
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProcessName + ".exe");
                // True only means the mono-service process was launched, not that the service has
                // started.
                return Process.Start("mono-service", $"-l:\"{LockFile}\" -d:\"{AppDomain.CurrentDomain.BaseDirectory}\" \"{exe}\"") != null;
            }
            string innerServiceName = ServiceName;
            ServiceController[] services = ServiceController.GetServices();
            using (ServiceController svc = services.FirstOrDefault(s => s.ServiceName == innerServiceName))
            {
                // Only a Stopped service is started; running, pending or paused states, or no
                // service of that name, return false.
                if ((svc != null) && (svc.Status == ServiceControllerStatus.Stopped))
                {
                    svc.Start();
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// On Mono the name and case flag are ignored and the lock file decides; otherwise names
        /// are compared ordinally, ignoring case when sensitiveCaseCompare is false.
        /// </summary>
        public bool ServiceExists(string serviceName, bool sensitiveCaseCompare = true)
        {
            if (IsMonoService)
                return File.Exists(LockFile);
            ServiceController[] services = ServiceController.GetServices();
            using (ServiceController svc = services.FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, sensitiveCaseCompare ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)))
            {
                return (null != svc);
            }
        }

        public bool ServiceExists()
        {
            return ServiceExists(ServiceName);
        }

        public bool StopService()
        {
            return StopService(this.ServiceName);
        }

        /// <summary>
        /// The stop result and any stop exception do not prevent the start; only the start result
        /// is returned.
        /// </summary>
        public bool RestartService()
        {
            bool result = false;

            //
            // Stop it
            //
            try
            {
                if (!ProtectedService)
                {
                    this.StopService(this.ServiceName);
                }
                else
                {
                    log.Warn("An attempt was made to restart the service when the service is protected");
                    return false;
                }
            }
            catch (Exception ex1)
            {
                log.Info("Error stopping service", ex1);
            }

            //
            // Start it
            //
            try
            {
                result = this.StartService();
            }
            catch (Exception ex1)
            {
                log.Info("Error starting service", ex1);
            }

            return result;
        }

        /// <summary>
        /// Does not stop the service itself: it waits up to MaxWaitTime one-second attempts for it
        /// to stop, then starts it, and returns false on timeout.
        /// </summary>
        public bool RestartProtectedService()
        {
            bool result = false;

            //
            // Wait for the service to first stop
            //
            if (WaitForServiceStatus(ServiceControllerStatus.Stopped, MaxWaitTime))
            {
                //
                // Start it
                //
                try
                {
                    log.Debug("Service Stop detected; now start the Service");
                    result = StartService();
                }
                catch (Exception ex)
                {
                    log.Info("Error stopping service", ex);
                }
            }
            else
                log.Warn("Restart failure: Service stop timeout.");

            return result;
        }

        /// <summary>
        /// Returns true when the service is stopped or no service of that name exists, and false on
        /// timeout or when a process kill throws.
        /// </summary>
        public bool StopService(string serviceName)
        {
            // serviceName is not used on Mono; the lock file of this instance decides which
            // process gets the signal.
            if (IsMonoService)
            {
                // SIGTERM makes mono-service run OnStop and remove its lock file.
                if (File.Exists(LockFile))
                    Process.Start("kill", "-TERM " + File.ReadAllText(LockFile).Trim())?.WaitForExit();
                // If no lock file existed, the wait ends at once and true is returned.
                return WaitForServiceStop(MaxWaitTime);
            }
            ServiceController[] services = ServiceController.GetServices();
            int numretries = 0;
            int waitRounds = 0;
            // A Stop that throws is retried on later rounds, and after enough failures the
            // processes named ProcessName are killed.
            const int maxretries = 2;

            using (var sc = services.FirstOrDefault(s => s.ServiceName == serviceName))
            {
                if (sc != null)
                {
                    //
                    // Wait for the service to start or stop before killing
                    //
                    while (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        //
                        // Stop it
                        //
                        if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.Paused)
                        {
                            try
                            {
                                sc.Stop(); // returns void, if it fails an exception will be thrown
                            }
                            catch (Exception e)
                            {
                                log.Info(
                                    "Error attempting to stop the service: " + e.Message);
                                // Post-increment: failures with numretries 0, 1 and 2 pass, so the
                                // kill happens on the fourth failed Stop and on every failure
                                // after it.
                                if (numretries++ > maxretries)
                                {
                                    log.Info("Passed maximum retries... Killing the process");
                                    int current = Process.GetCurrentProcess().Id;

                                    //
                                    // Kill it
                                    //
                                    Process[] adapterWatchProcesses = Process.GetProcessesByName(this.ProcessName);
                                    // Skips the current process so it never kills itself when it
                                    // shares ProcessName with the service.
                                    foreach (Process process in adapterWatchProcesses.Where(p => p.Id != current))
                                    {
                                        try
                                        {
                                            log.InfoFormat("Attempting to kill process {0}:{1}", process.ProcessName, process.Id);
                                            process.Kill();
                                        }
                                        catch (Exception e1)
                                        {
                                            log.Error("Could not kill the process", e1);
                                            // One kill that throws ends the stop with false, and
                                            // later processes in the list are not tried.
                                            return false;
                                        }
                                    }
                                } //  if (numretries++ > maxretries)
                            } // catch
                        }

                        //
                        // Wait a bit intil service is really stopepd
                        //
                        if (waitRounds++ >= MaxWaitTime * 2)
                        {
                            log.Warn("Timed out waiting for the service to stop");
                            return false;
                        }
                        // Each round sleeps 500 ms and the check above allows MaxWaitTime * 2 =
                        // 360 rounds, so the wait gives up after about 180 s.
                        System.Threading.Thread.Sleep(500);
                        // ServiceController caches Status until Refresh, so without this the loop
                        // would never see the service stop.
                        sc.Refresh(); // refresh status
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Wait for the service to start.
        /// </summary>
        public bool WaitForServiceStart()
        {
            return WaitForServiceStatus(System.ServiceProcess.ServiceControllerStatus.Running, MaxStartWaitTime);
        }

        /// <summary>
        /// Wait for the service to stop.
        /// </summary>
        public bool WaitForServiceStop()
        {
            return WaitForServiceStop(MaxWaitTime);
        }

        /// <summary>
        /// Wait for the service to stop.
        /// </summary>
        public bool WaitForServiceStop(int timeout)
        {
            return WaitForServiceStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
        }

        /// <summary>
        /// Polls up to attemptsInSeconds times, one second each, and returns whether the target
        /// status was reached; on Mono, Running means the lock file exists and Stopped means it
        /// doesn't.
        /// </summary>
        private bool WaitForServiceStatus(System.ServiceProcess.ServiceControllerStatus statusWait,
            int attemptsInSeconds)
        {
            if (IsMonoService)
            {
                var running = statusWait == System.ServiceProcess.ServiceControllerStatus.Running;
                // Example: with 180 attempts and the file still present for Stopped, this sleeps
                // 180 times before the final check decides.
                for (var i = 0; i < attemptsInSeconds && File.Exists(LockFile) != running; i++)
                    System.Threading.Thread.Sleep(1000);
                return File.Exists(LockFile) == running;
            }

            var ctrl = GetService();
            // A missing service gives false even when the wait is for Stopped.
            if (ctrl == null)
            {
                log.Error($"WaitForServiceStatus -- Service not found.");
                return false;
            }

            using (ctrl)
            {
                var attemptsLeft = attemptsInSeconds;
                while ((ctrl.Status != statusWait) && (attemptsLeft > 0))
                {
                    attemptsLeft--;
                    try
                    {
                        // A one-second timeout uses up one attempt; any other exception ends the
                        // loop, and the current status then decides the result.
                        ctrl.WaitForStatus(statusWait, TimeSpan.FromSeconds(1));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }
                    catch (Exception)
                    {
                        attemptsLeft = 0;
                    }
                }

                return ctrl.Status == statusWait;
            }
        }

        /// <summary>
        /// The caller owns the returned controller; WaitForServiceStatus disposes it through using.
        /// </summary>
        private ServiceController GetService()
        {
            return ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName == this.ServiceName);
        }

        /// <summary>
        /// Returns null when no process id is found; otherwise wraps the Process so it can be used
        /// through IProcess.
        /// </summary>
        public IProcess GetServiceProcess()
        {
            var id = GetServiceProcessId();
            if (-1 != id)
            {
                var p = Process.GetProcessById(id);
                global::SystemWrapper.Diagnostics.ProcessWrap process = new global::SystemWrapper.Diagnostics.ProcessWrap(p);
                return process;
            }

            return null;
        }

        /// <summary>
        /// Returns -1 when no process is found or the service is stopped.
        /// </summary>
        private int GetServiceProcessId()
        {
            if (IsMonoService)
                return File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out var pid) ? pid : -1;

            ServiceController s = GetService();

            if (s != null)
            {
                IntPtr buf = IntPtr.Zero;
                try
                {
                    uint bytesNeeded;

                    // This call passes no buffer and size 0 only to learn bytesNeeded; its return
                    // value is not used, and the last Win32 error decides what follows.
                    NativeMethods.QueryServiceStatusEx(
                        s.ServiceHandle,
                        0,
                        buf,
                        0,
                        out bytesNeeded);

                    var err = Marshal.GetLastWin32Error();
                    // Only this error leads to allocating bytesNeeded bytes and querying again;
                    // any other error, or a failed second call, falls through to the -1 at the
                    // end.
                    if (err == 122)
                    {
                        buf = Marshal.AllocHGlobal((int) bytesNeeded);
                        if (NativeMethods.QueryServiceStatusEx(
                            s.ServiceHandle,
                            0,
                            buf,
                            bytesNeeded,
                            out bytesNeeded))
                        {
                            SERVICE_STATUS_PROCESS ssp = new SERVICE_STATUS_PROCESS();
                            Marshal.PtrToStructure(buf, ssp);
                            // A service in the stopped state gives -1 rather than its reported
                            // process id.
                            if (ssp.dwCurrentState != (uint) NativeMethods.ServiceState.SERVICE_STOPPED)
                            {
                                log.Debug($"Found service {ServiceName} process id {(int) ssp.dwProcessId} using service controller");
                                return (int) ssp.dwProcessId;
                            }
                            else
                            {
                                log.Debug($"Found service {ServiceName} is not running");
                                return -1;
                            }
                        }
                    }
                }
                finally
                {
                    // Frees the buffer on every path, including the early returns above.
                    if (buf != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(buf);
                    }
                }
            }
            else
            {
                // The service is not registered, so the search falls back to processes named
                // ProcessName.
                Process current = Process.GetCurrentProcess();
                Process[] adapterWatchProcesses = Process.GetProcessesByName(this.ProcessName);
                if (adapterWatchProcesses.Any())
                {
                    // When this program has that same name, its own process is skipped; for
                    // example, if only the current process matches, nothing is found and -1
                    // follows.
                    var process = current.ProcessName != ProcessName
                        ? adapterWatchProcesses.First()
                        : adapterWatchProcesses.Where(p => p.Id != current.Id).FirstOrDefault();

                    if (null != process)
                    {
                        log.Debug($"Found service {ServiceName} process id {process.Id} using process name");
                        return process.Id;
                    }
                }
            }

            log.Debug($"Did not find a process id for service {ServiceName}" );
            return -1;
        }
        #endregion
    }
}
