namespace BribeTro
{
    /// <summary>
    /// Each plugin writes diagnostic data below the supplied base path.
    /// </summary>
    public interface ICollectDiagnostics
    {
        /// <summary>
        /// Asks plugins to bundle the diagnostic data for it collects
        /// </summary>
        /// <param name="basePluginsDataPath">Required: base path for all plugins</param>
        void CollectDiagnostics(string basePluginsDataPath);
    }
}
