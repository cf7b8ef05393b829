namespace BribeTro
{
    /// <summary>
    /// Enumeration of client event types that trigger a Nebula.
    /// </summary>
    public enum ResultType
    {
        /// <summary>
        /// Members after the first count up from zero; inserting one shifts every later value.
        /// </summary>
        UNKNOWN_RESULT_TYPE = 0,
        ASSET_INFORMATION,
        AGENT_INFORMATION,
        THREAT_SCAN_RESULT,
        QUARANTINE_RESTORE,
        QUARANTINE_DELETE,
        QUARANTINE_LIST,
        BOOMERANG_EVENT,
        RTP_STREAM_EVENT,
        BFP_LIST,
        BFP_IP_BLOCKED,
        BFP_IP_UNBLOCKED,
        BFP_RULE_ADDED,
        BFP_RULE_DELETED,
        BFP_IP_ATTEMPT,
        DEVICE_CONTROL_EVENT,
        APP_BLOCK_EVENT,
        OS_QUERY_RESULT,
        FIREWALL_ACTIVITY_EVENT,
        EVENTLOG_UPLOAD,
        PORT_AVAILABILITY_RESULT,
        // Names the engine posts under; numbers after PORT_AVAILABILITY_RESULT, below the
        // engine's extended types (101 on).
        DaBoomerang = 21,
        EmailRequest = 22,
        BoomerangCommandSubmitted = 23,
        MachineRebootPostponed = 24,
        /// <summary>
        /// Set to 500 explicitly, so it stays fixed even if the members above change.
        /// </summary>
        EDR_REMEDIATION_NOT_FOUND = 500 // EDR LiveResponse
    }
}
