namespace BribeTro
{
    /// <summary>
    /// This interface is used by the Sirius SDK updater. If an IEAPlugin also implements  this interface, the stated
    /// Prepare() method will be called on the plugin by the Sirius SDK updater process before the Sirius SDK updater
    /// will update the Sirius SDK. This gives the plugin a chance to do any cleanup in case the plugin needs it in order
    /// to unload at the time of an SDK update.
    /// </summary>
    public interface IPreparePluginForSDKUpdate
    {
        /// <summary>
        /// Called by the Sirius SDK updater process before the Sirius SDK updater updates the Sirius SDK to the LKG version
        /// (which is only done after all plugins have stopped). This is the last chance for the plugin to gracefully release
        /// any files and threads before the Sirius SDK updater updates the Sirius SDK.
        /// </summary>
        void PrepareForSDKUpdate();
    }
}
