/*
 * Adapts a plugin's phase report into the engine's scan progress event. It fills in phase, counts,
 * elapsed time and current object, and then fires the update.
 */
using System;
using BribeTro;
using BribeTro.Payloads;

namespace EAEngine
{
    /// <summary>
    /// Turns a plugin's scan phase reports into the engine's scan progress events.
    /// </summary>
    internal class ScanPhaseProgressEventHandler : MarshalByRefObject, IScanPhaseProgressHandler
    {
        private readonly EAEngine engine;

        public ScanPhaseProgressEventHandler(EAEngine engine)
        {
            this.engine = engine;
        }

        public void UpdateScanPhaseProgress(ScanPhaseEnum scanPhase, bool IsNewPhase, uint objectsScanned, int threatsDetected, int elapsed, string currentScanObject)
        {
            // The payload the tray already holds is reused when there is one, so its other fields
            // keep their values. A new payload is made only when there is no tray state or no
            // progress yet.
            var progress = engine.TrayState?.ScanProgress ?? new ScanProgressPayload();
            progress.Phase = scanPhase;
            progress.ItemsScanned = objectsScanned;
            progress.NumberThreatsFound = threatsDetected;
            progress.Elapsed = elapsed;
            progress.CurrentScanObject = currentScanObject;
            engine.FireScanProgressUpdate(progress);
        }
    }
}
