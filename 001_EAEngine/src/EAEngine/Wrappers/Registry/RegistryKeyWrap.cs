/*
 * Implements IRegistryKey by forwarding each member to a held Microsoft.Win32 RegistryKey. Opening
 * or creating a sub-key produces another RegistryKeyWrap that owns the new key, so each returned
 * wrapper must be disposed on its own. Dispose releases the held key once and ignores later calls.
 */
using Microsoft.Win32;
namespace EAEngine.Wrappers.Registry
{
    public class RegistryKeyWrap : IRegistryKey
    {
        private bool _disposed;
        private RegistryKey _registryKeyInstance;

        public RegistryKeyWrap(RegistryKey registryKey)
        {
            Initialize(registryKey);
        }

        /// <summary>
        /// This only replaces the held key without disposing the earlier one. Dispose later acts on
        /// whichever key was set last.
        /// </summary>
        public void Initialize(RegistryKey registryKey)
        {
          _registryKeyInstance = registryKey;
        }

        public string Name
        {
            get { return _registryKeyInstance.Name; }
        }

        public string[] GetSubKeyNames()
        {
            return _registryKeyInstance.GetSubKeyNames();
        }

        public object GetValue(string name)
        {
            return _registryKeyInstance.GetValue(name);
        }

        public RegistryValueKind GetValueKind(string name)
        {
            return _registryKeyInstance.GetValueKind(name);
        }

        public string[] GetValueNames()
        {
            return _registryKeyInstance.GetValueNames();
        }

        /// <summary>
        /// The single-argument overload opens the sub-key read-only. A missing sub-key yields null
        /// instead of a wrapper.
        /// </summary>
        public IRegistryKey OpenSubKey(string name)
        {
            var registryKey = _registryKeyInstance.OpenSubKey(name);

            return registryKey != null ? new RegistryKeyWrap(registryKey) : null;
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            var registryKey = _registryKeyInstance.OpenSubKey(name, writable);

            return registryKey != null ? new RegistryKeyWrap(registryKey) : null;
        }

        public void DeleteValue(string name)
        {
            _registryKeyInstance.DeleteValue(name);
        }

        /// <summary>
        /// Unlike OpenSubKey, the result is wrapped without a null check. The wrapper therefore
        /// always exists, even if the registry returned no key.
        /// </summary>
        public IRegistryKey CreateSubKey(string subkey)
        {
            return new RegistryKeyWrap(_registryKeyInstance.CreateSubKey(subkey));
        }

        public IRegistryKey CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck)
        {
            return new RegistryKeyWrap(_registryKeyInstance.CreateSubKey(subKey, permissionCheck));
        }

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            _registryKeyInstance.SetValue(name, value, valueKind);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The _disposed flag turns repeat calls into no-ops. Only the disposing path releases the
        /// key, so a call with false just marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _registryKeyInstance.Dispose();
                }


                _disposed = true;
            }
        }
    }
}
