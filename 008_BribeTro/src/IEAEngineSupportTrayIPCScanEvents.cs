using BribeTro.Payloads;

namespace BribeTro
{
    /// <summary>
    /// Functions for use from plugins, to notify tray about what's going on in scanner 
    /// </summary>
    public interface IEAEngineSupportTrayIPCScanEvents
    {
        // Notify that scanner state has changed
        void FireScannerStateChanged(PluginState newState);

        // Send endpoint scanner progress 
        void FireScanProgressUpdate(ScanProgressPayload scanProgress);
    }
}
