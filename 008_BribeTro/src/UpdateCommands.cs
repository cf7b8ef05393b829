/*
 * Holds per-product plugin update command strings, each a lowercase name under
 * command.machine.update.now.
 */
namespace BribeTro
{
    public static class UpdateCommands
    {
        // SOLSALIX
        public const string SolsalixPluginUpdateCommandString = "command.machine.update.now.solsalix.plugin";

        // ALLEFEN
        public const string AllefenPluginUpdateCommandString = "command.machine.update.now.allefen.plugin";
    }
}
