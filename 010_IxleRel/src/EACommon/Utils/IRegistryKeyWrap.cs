/*
 * Interface over one registry key: reading its name, subkeys and values, opening or creating
 * subkeys, and setting or deleting values. Subkeys come back as the same IDisposable wrapper, so
 * each key returned by OpenSubKey or CreateSubKey is disposable in turn.
 */
using System;
using Microsoft.Win32;

namespace EACommon.Utils
{
    public interface IRegistryKeyWrap : IDisposable
    {
        string Name { get; }
        string[] GetSubKeyNames();
        RegistryValueKind GetValueKind(string name);
        string[] GetValueNames();
        IRegistryKeyWrap OpenSubKey(string name);
        IRegistryKeyWrap OpenSubKey(string name, bool writable);
        IRegistryKeyWrap CreateSubKey(string subkey);
        IRegistryKeyWrap CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck);
        object GetValue(string valueName);
        void SetValue(string name, object value, RegistryValueKind valueKind);
        void DeleteValue(string name);
    }
}
