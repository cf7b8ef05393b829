/*
 * Central list of the string keys that name persisted agent settings. They cover machine and
 * directory identifiers, access and refresh tokens with their expiry, policy and exclusion tags,
 * update, retry and download state, and plugin and channel selections. Because the members are
 * const, every assembly that uses one embeds the string itself, so changing a value means
 * rebuilding each user.
 */
namespace EAEngine.Configuration
{
	/// <summary>
	/// A stored entry is identified by the string value, not by the constant's name. Some values
	/// differ from their names in case, so renaming a constant is harmless, but editing a value
	/// leaves data saved earlier under the old key.
	/// </summary>
	public static class EASettingsKeys
    {
        public const string NebulaMachineId = "NebulaMachineId";
        public const string MachineId = "MachineId";
        public const string ADGuid = "ADGuid";
		public const string ADSid = "ADSid";
		/// <summary>
		/// PolicyETag and BackupPolicyETag are separate strings, so each tag is stored under its
		/// own entry and one can be cleared without touching the other.
		/// </summary>
		public const string PolicyETag = "PolicyETag";
        public const string BackupPolicyETag = "BackupPolicyETag";
        /// <summary>
        /// Jwt and JwtRefresh each pair with an Expires key; add or rename all four together so
        /// every token keeps its expiry entry.
        /// </summary>
        public const string Jwt = "Jwt";
        public const string JwtExpires = "JwtExpires";
        public const string JwtRefresh = "JwtRefresh";
        public const string JwtRefreshExpires = "JwtRefreshExpires";
        /// <summary>
        /// The value "PullCAB" ends in capitals while the constant is PullCab; lookups use the
        /// value.
        /// </summary>
        public const string PullCab = "PullCAB";
        public const string PullPlugins = "PullPlugins";
        public const string PluginsFallbackEngineVersion = "PluginsFallbackEngineVersion";
        public const string AgentInfo = "AgentInfo";
        public const string Schedules = "Schedules";
        public const string ExclusionsEtag = "ExclusionsEtag";
        public const string Exclusions = "Exclusions";
        public const string LicenseKey = "LicenseKey";
        public const string RetryThreshold = "RetryThreshold";
        public const string LastRetryTime = "LastRetryTime";
        public const string EngineUpdatingVersion = "EngineUpdatingVersion";
        public const string ServiceUpdatingVersion = "ServiceUpdatingVersion";
        public const string DownloadTimeoutInMinutes = "DownloadTimeoutInMinutes";
        public const string AccountId = "AccountId";
        public const string PolicyId = "PolicyId";
        public const string GroupId = "GroupId";
        public const string RequestedGroupId = "RequestedGroupId";
        public const string ScheduleMisfireThreshold = "ScheduleMisfireThreshold";
        public const string LastUser = "LastUser";
        public const string ForceUninstall = "ForceUninstall";
        public const string PostRetryOverride = "PostRetryOverride";
        public const string UnregisterOnStop = "UnregisterOnStop";
        public const string FailedPackages = "FailedPackages";
        public const string FallbackPackages = "FallbackPackages";
        /// <summary>
        /// The prefix of the value is upper-case while the constant's is mixed case; the value is
        /// what stores and reads use.
        /// </summary>
        public const string SolsalixPlugin_InstallInProgressData = "SOLSALIXPlugin_InstallInProgressData";
        public const string InitialScanDate = "InitialScanDate";
        public const string AssetRebootReasonsFirstSeen = "AssetRebootReasonsFirstSeen";
        public const string AssetRebootRequiredEventLastSeen = "AssetRebootRequiredEventLastSeen";
        public const string RuntimeIntegrity = "RuntimeIntegrity";
        public const string MB3PluginSiriusChannel = "MB3PluginSiriusChannel";
        public const string SiriusRing = "SiriusRing";
        public const string NCEPSiriusRing = "NCEPSiriusRing";
    }
}
