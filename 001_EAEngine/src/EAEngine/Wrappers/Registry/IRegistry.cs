/*
 * Abstracts the registry root hives and key operations behind interfaces, so code can open, read,
 * write and delete registry data without touching the static Registry class directly.
 */
using System;
using Microsoft.Win32;
namespace EAEngine.Wrappers.Registry
{
    public interface IRegistry
    {
        IRegistryKey ClassesRoot { get; }
        IRegistryKey CurrentConfig { get; }
        IRegistryKey CurrentUser { get; }
        IRegistryKey LocalMachine { get; }
    }

    /// <summary>
    /// Implementations own the underlying key handle, so callers dispose each key they open or
    /// create.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        string Name { get; }

        string[] GetSubKeyNames();

        object GetValue(string name);

        RegistryValueKind GetValueKind(string name);

        string[] GetValueNames();

        IRegistryKey OpenSubKey(string name);
        /// <summary>
        /// The writable flag decides whether SetValue and DeleteValue can succeed on the returned
        /// key.
        /// </summary>
        IRegistryKey OpenSubKey(string name, bool writable);

        IRegistryKey CreateSubKey(string subkey);
        IRegistryKey CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck);

        void DeleteValue(string name);
        void SetValue(string name, object value, RegistryValueKind valueKind);
    }
}
