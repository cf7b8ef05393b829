namespace EACommon.Utils
{
    /// <summary>
    /// Purpose of this static class is to maintain the constants of application settings
    /// The constants are hard coded at the domain level an it is not exposed through Configuration.
    /// </summary>
    public static class EASettingsKeys
    {
        /// <summary>
        /// This constant is to hold the setting name by which the Machine Id is stored in the codebase.
        /// </summary>
        public const string NebulaMachineId = "NebulaMachineId";

        /// <summary>
        /// These values are the stored setting names. Renaming a value loses access to settings
        /// already saved under the old name.
        /// </summary>
        public const string MachineId = "MachineId";

        /// <summary>
        /// This constant is to hold the setting name by which AD machine Guid is stored in the codebase.
        /// </summary>
        public const string ADGuid = "ADGuid";

        /// <summary>
        /// This constant is to hold the setting name by which sid of the domain user for which the agent is installed.
        /// </summary>
        public const string ADSid = "ADSid";

        /// <summary>
        /// TThis constant is used to ETag returned from Apollo
        /// </summary>
        public const string PolicyETag = "PolicyETag";

        public const string Jwt = "Jwt";

        public const string JwtExpires = "JwtExpires";

        public const string JwtRefresh = "JwtRefresh";

        public const string JwtRefreshExpires = "JwtRefreshExpires";

        /// <summary>
        /// This constant is to hold the information if the last cab files have been pulled or not
        /// </summary>
        public const string PullCab = "PullCAB";

        /// <summary>
        /// This constant is to hold the info about agent.
        /// This includes the version of Encryption module or any version support as the system evolves
        /// </summary>
        public const string AgentInfo = "AgentInfo";

        /// <summary>
        /// This constant is to hold the setting of schedules json received from nebula
        /// </summary>
        public const string Schedules = "Schedules";
        /// <summary>
        /// This constant is to hold the setting of Etag of exclusions received from nebula
        /// </summary>
        public const string ExclusionsEtag = "ExclusionsEtag";
        /// <summary>
        /// This constant is to hold the setting of exclusions received from nebula
        /// </summary>
        public const string Exclusions = "Exclusions";

        public const string LicenseKey = "LicenseKey";
        /// <summary>
        /// This constant is to hold the setting of retry state threshold
        /// </summary>
        public const string RetryThreshold = "RetryThreshold";
        /// <summary>
        /// This constant is to hold the setting of last retry time
        /// </summary>
        public const string LastRetryTime = "LastRetryTime";

        /// <summary>
        /// Stored with ServiceUpdatingVersion. Keep the names stable so settings already saved can
        /// still be found.
        /// </summary>
        public const string EngineUpdatingVersion = "EngineUpdatingVersion";

        public const string ServiceUpdatingVersion = "ServiceUpdatingVersion";

        public const string DownloadTimeoutInMinutes = "DownloadTimeoutInMinutes";

        public const string AccountId = "AccountId";

        public const string PolicyId = "PolicyId";

        public const string GroupId = "GroupId";

        public const string RequestedGroupId = "RequestedGroupId";
    }
}
