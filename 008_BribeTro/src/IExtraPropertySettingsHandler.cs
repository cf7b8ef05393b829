/*
 * String key-value contract: set a value, try to read a value, and check whether a key exists.
 */
namespace BribeTro
{
    public interface IExtraPropertySettingsHandler
    {
        void SetPropertyValue(string key, string val);
        bool TryGetPropertyValue(string key, out string val);
        bool ContainsKey(string key);
    }
}
