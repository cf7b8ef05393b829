/*
 * Setters that record the latest scan status, endpoint UI options, scanner state, scan progress
 * and service-control status in the state that TrayService keeps and replays to each new Tray
 * subscriber.
 */
namespace EAEngine.Communication
{
    using BribeTro;
    using BribeTro.Payloads;
    using global::EAEngine.Policies;

    /// <summary>
    /// The interface for updating the state kept for Tray.
    /// </summary>
    public interface IUpdateStates
    {
        void UpdateScanStatus(TrayStatusEnum statusCode, ProductCodeEnum productCode);

        void UpdateEndpointInterfaceOptions(EndpointUIOptions options);

        void UpdateScannerState(PluginState newState);

        void UpdateScanProgress(ScanProgressPayload scanProgress);

        void UpdateServiceControlStatus(ServiceControlStatusEnum status);
    }
}
