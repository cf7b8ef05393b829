/*
 * Passes each registry call to one wrapped RegistryKey and wraps every subkey it opens or creates
 * in a new wrapper that owns that subkey.
 */
using Microsoft.Win32;

namespace EACommon.Utils
{
    /// <summary>
    /// Wraps one RegistryKey and owns it: disposing the wrapper disposes the key.
    /// </summary>
    public class RegistryKeyWrap : IRegistryKeyWrap
    {
        private readonly RegistryKey _key;

        public RegistryKeyWrap(RegistryKey registryKey)
        {
            _key = registryKey;
        }

        public string Name => _key.Name;

        public string[] GetSubKeyNames() => _key.GetSubKeyNames();

        public RegistryValueKind GetValueKind(string name) => _key.GetValueKind(name);

        public string[] GetValueNames() => _key.GetValueNames();

        /// <summary>
        /// A missing subkey comes back as null, not as a wrapper around null.
        /// </summary>
        public IRegistryKeyWrap OpenSubKey(string name) => Wrap(_key.OpenSubKey(name));

        public IRegistryKeyWrap OpenSubKey(string name, bool writable) => Wrap(_key.OpenSubKey(name, writable));

        public IRegistryKeyWrap CreateSubKey(string subkey) => Wrap(_key.CreateSubKey(subkey));

        public IRegistryKeyWrap CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck) => Wrap(_key.CreateSubKey(subKey, permissionCheck));

        public object GetValue(string valueName) => _key.GetValue(valueName);

        public void SetValue(string name, object value, RegistryValueKind valueKind) => _key.SetValue(name, value, valueKind);

        public void DeleteValue(string name) => _key.DeleteValue(name);

        /// <summary>
        /// Disposes only this key; wrappers handed out for subkeys own their own keys and are
        /// disposed separately.
        /// </summary>
        public void Dispose() => _key.Dispose();

        /// <summary>
        /// Each non-null key gets its own wrapper, which the caller must dispose.
        /// </summary>
        private static IRegistryKeyWrap Wrap(RegistryKey key) => key != null ? new RegistryKeyWrap(key) : null;
    }
}
