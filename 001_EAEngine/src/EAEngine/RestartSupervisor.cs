using EAControllerDomain;
using EAEngine.Configuration;
using EAEngine.Policies;
using log4net;
using BribeTro;
using System;
using EAEngine;


namespace EAEngine
{
    /// <summary>
    /// Decides between a service restart and a machine reboot, using a restart counter kept in
    /// safeSettings rather than in a field.
    /// </summary>
    internal class RestartSupervisor : IRestartSupervisor {
        public bool RebootRequired { get; private set; }
        public bool RebootPending { get; private set; }
        public RebootSettings RebootSettings { get; set; } = new RebootSettings();

        internal RestartSupervisor(IEAEngine engine, IEAHost host, IEASafeSettings safeSettings, IRebooter rebooter) {
            this.engine = engine;
            this.host = host;
            this.safeSettings = safeSettings;
            this.rebooter = rebooter;
        }

        /// <summary>
        /// The number of restarts that have happened since the last reset.
        /// </summary>
        /// <remarks>
        /// Counts restarts, and signals to the engine that it might need to take steps to change its behavior to make
        /// larger changes.
        /// </remarks>
        public int RestartCount {
            get {
                // A missing setting counts as zero restarts.
                var result = safeSettings.GetIntegerSetting(RestartKey) ?? 0;
                log.Debug($"Restart Count {result}");
                return result;
            }
            private set {
                log.Debug($"Setting Restart Count {value}");
                safeSettings.SaveIntegerSetting(RestartKey, value);
            }
        }

        public void Reset() {
            log.Debug("Resetting the RestartSupervisor");
            RestartCount = 0;
        }

        /// <summary>
        /// Calls for restart if RestartCount is less than or equal to restart max.
        /// Otherwise, reboot is called.  Reboot may be suppressed by settings.
        /// If a reboot is required, no action is taken.
        /// </summary>
        /// <returns>True if the engine believes it is being restarted as requested.
        /// False if the engine believes the restart will not happen.</returns>
        public bool RequestARestart(string requestMessage, bool suppressRestartCounter = false) {
            // Once a reboot is required or pending, nothing is counted or requested, and the
            // caller is still told the request succeeded.
            if (RebootRequired || RebootPending) {
                log.Info($"Request a Restart but Reboot is Required ({RebootRequired}) or Pending ({RebootPending}) - {requestMessage}");
                return true;
            }
            // With the counter suppressed, the stored count is still compared with RestartMax, so
            // a count already above it leads to a reboot.
            if (!suppressRestartCounter) {
                RestartCount++;
            }
            // With RestartMax 2, the first and second counted requests restart the service and the
            // third asks for a reboot.
            if (RestartCount <= RestartMax) {
                return RequestRestart(requestMessage);
            }
            return RequestReboot(requestMessage);
        }

        private bool RequestReboot(string requestMessage) {
            bool result = false;

            // A null NoReboot is treated as true, so a reboot happens only when policy explicitly
            // sets it to false.
            if (RebootSettings.NoReboot.GetValueOrDefault(true)) {
                log.Info($"Reboot required. Policy indicates to not reboot");
                RebootRequired = true;
                // The count is zeroed on every reboot path so that counting starts again
                // afterwards.
                RestartCount = 0;
                rebooter.PostRebootRequiredEventWithoutRebooting(engine, RebootReasons.SystemUpdate);
            } else {
                try {
                    log.Info("Reboot required instead of a restart. Calling for a reboot. Reason: " + requestMessage);
                    const string rebootMessage = "Your computer must be restarted to do a software update.";
                    // Pending is set before calling the rebooter, and the failure path below
                    // clears it again.
                    RebootPending = true;
                    RestartCount = 0;
                    rebooter.Reboot(engine, "Endpoint Agent", rebootMessage
                        , RebootSettings.AllowPostponeReboot
                        , RebootSettings.RebootDelayRRule
                        , new CommandContext()
                        , RebootReasons.SystemUpdate);
                    result = true;
                } catch (Exception exception) {
                    log.Info("Reboot required but exception occurred calling for reboot.", exception);
                    RebootPending = false;
                    RebootRequired = true;
                    RestartCount = 0;
                    rebooter.PostRebootRequiredEventWithoutRebooting(engine, RebootReasons.SystemUpdate);
                }
            }
            return result;
        }

        private bool RequestRestart(string requestMessage) {
            bool result = false;
            try {
                log.Info($"Requesting a restart of service, {RestartCount}");
                // Returns true only if the host call does not throw; an exception is logged and
                // becomes false.
                host.RequestHostRestart(requestMessage);
                result = true;
            } catch (Exception exception) {
                log.Error("Restarting the service failed", exception);
            }
            return result;
        }

        internal const string RestartKey = "RestartCount";
        internal const int RestartMax = 2;
        static readonly ILog log = LogManager.GetLogger("RestartSupervisor");
        readonly IEAHost host;
        readonly IEAEngine engine;
        readonly IEASafeSettings safeSettings;
        readonly IRebooter rebooter;
    }
}
