namespace BribeTro
{
    /// <summary>
    /// The engine is expected to stop routing commands to the plugin passed here.
    /// </summary>
    public interface IEAEngineHandlesPluginUnrecoverable
    {
        /// <summary>
        /// When a plugin is unable to load, or no longer functions properly, this is called
        /// </summary>
        /// <param name="productName">Official product code, as nebula configured it, PluginId removed</param>
        /// <param name="plugin"></param>
        /// <param name="reason">User-friendly message (OK for web UI)</param>
        void PluginUnrecoverable(string productName, IEAPlugin plugin, string reason);
    }
}
