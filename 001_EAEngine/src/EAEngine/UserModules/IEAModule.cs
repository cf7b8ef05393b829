/*
 * Contract for a user module with identity, folders, update state and its policy; it also
 * subscribes to results and filters commands.
 */
using BribeTro;
using System;

namespace EAEngine.UserModules
{
    internal interface IEAModule : ISubscribeToResults, IFilterCommands
    {
        Version Version { get; }
        string Name { get; }
        string AppName { get; }
        string AppFolder { get; }
        string CacheFolder { get; }
        string PackageName { get; }
        string PackageDirectoryName { get; }
        string RootUpdateLocation { get; set; }
        string UpdateLocation { get; set; }
        string NewVersion { get; set; }
        bool UpdateAvailable { get; set; }
        ServicePolicy Policy { get; set; }
        ModulesManager ModuleManager { get; set; }
        /// <summary>
        /// The module receives the engine here; Update, Uninstall, KillProcesses and Close then act
        /// on the initialised module.
        /// </summary>
        void Initialize(IEAEngineInternal engine);
        void Update();
        void Uninstall();
        void KillProcesses();
        void Close();
        void SessionChanged(int sessionId);
    }
}
