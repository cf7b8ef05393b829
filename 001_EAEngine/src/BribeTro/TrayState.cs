/*
 * Holds the tray's current view of the product: endpoint options, scanner plugin state, product
 * code, scan status and progress, and any reboot postpone request.
 */
using BribeTro.Payloads;

namespace BribeTro
{
    public class TrayState
    {
        public EndpointInterfaceOptions EndpointInterfaceOptions = new EndpointInterfaceOptions();

        public PluginState ScannerState = PluginState.None;

        public ProductCodeEnum ProductCode;

        public TrayStatusEnum ScanStatus;

        public ScanProgressPayload ScanProgress;
        public RebootPostponeCommand rebootPostponeRequest;
    }
}
