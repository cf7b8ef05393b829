/*
 * Ordered scan phases, numbered implicitly from Unknown as 0 to Complete as 10.
 */
namespace BribeTro
{
    public enum ScanPhaseEnum
    {
        Unknown,
        CheckForUpdates,
        PreScanOps,
        RootKits,
        ScanMemory,
        ScanStartupFiles,
        ScanRegistry,
        ScanFileSystem,
        Heuristic,
        Custom,
        Complete
    }
}
