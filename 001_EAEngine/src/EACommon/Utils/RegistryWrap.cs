/*
 * Exposes four root registry hives as IRegistryKeyWrap values. Each property read wraps the static
 * Microsoft.Win32.Registry key in a new RegistryKeyWrap, so two reads give two wrapper objects
 * around the same key.
 */
using System.Security.AccessControl;
using Microsoft.Win32;

namespace EACommon.Utils
{
    public class RegistryWrap : IRegistry
    {
        public IRegistryKeyWrap ClassesRoot
        {
            get
            {
                // Each property returns null instead of a wrapper when the static root key is
                // null.
                var root = Microsoft.Win32.Registry.ClassesRoot;
                if (root != null)
                {
                    return new RegistryKeyWrap(root);
                }
                return null;
            }
        }
        public IRegistryKeyWrap CurrentConfig
        {
            get
            {
                var config = Microsoft.Win32.Registry.CurrentConfig;
                if (config != null)
                {
                    return new RegistryKeyWrap(config);
                }
                return null;
            }
        }

        public IRegistryKeyWrap CurrentUser
        {
            get
            {
                var regcc = Microsoft.Win32.Registry.CurrentUser;
                if (regcc != null)
                {
                    return new RegistryKeyWrap(regcc);
                }
                return null;
            }
        }

        public IRegistryKeyWrap LocalMachine
        {
            get
            {
                var regLm = Microsoft.Win32.Registry.LocalMachine;
                if (regLm != null)
                {
                    return new RegistryKeyWrap(regLm);
                }
                return null;
            }
        }
    }
}
