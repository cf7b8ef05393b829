using System;

namespace BribeTro
{
    /// <summary>
    /// This interface is used by the EA service when actually initiating a reboot vs.
    /// prompting the user for a reboot when machine.reboot command is processed.
    /// If a plugin that implements IRebootReasons indicates that it still needs a
    /// reboot, the reboot operation will be prompted even if using the --force switch
    /// on the machine.reboot command line.
    /// </summary>
    public interface IRebootReasons
    {
        /// <summary>
        /// NoReboot (zero) means no reason; any set bit keeps the reboot prompted even under
        /// --force.
        /// </summary>
        RebootReasons GetRebootReasons();
    }

    /// <summary>
    /// This enum should contain all the possible reasons to reboot. 
    /// </summary>
    [Flags]
    public enum RebootReasons : UInt64
    {
        /// <summary>
        /// Flags are combined with bitwise OR, e.g. SoftwareInstall | AssetPatch gives 2 | 32 = 34.
        /// </summary>
        NoReboot                = 0,
        DOR                     = (1 << 0),
        SoftwareInstall         = (1 << 1),
        SoftwareUpdate          = (1 << 2),
        /// <summary>
        /// Bit 3 is not assigned here, so the value 8 matches no named reason.
        /// </summary>
        AssetSoftwareUpdate     = (1 << 4),
        AssetPatch              = (1 << 5),
        SystemUpdate            = (1 << 6),
        BIOSRestart             = (1 << 7),
        /// <summary>
        /// Unknown sets the top four bits of the 64-bit value, so it never overlaps the low
        /// single-bit reasons.
        /// </summary>
        Unknown                 = 0xF000000000000000
    }
}
