/*
 * Holds command name strings for tray and service requests, plus a data-contract enum of tray
 * status messages.
 */
using System.Runtime.Serialization;

namespace BribeTro
{
    public static class TrayCommands
    {
        /// <summary>
        /// Every name is lowercase and dot-separated, which matches the lowercase form that
        /// ScheduleableSubscriptions expects.
        /// </summary>
        public const string RebootPostponeResponseCommand = "command.tray.postponerebootresponse";
        public const string ScanCommand = "command.threat.scan";
        public const string CancelCommand = "command.cancel";
        public const string RebootCommand = "command.tray.reboot";
        public const string DiagCommand = "command.service.diag";
        public const string StopCommand = "command.service.stop";
        public const string SetLoggingLevelCommand = "command.logging.level.set";
        public const string ServiceControlStartCommand = "command.service_control.start";
        public const string ServiceControlStopCommand = "command.service_control.stop";
    }

    // This should really be a flags type enum
    [DataContract]
    public enum TrayStatusEnum
    {
        /// <summary>
        /// Serialized by name through EnumMember, and the value 0 is the default message.
        /// </summary>
        [EnumMember]
        DefaultMsg = 0,
        [EnumMember]
        ScanNeverBeenRun = 1,
        [EnumMember]
        ScanInProgress = 2
    }
}
