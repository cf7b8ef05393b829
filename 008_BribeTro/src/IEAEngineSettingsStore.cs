namespace BribeTro
{
    /// <summary>
    /// Backing store to save simple strings associated to a particular plugin
    /// </summary>
    /// <remarks>
    /// The plugin-filtering, and underlying data store (registry/database) is an implementation detail hidden from the plugin
    /// </remarks>
    public interface IEAEngineSettingsStore
    {
        /// <summary>
        /// Values are scoped to the given plugin, so keys need only be unique within it.
        /// </summary>
        void Save(IEAPlugin plugin, string key, string value);
        string Get(IEAPlugin plugin, string key);
    }
}
