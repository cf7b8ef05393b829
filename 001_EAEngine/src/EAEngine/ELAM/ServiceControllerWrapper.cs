using System.ServiceProcess;

namespace EAEngine.ELAM
{
    /// <summary>
    /// The machine's device drivers, from the service control manager.
    /// </summary>
    internal class ServiceControllerWrapper : IServiceControllerWrapper
    {
#pragma warning disable CA1416
        public ServiceController[] GetDevices()
        {
            return ServiceController.GetDevices();
        }
#pragma warning restore CA1416
    }
}
