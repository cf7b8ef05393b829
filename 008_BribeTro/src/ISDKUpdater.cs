namespace BribeTro
{
    /// <summary>
    /// Given the currently installed SDK version and list of currently installed plugins,
    /// qall SDK Updater provides services that allows a plugin to :
    ///     <list type="bullet">
    ///         <item>Determine if an SDK Update is available</item>
    ///         <item>Download map &amp; registry files according to the currently installed SDK version and list of currently installed plugins</item>
    ///         <item>Return that relevant map and registry files need updating so that a client's EA update operation can received and apply these updates</item>
    ///     </list>
    /// </summary>
    public interface ISDKUpdater
    {
        /// <summary>
        /// Overload without ignoreMetering; returns a string describing the downloaded update.
        /// </summary>
        string DownloadUpdateIfAvailable(
            IEAPlugin plugin, 
            string siriusPackageName, 
            System.Version currentSDKVersion);

        /// <summary>
        /// Adds ignoreMetering to choose whether metering is bypassed for this download.
        /// </summary>
        string DownloadUpdateIfAvailable(
            IEAPlugin plugin,
            string siriusPackageName,
            System.Version currentSDKVersion,
            bool ignoreMetering);

        /// <summary>
        /// Client file version the updater compares against when deciding whether an update exists.
        /// </summary>
        string ClientFileVersion { get; }
        
        /// <summary>
        /// Directory path used for unloaded content during an update.
        /// </summary>
        string UnloadedDir { get; }
    }
}
