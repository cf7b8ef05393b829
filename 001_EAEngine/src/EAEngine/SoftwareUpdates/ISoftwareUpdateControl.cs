/*
 * Contract that takes policy settings from an EAPolicy and exposes whether updates are paused.
 */
namespace EAEngine.SoftwareUpdates
{
    internal interface ISoftwareUpdateControl
    {
        bool PauseUpdates { get; }
        void ProcessPolicySettings(EAPolicy policy);
    }
}
