using BribeTro.Payloads;

namespace BribeTro
{
    /// <summary>
    /// Sends command results to the tray notifier.
    /// </summary>
    public interface IEAEngineSupportTrayIPCResultsEvents
    {
        // Fire off command results event
        void FireCommandResults(CommandResultsPayload results);
    }
}
