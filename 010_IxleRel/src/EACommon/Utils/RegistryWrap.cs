/*
 * Exposes the standard registry root keys through IRegistry. Each property read creates a new
 * RegistryKeyWrap around the matching Microsoft.Win32.Registry field, or returns null if that
 * field is null.
 */
using Microsoft.Win32;

namespace EACommon.Utils
{
    public class RegistryWrap : IRegistry
    {
        public IRegistryKeyWrap ClassesRoot
        {
            get
            {
                RegistryKey subKeyWrap = Microsoft.Win32.Registry.ClassesRoot;
                return subKeyWrap == null ? null : new RegistryKeyWrap(subKeyWrap);
            }
        }

        public IRegistryKeyWrap CurrentConfig
        {
            get
            {
                RegistryKey subKeyWrap = Microsoft.Win32.Registry.CurrentConfig;
                return subKeyWrap == null ? null : new RegistryKeyWrap(subKeyWrap);
            }
        }

        public IRegistryKeyWrap CurrentUser
        {
            get
            {
                RegistryKey subKeyWrap = Microsoft.Win32.Registry.CurrentUser;
                return subKeyWrap == null ? null : new RegistryKeyWrap(subKeyWrap);
            }
        }

        /// <summary>
        /// This is the only root AppSettingsConfiguration uses. Each read yields a separate wrapper
        /// object, so two reads never return the same instance.
        /// </summary>
        public IRegistryKeyWrap LocalMachine
        {
            get
            {
                RegistryKey subKeyWrap = Microsoft.Win32.Registry.LocalMachine;
                return subKeyWrap == null ? null : new RegistryKeyWrap(subKeyWrap);
            }
        }

        public IRegistryKeyWrap Users
        {
            get
            {
                RegistryKey subKeyWrap = Microsoft.Win32.Registry.Users;
                return subKeyWrap == null ? null : new RegistryKeyWrap(subKeyWrap);
            }
        }
    }
}
