/*
 * Carries what a command run returns: its exit code, a message for the user and optional data.
 */
namespace EACmd.Commands
{
    public struct CommandRunResult : IAmACommandRunResult
    {
        public string Data { get; set; }

        public ExitCode ExitCode { get; set; }

        public string Message { get; set; }
    }
}
