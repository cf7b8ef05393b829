/*
 * Chooses among three tray icons by name; the values run from 0 to 2.
 */
namespace EATray.Enums
{
    public enum TrayIcon
    {
        SolsaRix,
        Failure,
        PatchDeploy
    }
}
