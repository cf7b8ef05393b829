namespace EACmd
{
    /// <summary>
    /// Exit codes of EACmd. The password codes are the ones the service puts in the command's
    /// error_code (they are cast to this enum), so their numbers must match the service's.
    /// On Linux a process keeps only the low 8 bits of its exit code.
    /// </summary>
    public enum ExitCode
    {
        Success = 0,
        FileNotFound = 0x00000002,
        AccessDenied = 0x00000005,
        EngineNotReadyToProcess = 0x00000015,
        CommandFailure = 0x0000001F,
        InvalidPassword = 0x00000056,
        TamperProtectionEnabled = 0x00000057,
        TamperProtectionDisabled = 0x00000058,
        UnknownError = 0x00000064,
        InvalidArguments = 0x000000A0,
        NoContent = 0x000000CC,
        Locked = 0x000000D4,
        Timeout = 0x000005B4
    }

    public static class ExitCodeExtensions
    {
        /// <summary>
        /// Text printed for a result that carries no message of its own.
        /// </summary>
        public static string ToFriendlyString(this ExitCode exitCode)
        {
            switch (exitCode)
            {
                case ExitCode.Success:
                    return "The command completed successfully.";
                case ExitCode.FileNotFound:
                    return "The file could not be found.";
                case ExitCode.AccessDenied:
                    return "Access denied.";
                case ExitCode.EngineNotReadyToProcess:
                    return "The Endpoint Agent service is not running or not ready to process commands.";
                case ExitCode.CommandFailure:
                    return "The command failed.";
                case ExitCode.InvalidPassword:
                    return "Invalid password.";
                case ExitCode.TamperProtectionEnabled:
                    return "Tamper protection password is enabled on this endpoint.";
                case ExitCode.TamperProtectionDisabled:
                    return "Tamper protection password is disabled on this endpoint.";
                case ExitCode.InvalidArguments:
                    return "Invalid command line arguments.";
                case ExitCode.NoContent:
                    return "The command carried no data.";
                case ExitCode.Locked:
                    return "Secure commands are locked out, try again later.";
                case ExitCode.Timeout:
                    return "The Endpoint Agent service did not answer in time.";
                default:
                    return "An unknown error occurred.";
            }
        }
    }
}
