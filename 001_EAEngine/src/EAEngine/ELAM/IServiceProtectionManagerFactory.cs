/*
 * Creates a protection manager from an advapi32 wrapper and a service controller wrapper.
 */
using EAEngine.Native.Advapi32;

namespace EAEngine.ELAM
{
    interface IServiceProtectionManagerFactory
    {
        IServiceProtectionManager Create(IAdvapi32 advApi32, IServiceControllerWrapper serviceControllerWrapper);
    }
}
