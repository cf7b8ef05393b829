using System;
using System.Security;

namespace BribeTro
{
    /// <summary>
    /// IEAEngine
    /// Expose an interface that the plugins use to interact with the controller engine.
    /// </summary>
    public interface IEAEngine
    {
        /// <summary>
        /// Folder paths owned by the engine; plugins should not assume they exist.
        /// </summary>
        string DataFolder { get; }
        string RootFolder { get; }
        string PluginFolder { get; }
        IEncryption Encryptor { get; }
		IMachine Machine { get; }

        /// <summary>
        /// Parameters for proxy... if set, if not set will be empty string
        /// </summary>
        SettingsProxy ProxySettings { get; }
        /// <summary>
        /// ID of this machine, can be null or empty
        /// </summary>
        string MachineId { get; }
        /// <summary>
        /// ID of this machine as known by nebula, can be null or empty
        /// </summary>
        string NebulaMachineId { get; }
        /// <summary>
        /// Tells nebula the results of a command
        /// </summary>
        void PostResultsToNebulaAsync(CommandContext context, ResultType type, string jsonResults);
        /// <summary>
        /// Meant for uploading trivial POCO types to nebula (like JSON)
        /// </summary>
        void PostToNebulaAsync(string url, string jsonResults);
        /// <summary>
        /// Query data from nebula, allowing the results to be sent back asyncronously later
        /// </summary>
        Guid FetchFromNebula(string url, IEAPlugin toNotify);
        /// <summary>
        /// Stop all command processing in the plugin
        /// </summary>
        void PluginUnloading(string name);
        /// <summary>
        /// Tell the engine about an event that should be pushed to nebula (app.stopped, etc)
        /// </summary>
        void NebulaEvent(string eventName, CommandContext context);
        /// <summary>
        /// Downloads a file from the given URL, stores it in the given location on local disk
        /// </summary>
        void Download(string url, string file);
        /// <summary>
        /// Extract a given url, and put the extracted files in the given folder
        /// </summary>
        void Extract(string zipFile, string folder);

        /// <summary>
        /// Shared configuration access provided by the engine.
        /// </summary>
        ISafeAppConfigShared SafeAppConfigShared { get; }
    }
}
