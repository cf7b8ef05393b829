/*
 * Adapts a Microsoft.Win32 RegistryKey to IRegistryKeyWrap by forwarding each call to the held
 * key. Sub-key calls wrap the returned key in a new RegistryKeyWrap, so callers keep working
 * through the interface. A null result from the registry comes back as null rather than as a
 * wrapper.
 */
using Microsoft.Win32;
using RegistryKey = Microsoft.Win32.RegistryKey;
namespace EAEngine.Http 
{
    public class RegistryKeyWrap : IRegistryKeyWrap
    {
        private readonly RegistryKey registry;
        
        public RegistryKeyWrap(RegistryKey registry)
        {
            this.registry = registry;
        }

        public IRegistryKeyWrap CreateSubKey(string keyName)
        {
            // The registry returns null here when the key cannot be created or opened for writing,
            // and the next line passes that null through.
            var result = registry.CreateSubKey(keyName);
            
            return result != null ? new RegistryKeyWrap(result) : null;
        }

        public object GetValue(string valueName, object defaultValue, RegistryValueOptions options)
        {
            return registry.GetValue(valueName, defaultValue, options);
        }

        public IRegistryKeyWrap OpenSubKey(string keyName)
        {
            // The sub-key is always opened writable, so SetValue on the returned wrapper can
            // succeed without reopening the key.
            var result = registry.OpenSubKey(keyName, true);
            
            return result != null ? new RegistryKeyWrap(result) : null;
        }

        public void SetValue(string valueName, object newValue, RegistryValueKind kind)
        {
            registry.SetValue(valueName, newValue, kind);
        }
    }
}
