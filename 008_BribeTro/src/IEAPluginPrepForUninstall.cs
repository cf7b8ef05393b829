namespace BribeTro
{
    /// <summary>
    /// Allow plugin to opt out of uninstall process
    /// </summary>
    public interface IEAPluginPrepForUninstall
    {
        /// <summary>
        /// Called by software updater just before plugin gets removed
        /// </summary>
        bool PrepForUninstall();
    }
}
