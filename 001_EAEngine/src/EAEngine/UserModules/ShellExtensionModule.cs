/*
 * A user module whose identity and update fields pass through to its parent module; without a
 * parent, its getters give null or false and its setters do nothing. Assigning Policy runs
 * EnforcePolicy, which under a lock writes or deletes the verb keys under HKLM for files and
 * folders. Update enforces the policy again. Uninstall removes the keys whatever the policy says.
 * The process and session hooks do nothing.
 */
using BribeTro;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace EAEngine.UserModules
{
    /// <summary>
    /// The Explorer context-menu entry of the user agent: while the policy's
    /// show_windows_contextmenu is on, folders and files carry a "SolsaRix Threat Scan" verb that
    /// starts the tray with its threat-scan switch; otherwise the entry is removed. Its files come
    /// and go with the parent module's package.
    /// </summary>
    internal class ShellExtensionModule : MarshalByRefObject, IEAShellExtensionModule
    {
        private static readonly ILog log = LogManager.GetLogger("ShellExtensionModule");
        /// <summary>
        /// Both adding and removing use this key name, so a change leaves entries written under the
        /// old name in place.
        /// </summary>
        private const string VerbName = "SolsaRixThreatScan";
        private const string VerbText = "SolsaRix Threat Scan";
        /// <summary>
        /// "*" covers every file type and Directory covers folders; both paths are relative to
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private static readonly string[] VerbParents = { @"SOFTWARE\Classes\*\shell", @"SOFTWARE\Classes\Directory\shell" };
        /// <summary>
        /// Serializes EnforcePolicy, so two policy assignments cannot interleave an add with a
        /// remove.
        /// </summary>
        private readonly object sync = new object();
        private ServicePolicy svcPolicy;

        /// <summary>
        /// Null when there is no policy, no interface options or no setting; EnforcePolicy then
        /// leaves the registry alone.
        /// </summary>
        public bool? ShowWindowsContextMenu => svcPolicy?.EndpointInterfaceOptions?.ShowWindowsContextMenu;

        public IEAEngineInternal Engine { get; private set; }
        public IEAModule ParentModule { get; private set; }
        public Version Version => ParentModule?.Version;
        public string Name => ParentModule?.Name;
        public string AppName => ParentModule?.AppName;
        public string AppFolder => ParentModule?.AppFolder;
        public string CacheFolder => ParentModule?.CacheFolder;
        public string PackageName => ParentModule?.PackageName;
        public string PackageDirectoryName => ParentModule?.PackageDirectoryName;
        public string RootUpdateLocation { get; set; }
        public string UpdateLocation { get; set; }

        public string NewVersion
        {
            get => ParentModule?.NewVersion;
            set { if (ParentModule != null) ParentModule.NewVersion = value; }
        }

        public bool UpdateAvailable
        {
            get => ParentModule != null && ParentModule.UpdateAvailable;
            set { if (ParentModule != null) ParentModule.UpdateAvailable = value; }
        }

        public ModulesManager ModuleManager
        {
            get => ParentModule?.ModuleManager;
            set { if (ParentModule != null) ParentModule.ModuleManager = value; }
        }

        public ServicePolicy Policy
        {
            get => svcPolicy;
            set
            {
                svcPolicy = value;
                EnforcePolicy();
            }
        }

        /// <summary>
        /// A new empty list on each read: this module subscribes to no result types.
        /// </summary>
        public IEnumerable<ResultType> Subscriptions => new List<ResultType>();

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so it is not disconnected
        /// while idle.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public void Initialize(IEAEngineInternal engine) => Engine = engine;

        public void Initialize(IEAEngineInternal engine, IEAModule parentModule)
        {
            Initialize(engine);
            ParentModule = parentModule;
        }

        /// <summary>
        /// Adds or removes the context-menu entry as the policy says; with no policy yet, nothing
        /// changes.
        /// </summary>
        public void EnforcePolicy()
        {
            lock (sync)
            {
                var show = ShowWindowsContextMenu;
                if (show == null)
                {
                    return;
                }
                try
                {
                    // While the user agent is uninstalling, the entry is removed even if the
                    // policy says to show it.
                    if (show.Value && !UserAgentModule.IsUninstalling)
                    {
                        AddContextMenu();
                    }
                    else
                    {
                        RemoveContextMenu();
                    }
                }
                catch (Exception ex)
                {
                    // Registry failures are logged and not rethrown, so assigning Policy does not
                    // fail because of them.
                    log.Error("Could not apply the context menu policy", ex);
                }
            }
        }

        /// <summary>
        /// The entry names the tray by path, so it is written again after the files change.
        /// </summary>
        public void Update() => EnforcePolicy();

        public void Uninstall()
        {
            try
            {
                RemoveContextMenu();
            }
            catch (Exception ex)
            {
                log.Error("Could not remove the context menu", ex);
            }
        }

        /// <summary>
        /// The entry starts a tray only when clicked; there is no process of its own.
        /// </summary>
        public void KillProcesses()
        {
        }

        public void Close()
        {
        }

        public void SessionChanged(int sessionId)
        {
        }

        public void HandleResult(CommandContext commandContext, ResultType resultType, string jsonData)
        {
        }

        /// <summary>
        /// Every command is accepted and none is excluded, although HandleResult does nothing with
        /// results.
        /// </summary>
        public bool IsCommandSupported(CommandContext command) => true;

        public bool IsCommandExcluded(CommandContext command) => false;

        private void AddContextMenu()
        {
            // For example, AppFolder C:\App gives C:\App\<tray name>.exe. A null AppFolder leaves
            // only the bare file name.
            var trayExe = Path.Combine(AppFolder ?? string.Empty, TrayModule.GetTrayName() + ".exe");
            foreach (var parent in VerbParents)
            {
                // CreateSubKey opens the key if it exists, so running this again overwrites the
                // same values.
                using (var verb = Registry.LocalMachine.CreateSubKey($@"{parent}\{VerbName}"))
                using (var command = verb.CreateSubKey("command"))
                {
                    verb.SetValue(string.Empty, VerbText);
                    verb.SetValue("Icon", trayExe);
                    // The path is quoted so a folder with spaces still starts the tray; -shortcut
                    // threatscan selects the scan.
                    command.SetValue(string.Empty, $"\"{trayExe}\" -shortcut threatscan");
                }
            }
            log.Info("Context menu entry added");
        }

        private void RemoveContextMenu()
        {
            foreach (var parent in VerbParents)
            {
                // With false, an entry that is already absent is no error, so removal can repeat.
                Registry.LocalMachine.DeleteSubKeyTree($@"{parent}\{VerbName}", false);
            }
            log.Info("Context menu entry removed");
        }
    }
}
