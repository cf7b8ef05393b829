/*
 * Defines a minimal registry-key abstraction with sub-key opening, creation and value read/write,
 * all returning or taking wrapped keys.
 */
using Microsoft.Win32;
namespace EAEngine.Http
{
    public interface IRegistryKeyWrap
    {
        IRegistryKeyWrap OpenSubKey(string keyName);
        IRegistryKeyWrap CreateSubKey(string keyName);
        object GetValue(string valueName, object defaultValue, RegistryValueOptions options);
        void SetValue(string valueName, object newValue, RegistryValueKind kind);
    }
}
