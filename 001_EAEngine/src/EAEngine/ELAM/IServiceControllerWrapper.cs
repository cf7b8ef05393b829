using System.ServiceProcess;

namespace EAEngine.ELAM
{
    /// <summary>
    /// Wraps ServiceController so device listing can be replaced in tests.
    /// </summary>
    interface IServiceControllerWrapper
    {
        // Disable GetDevices usage warning, all managed JIT solutions give the same warning as it requires elevated permissions
        #pragma warning disable CA1416
        ServiceController[] GetDevices();
    }
}
