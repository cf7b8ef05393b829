/*
 * Runs the agent service: OnStart creates the EngineController, checks the critical assemblies'
 * signatures, configures the engine with the command line and the controller's folders, and waits
 * up to two minutes for it to initialize. Stop, shutdown, session and power events are then handed
 * to the controller or its engine, each guarded so an engine failure is logged instead of leaving
 * the service callback. InternalOnlyStop ends the service from inside: on Unix by signalling its
 * own process once it catches SIGTERM, elsewhere through Stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using EACommon.Utils;
using EAControllerDomain;
using log4net;

namespace IxleRel
{
    /// <summary>
    /// The agent service: starts the engine through the EngineController and passes the service
    /// events on to it.
    /// </summary>
    class EAService : ServiceBase, ISupportInternalStop
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(EAService));
        /// <summary>
        /// 120000 ms, two minutes, bounds both the initialization wait and the stop wait.
        /// </summary>
        private const int EngineWaitMilliseconds = 120000;
        /// <summary>
        /// Signal number 15; in the SigCgt mask it is bit 14.
        /// </summary>
        private const int SIGTERM = 15;
        private EngineController controller;

        public EAService()
        {
            // The service name is read from the installer so it matches the name the service was
            // installed under; the installer is disposed at once.
            using (ProjectInstaller installer = new ProjectInstaller())
            {
                ServiceName = installer.ServiceName;
            }
            // These flags make ServiceBase call OnShutdown, OnSessionChange and OnPowerEvent.
            CanShutdown = true;
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            log.Info("Service starting");
            // Created before the try, so OnStop can still call Shutdown on it when the engine
            // fails to start.
            controller = new EngineController(this);
            try
            {
                EngineController.VerifyCriticalAssemblySigning();
                IEAEngineControllerV8 engine = controller.Engine;
                engine.Configure(controller, new CmdLineParser(args), controller.DataFolder, controller.RootFolder);
                using (ITaskWaitable init = engine.InitializeAsync(controller))
                {
                    // A timeout is only logged: OnStart returns and the engine goes on
                    // initializing.
                    if (!init.Wait(EngineWaitMilliseconds))
                    {
                        log.Warn("The engine is still initializing");
                    }
                }
                log.Info("Service started");
            }
            catch (Exception e)
            {
                // The service stays up without an engine, so it can still be stopped and updated.
                log.Error("Could not start the engine", e);
            }
        }

        protected override void OnStop()
        {
            log.Info("Service stopping");
            try
            {
                // An engine that never loaded is not touched; the stop wait's result is ignored,
                // and Shutdown runs even if stopping threw.
                if (controller.IsEngineLoaded)
                {
                    using (ITaskWaitable stop = controller.Engine.StopAsync())
                    {
                        stop.Wait(EngineWaitMilliseconds);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Could not stop the engine", e);
            }
            controller.Shutdown();
            log.Info("Service stopped");
        }

        protected override void OnShutdown()
        {
            try
            {
                controller.Engine.OnShutdown();
            }
            catch (Exception e)
            {
                log.Error("Could not pass the shutdown on to the engine", e);
            }
        }

        /// <summary>
        /// Only engines that implement the session-change interface get the event; for others the
        /// as-cast yields null and nothing is called.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                (controller.Engine as IEAEngineHandlesSessionChangesV2)?.OnSessionChanged(this,
                    new SessionChangeDetails { Reason = changeDescription.Reason, SessionId = changeDescription.SessionId });
            }
            catch (Exception e)
            {
                log.Error("Could not pass the session change on to the engine", e);
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Only a resume reaches the controller; true is returned for every power event.
            if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                controller.Resume();
            }
            return true;
        }

        /// <summary>
        /// Under mono-service Stop() only runs OnStop and leaves the process and its lock file;
        /// mono-service ends the service on SIGTERM. It catches SIGTERM only once OnStart has
        /// returned: a SIGTERM before that ends the process without OnStop and leaves the lock file,
        /// so the signal is sent once the process catches it.
        /// </summary>
        public void InternalOnlyStop()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // A background thread, so InternalOnlyStop returns at once and the thread does not
                // hold the process open.
                new Thread(() =>
                {
                    SpinWait.SpinUntil(() =>
                    {
                        Thread.Sleep(100);
                        // SigCgt is a hex mask of the signals the process catches, bit n-1 for
                        // signal n; for SIGTERM the test is mask & 0x4000, so "0000000000004000"
                        // passes.
                        return File.ReadLines("/proc/self/status").Where(l => l.StartsWith("SigCgt:"))
                            .Any(l => (Convert.ToUInt64(l.Substring(7).Trim(), 16) & (1UL << (SIGTERM - 1))) != 0);
                    });
                    // Sent only once the mask shows SIGTERM caught, so mono-service runs OnStop
                    // and removes its lock file.
                    kill(Process.GetCurrentProcess().Id, SIGTERM);
                }) { IsBackground = true }.Start();
            }
            else
            {
                // Elsewhere ServiceBase.Stop ends the service.
                Stop();
            }
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int sig);
    }
}
