/*
 * Fires an event carrying updated endpoint interface options, such as tray icon and scan
 * permissions.
 */
using BribeTro.Payloads;

namespace BribeTro
{
    public interface IEAEngineSupportTrayIPCEvents2
    {
        // Update endpoint interface options
        void FireUpdateEndpointInterfaceOptions(EndpointInterfaceOptions options);
    }
}
