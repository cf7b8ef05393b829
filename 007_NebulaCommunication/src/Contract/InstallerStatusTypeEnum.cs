/*
 * Installer variants; the underlying values run from 0 to 6 in declared order.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract
{
    public enum InstallerStatusTypeEnum
    {
        win_msi,
        win_full,
        win_web,
        win_xp_msi,
        win_xp_full,
        mac_os,
        x64_msi
    }
}
