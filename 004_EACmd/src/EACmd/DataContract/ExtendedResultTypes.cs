/*
 * Numeric result kinds beyond the base ResultType. Commands compare incoming result types against
 * these values, so renumbering one changes which messages match. There are gaps at 106–109,
 * 113–114 and 121.
 */
namespace EACmd.DataContract
{
    public enum ExtendedResultTypes
    {
        DiagResult = 101,
        DiagStatus = 102,
        ScanStatus = 103,
        AgentData = 104,
        VersionData = 105,
        ConnectionData = 110,
        ConnectionStatus = 111,
        PendingSoftwareUpdateStatus = 112,
        ScheduleUserJobResult = 115,
        UpdateSettingsResult = 116,
        GetMachineIdsResult = 117,
        HealthCheckResult = 118,
        VerifyAccountTokenResult = 119,
        ChangeAccountTokenResult = 120,
        CheckScanRights = 122,
        ResetNebulaMachineId = 123,
        VerifyUninstallPasswordResult = 124
    }
}
