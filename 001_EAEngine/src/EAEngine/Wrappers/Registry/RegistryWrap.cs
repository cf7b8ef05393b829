/*
 * Exposes four registry root hives through IRegistry. Each property reads the matching static root
 * key from Microsoft.Win32.Registry and wraps it in a RegistryKeyWrap. Callers then reach sub-keys
 * through that wrapper.
 */
using Microsoft.Win32;
namespace EAEngine.Wrappers.Registry
{
    public class RegistryWrap : IRegistry
    {
        #region IRegistry Members

        public IRegistryKey ClassesRoot
        {
            get
            {
                // Every read of the property builds a new wrapper. Two reads of ClassesRoot
                // therefore return distinct objects around the same root key.
                var registryKey = Microsoft.Win32.Registry.ClassesRoot;

                return registryKey != null ? new RegistryKeyWrap(registryKey) : null;
            }
        }

        public IRegistryKey CurrentConfig
        {
            get
            {
                var registryKey = Microsoft.Win32.Registry.CurrentConfig;

                return registryKey != null ? new RegistryKeyWrap(registryKey) : null;
            }
        }

        public IRegistryKey CurrentUser
        {
            get
            {
                var registryKey = Microsoft.Win32.Registry.CurrentUser;

                return registryKey != null ? new RegistryKeyWrap(registryKey) : null;
            }
        }

        public IRegistryKey LocalMachine
        {
            get
            {
                var registryKey = Microsoft.Win32.Registry.LocalMachine;

                return registryKey != null ? new RegistryKeyWrap(registryKey) : null;
            }
        }

        #endregion
    }
}
