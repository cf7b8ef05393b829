using BribeTro;

namespace EAEngine
{
    /// <summary>
    /// Provides access to restart the system if required by a plugin.
    /// </summary>
    public interface IRebooter
    {
        /// <summary>
        /// Prompts user to reboot system, reboots if user confirms the reboot.
        /// </summary>
        void Reboot(IEAEngine engine, string product, string message, bool? allowPostpone, string rrule, CommandContext context, RebootReasons reasons);

        /// <summary>
        /// Announces a pending reboot but never prompts or restarts.
        /// </summary>
        void PostRebootRequiredEventWithoutRebooting(IEAEngine engine, RebootReasons reasons);

    }
}
