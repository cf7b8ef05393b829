/*
 * Gives access to the engine's scan phase progress handler through a read-only property.
 */
namespace BribeTro
{
    public interface IEAEngineScanPhaseProgress
    {
        IScanPhaseProgressHandler ScanPhaseProgressHandler
        {
            get;
        }
    }
}
