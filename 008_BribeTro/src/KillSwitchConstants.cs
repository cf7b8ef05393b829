/*
 * Shared names for two named events in the Windows Global namespace, which makes them visible
 * across sessions, plus the broadcast window-handle value.
 */
namespace BribeTro
{
    public class KillSwitchConstants
    {
        public const int HWND_BROADCAST = 0xffff;

        public const string ActivateEventNamePrefix = "Global\\EventDraberiaCalneLioEAEAUserAgentArmKillSwitch";
        public const string TriggerEventNamePrefix = "Global\\EventDraberiaCalneLioEAEAUserAgentTriggerKillSwitch";
    }
}
