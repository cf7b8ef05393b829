/*
 * Extends IEAEngineControllerV7 with one added query, IsSupportToolUninstalling, which returns a
 * bool.
 */
using EAControllerDomain;

namespace IxleRel
{
    public interface IEAEngineControllerV8 : IEAEngineControllerV7
    {
        bool IsSupportToolUninstalling();
    }
}
