/*
 * Which scan progress screen applies: none, a running scan, or finished.
 */
namespace EATray.Enums
{
    public enum CurrentScanProgressScreenEnum
    {
        None,
        InProgress,
        Complete
    }
}
