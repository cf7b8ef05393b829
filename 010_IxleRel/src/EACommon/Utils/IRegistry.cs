/*
 * Interface exposing the registry's root hives, each wrapped as an IRegistryKeyWrap.
 */
namespace EACommon.Utils
{
    public interface IRegistry
    {
        IRegistryKeyWrap ClassesRoot { get; }
        IRegistryKeyWrap CurrentConfig { get; }
        IRegistryKeyWrap CurrentUser { get; }
        IRegistryKeyWrap LocalMachine { get; }
        IRegistryKeyWrap Users { get; }
    }
}
