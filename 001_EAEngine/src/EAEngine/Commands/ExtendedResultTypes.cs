/*
 * Numeric result codes starting at 101. Each member has an explicit value, so every name keeps a
 * fixed number.
 */
namespace EAEngine.Commands
{
    
	/// <summary>
	/// The extended list of command types.
	/// </summary>
	public enum ExtendedResultTypes
	{
		DiagResult = 101,
        DiagStatus = 102,
        ScanStatus = 103,
        AgentData = 104,
        VersionData = 105,
        /// <summary>
        /// Values jump from 105 to 110 and from 112 to 115, so the skipped numbers cast to no named
        /// member.
        /// </summary>
        ConnectionData = 110,
        ConnectionStatus = 111,
        PendingSoftwareUpdateStatus = 112,
        ScheduleUserJobResult = 115,
        UpdateSettingsResult = 116,
        GetMachineIdsResult = 117,
        HealthCheckResult = 118,
        VerifyAccountTokenResult = 119,
        ChangeAccountTokenResult = 120,
        GetEndpointConfigurationResult = 121,
        CheckScanRights = 122, 
        ResetNebulaMachineId = 123,
        VerifyUninstallPassword = 124
    }
}
