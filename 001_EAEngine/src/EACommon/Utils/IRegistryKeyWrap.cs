/*
 * Interface over a Windows registry key mirroring Microsoft.Win32.RegistryKey, for reading,
 * writing and deleting values and opening or creating subkeys.
 */
using System;

namespace EACommon.Utils
{
    public interface IRegistryKeyWrap : IDisposable
    {
        string Name { get; }
        string[] GetSubKeyNames();
        Microsoft.Win32.RegistryValueKind GetValueKind(string name);
        string[] GetValueNames();
        /// <summary>
        /// Each returned subkey is a disposable IRegistryKeyWrap, so callers should dispose every
        /// key they open.
        /// </summary>
        IRegistryKeyWrap OpenSubKey(string name);
        IRegistryKeyWrap OpenSubKey(string name, bool writable);
        IRegistryKeyWrap CreateSubKey(string subkey);
        IRegistryKeyWrap CreateSubKey(string subKey, Microsoft.Win32.RegistryKeyPermissionCheck permissionCheck);
        object GetValue(string valueName);
        void SetValue(string name, object value, Microsoft.Win32.RegistryValueKind valueKind);
        void DeleteValue(string name);
    }
}
