/*
 * Callback contract for scan progress per phase: counts, elapsed time and the current object.
 */
namespace BribeTro
{
    public interface IScanPhaseProgressHandler
    {
        void UpdateScanPhaseProgress(
            ScanPhaseEnum scanPhase, 
            bool IsNewPhase, 
            uint objectsScanned, 
            int threatsDetected, 
            int elapsed, 
            string currentScanObject);
    }
}
