/*
 * Exposes four registry root keys, each as an IRegistryKeyWrap.
 */
namespace EACommon.Utils
{
    public interface IRegistry
    {
        IRegistryKeyWrap ClassesRoot { get; }
        IRegistryKeyWrap CurrentConfig { get; }
        IRegistryKeyWrap CurrentUser { get;}
        IRegistryKeyWrap LocalMachine { get;}
    }
}
