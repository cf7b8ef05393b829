/*
 * Keeps the last policy's pause date and compares it with the current UTC time on every read of
 * PauseUpdates, so a pause ends by itself once the date passes.
 */
using System;
using EAEngine.Policies;
using log4net;

namespace EAEngine.SoftwareUpdates
{
    /// <summary>
    /// Software updates are paused while the policy's pause_until lies ahead.
    /// </summary>
    internal class SoftwareUpdateControl : ISoftwareUpdateControl
    {
        private static readonly ILog log = LogManager.GetLogger("SoftwareUpdateControl");
        private DateTime? pauseUntil;

        /// <summary>
        /// ToUniversalTime leaves a UTC value as it is and treats a local or unspecified one as
        /// local time.
        /// </summary>
        public bool PauseUpdates => pauseUntil.HasValue && DateTime.UtcNow < pauseUntil.Value.ToUniversalTime();

        public void ProcessPolicySettings(EAPolicy policy)
        {
            // A null policy or a policy with no updates section clears any earlier pause.
            pauseUntil = policy?.updates?.PauseUntil;
            if (PauseUpdates)
            {
                log.Info($"Software updates are paused until {pauseUntil:o}");
            }
        }
    }
}
