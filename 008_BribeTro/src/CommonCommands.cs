/*
 * Shared command name strings for the threat scan and cancel commands.
 */
namespace BribeTro
{
    public static class CommonCommands
    {
        public const string ScanCommand = "command.threat.scan";
        public const string CancelCommand = "command.cancel";
    }
}
