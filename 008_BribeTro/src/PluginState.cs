namespace BribeTro
{
    /// <summary>
    /// This enum is used by a plugin to provide feedback as to their current status.  It would 
    /// be preferred that the plugin implement the IPluginState interface to allow the vendor 
    /// service, plugin manager, and clients to poll the plugin for this info.  If the plugin DOES 
    /// NOT implement IPluginState interface, this object will report a value of NONE.
    /// </summary>
    public enum PluginState
    {
        /// <summary>
        /// None is negative so it never collides with a reported state; it means the plugin gives
        /// no state.
        /// </summary>
        None = -1,
        Initializing = 0,
        Idle = 1,
        Scanning = 2,
        Updating = 3,
        Restoring = 4,
        Removing = 5,
        Stopping = 6,
        Listing = 7,
        Unknown = 8,
        Starting = 9,
        Started = 10,
        Ready = 11,
        FailedToStart = 12
    }
}
