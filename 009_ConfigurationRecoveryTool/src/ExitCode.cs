namespace ConfigurationRecoveryTool
{
    /// <summary>
    /// Process exit codes returned by Main; values follow the Windows system error codes of the
    /// same names.
    /// </summary>
    public class ExitCode
    {
        //System Error Codes
        public const int ERROR_SUCCESS = 0;         // The operation was successful
        public const int ERROR_INVALID_PARAMETER = 87;   // One of the parameters was invalid.
        public const int ERROR_BAD_PATHNAME = 161;
        public const int ERROR_UNHANDLED_EXCEPTION = 574;
        public const int ERROR_DEPENDENT_SERVICES_RUNNING = 1051;
        public const int ERROR_BAD_CONFIGURATION = 1610;
    }
}
