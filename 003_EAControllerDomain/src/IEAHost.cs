using System;

namespace EAControllerDomain
{
    /// <summary>
    /// Interface through which the engine can indicate
    /// that it needs to be restarted.
    /// </summary>
    public interface IEAHost
    {
        /// <summary>
        /// The application root folder.
        /// </summary>
        string RootFolder { get; }

        /// <summary>
        /// Application data folder.
        /// </summary>
        string DataFolder { get; }

        /// <summary>
        /// The host version.
        /// </summary>
        Version HostVersion { get; }

        /// <summary>
        /// Update Engine.
        /// </summary>
        /// <param name="newVersionLocation">Location of the new binaries.</param>
        void UpdateEngine(string newVersionLocation);

        /// <summary>
        /// Update Service.
        /// </summary>
        /// <param name="newVersionLocation">Location of the new binaries.</param>
        void UpdateService(string newVersionLocation);

        /// <summary>
        /// Indicate that the engine has to be restarted.
        /// </summary>
        /// <param name="reason">The reason an application restart was requested.</param>
        void RequestHostRestart(string reason);

        /// <summary>
        /// Indicate that the engine shoul exit gracefuly
        /// </summary>
        void RequestStop();
    }

    /// <summary>
    /// Implemented by entity that provide catalog informations.
    /// </summary>
    public interface IEAHostCatalogInfo
    {
        /// <summary>
        /// Gets catalog file path.
        /// </summary>
        string CatalogFilePath { get; }
    }

    /// <summary>
    /// Enable host Servieces Update
    /// </summary>
    public interface IEAHostUpdateServiceAndEngine
    {
        /// <summary>
        /// Updates both the service and the engine in one request, each from its own binaries
        /// location.
        /// </summary>
        void UpdateServiceAndEngine(string newServiceVersionLocation, string newEngineVersionLocation);
    }

    /// <summary>
    /// Enable host Servieces Update using a particular compatible Sirius Version
    /// </summary>
    public interface IEAHostUpdateServiceAndEngineV2
    {
        /// <summary>
        /// Like UpdateServiceAndEngine, but also names the Sirius version the new engine must be
        /// compatible with; this interface does not inherit the first, so a host may offer either
        /// one alone.
        /// </summary>
        void UpdateServiceAndEngineV2(Version engineSiriusVersion, string newServiceVersionLocation, string newEngineVersionLocation);
    }
}
