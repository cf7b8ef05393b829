/*
 * Keeps a tray UI process running in each active user session for the agent, and removes those
 * processes and their registry traces on uninstall. Initialize stores the engine and parent module
 * and copies the parent's folder into a static field, which GetTrayName reads to choose the
 * executable name; call it before anything that needs AppFolder or the tray name. Setting Policy
 * runs EnforcePolicy under a lock: it pushes the UI options to the engine, then starts or adopts a
 * tray process per active session and registers each with the kill switch manager. The uninstall
 * paths terminate tray processes by name and clean machine and per-user registry entries, and a
 * static flag makes EnforcePolicy stand down while the static UninstallModules runs.
 */
using EAEngine.Native;
using EAEngine.Native.WindowsKernel;
using EAEngine.Policies;
using EAEngine.SiriusIntegration;
using EAEngine.Utils;
using log4net;
using BribeTro;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;

namespace EAEngine.UserModules
{
    /// <summary>
    /// Derives from MarshalByRefObject so it can be called across application domain boundaries;
    /// its lease never expires (see InitializeLifetimeService).
    /// </summary>
    internal class TrayModule : MarshalByRefObject, IEATrayModule
    {
        internal const string EndpointAgentTrayName_1 = "Endpoint Agent Tray";
        internal const string EndpointAgentTrayName_2 = "EATray";

        /// <summary>
        /// Both flags are null until a policy has been assigned, so callers can tell "no policy
        /// yet" apart from an explicit false.
        /// </summary>
        public bool? ShowTrayIcon { get { return svcPolicy?.EndpointInterfaceOptions.ShowTrayIcon; } }
        public bool? DisplayRtpEvents { get { return svcPolicy?.EndpointInterfaceOptions.DisplayRTPEvents; } }

        public IEAEngineInternal Engine { get; set; }

        public IEAModule ParentModule { get; private set; }
        public Version Version
        {
            get
            {
                var version = new Version(0, 0, 0, 0);

                var exePath = Path.Combine(AppFolder, AppName + ".exe");

                try
                {
                    if (File.Exists(exePath))
                    {
                        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                        version = new Version(info.FileVersion);
                    }
                    else
                    {
                        log.Info($"Cannot find file {exePath} version {version.ToString()} in Sirius Version format: [{VersionFormatter.GetSiriusFormat(version)}]");
                    }
                }
                catch (BadImageFormatException bframex)
                {
                    log.Debug(bframex.Message);
                }
                catch (Exception ex)
                {
                    log.Error("Could not load assembly '" + exePath + "' to determine assembly version -- " + ex.Message, ex);
                }

                return version;
            }
        }

        /// <summary>
        /// These members forward to the parent module and are null until Initialize has been called
        /// with a non-null parent.
        /// </summary>
        public string Name => ParentModule?.Name;

        public string AppName => GetTrayName();
        public string AppFolder => ParentModule?.AppFolder;
        public string CacheFolder => ParentModule?.CacheFolder;
        public string PackageName => ParentModule?.PackageName;
        public string PackageDirectoryName => ParentModule?.PackageDirectoryName;
        public string RootUpdateLocation { get; set; }
        public string UpdateLocation { get; set; }
        public bool UpdateAvailable
        {
            get
            {
                // Without a parent module this reads false and the setter does nothing.
                return ParentModule != null && ParentModule.UpdateAvailable;
            }

            set
            {
                if (ParentModule != null)
                {
                    ParentModule.UpdateAvailable = value;
                }
            }
        }
        public string NewVersion
        {
            get
            {
                // Forwards to the parent module; reads null and ignores writes when no parent has
                // been set.
                return ParentModule?.NewVersion;
            }

            set
            {
                if (ParentModule != null)
                {
                    ParentModule.NewVersion = value;
                }
            }
        }

        public ModulesManager ModuleManager
        {
            get
            {
                // Same forwarding rule as NewVersion: null with no parent, and a set without a
                // parent is dropped.
                return ParentModule?.ModuleManager;
            }

            set
            {
                if (ParentModule != null)
                {
                    ParentModule.ModuleManager = value;
                }
            }
        }

        public ServicePolicy Policy
        {
            get
            {
                return svcPolicy;
            }

            // Every assignment re-enforces the policy right away; assigning null only logs and
            // returns inside EnforcePolicy.
            set
            {
                svcPolicy = value;
                EnforcePolicy();
            }
        }

        /// <summary>
        /// Tracks the tray processes started or found per session (see StartEATray); KillProcesses
        /// triggers all switches and Close shuts it down.
        /// </summary>
        private readonly KillSwitchManager killSwitchManager = new KillSwitchManager();
        private ServicePolicy svcPolicy;

        /// <summary>
        /// Serializes EnforcePolicy so overlapping policy updates can't launch duplicate trays in
        /// one session.
        /// </summary>
        private object sync = new object();

        /// <summary>
        /// Static, so every instance and the static uninstall path share it, and the last
        /// Initialize call wins. While it is empty, GetTrayName checks "EATray.exe" relative to the
        /// current working directory.
        /// </summary>
        static string _trayFolder = string.Empty;

        public TrayModule()
        {
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            //Returning null designates an infinite non-expiring lease.
            //We must therefore ensure that RemotingServices.Disconnect() is called when
            //it's no longer needed otherwise there will be a memory leak.
            return null;
        }

        public void Initialize(IEAEngineInternal engine)
        {
            this.Engine = engine;
        }

        /// <summary>
        /// Stores the engine first, then the parent; a missing parent or parent folder leaves the
        /// shared tray folder as an empty string, not null.
        /// </summary>
        public void Initialize(IEAEngineInternal engine, IEAModule parentModule)
        {
            Initialize(engine);
            ParentModule = parentModule;

            var folder = parentModule != null ? parentModule.AppFolder : null;
            if (folder == null)
            {
                folder = string.Empty;
            }

            _trayFolder = folder;
        }

        /// <summary>
        /// Two steps in a fixed order: first the tray config is copied from the cached "unloaded"
        /// package folder, then a ".clean" config beside the install, if present, replaces it. The
        /// clean copy therefore wins whenever both exist. Errors in the first copy are not caught
        /// here and reach the caller.
        /// </summary>
        public void Update()
        {
            string tempPkgFolderPath = Path.Combine(CacheFolder, "unloaded", PackageDirectoryName);
            var trayName = GetTrayName();
            var trayConfigFile = trayName + ".exe.config";
            var trayConfigFullPath = Path.Combine(AppFolder, trayConfigFile);
            var trayConfigCleanFullPath = Path.Combine(AppFolder, trayConfigFile + ".clean");

            var cacheDI = new DirectoryInfo(tempPkgFolderPath);
            var installDI = new DirectoryInfo(AppFolder);
            // Both the install folder and the cached package folder must exist; otherwise the
            // package copy is skipped and only the clean-config step can still run.
            if (installDI.Exists && cacheDI.Exists)
            {
                var srcPath = Path.Combine(tempPkgFolderPath, trayConfigFile);
                if (File.Exists(srcPath))
                {
                    File.Copy(srcPath, trayConfigFullPath, true);
                }
            }

            if (installDI.Exists && File.Exists(trayConfigCleanFullPath))
            {
                try
                {
                    // If deleting the live config fails, for example because it is locked, it is
                    // renamed to "<config>.old" so the clean copy can still be written under the
                    // original name.
                    try
                    {
                        File.Delete(trayConfigFullPath);
                        log.Info($"Deleted {trayConfigFullPath}");
                    }
                    catch (Exception)
                    {
                        string fileNameOld = $"{trayConfigFullPath}.old";
                        log.Info($"Moving {trayConfigFullPath} to {fileNameOld}");

                        // An earlier ".old" file is removed first because File.Move fails when the
                        // target already exists.
                        if(File.Exists(fileNameOld))
                            File.Delete(fileNameOld);

                        File.Move(trayConfigFullPath, fileNameOld);
                    }

                    // Copies without overwrite; this works because the target was just deleted or
                    // moved away, and if neither happened the outer catch logs the failure.
                    File.Copy(trayConfigCleanFullPath, trayConfigFullPath);
                    log.Info($"Updated {trayConfigFullPath}");
                }
                catch (Exception ex)
                {
                    log.Error($"Failed to update {trayConfigFullPath}", ex);
                }
            }
        }

        /// <summary>
        /// Static flag shared with EnforcePolicy: while it is set, policy enforcement returns early
        /// so no new tray process is launched during teardown.
        /// </summary>
        protected static bool IsUninstalling { get; set; } = false;

        public IEnumerable<ResultType> Subscriptions
        {
            // Returns a new empty list on each read, so this module subscribes to no result types.
            get { return new List<ResultType>(); }
        }

        private static readonly ILog log = LogManager.GetLogger("TrayModule");

        /// <summary>
        /// Static, so it can run without an initialized instance; it still resolves the name
        /// through the shared tray folder. A call made while one is already running returns at
        /// once. The finally block clears the flag even if process enumeration throws, so later
        /// policy enforcement isn't blocked.
        /// </summary>
        public static void UninstallModules()
        {
            if (IsUninstalling)
            {
                return;
            }

            try
            {
                var trayName = GetTrayName();
                IsUninstalling = true;
                //Stop all processes, so we don't leave Tray UI process alive after uninstall

                var processes = System.Diagnostics.Process.GetProcessesByName(trayName);
                log.Info($"UninstallModules - Terminate each running '{trayName}' process");
                if (processes.Any())
                {
                    log.Info($"UninstallModules - Still some {trayName} processes running : {processes.Count()} still running");
                    // Terminations run concurrently on PLINQ worker threads, one call per process
                    // id.
                    processes.Select(p => p.Id).AsParallel()
                    .ForAll(pid =>
                    {
                        TerminateSingleProcess(pid);
                        log.Info($"UninstallModules - Terminated process #{pid}");
                    }
                    );
                }

                // Final solution: Cleanup the registry during uninstall
                CleanupRegistry();
            }
            finally
            {
                IsUninstalling = false;
            }
        }

        /// <summary>
        /// Unlike UninstallModules, this path does not set the uninstall flag, so a policy
        /// assignment running at the same time could relaunch a tray.
        /// </summary>
        public void Uninstall()
        {
            KillProcesses();
            CleanupRegistry();
        }

        /// <summary>
        /// Kill switches fire first for the processes this module monitors; any process still found
        /// by name afterwards is terminated directly by id.
        /// </summary>
        public void KillProcesses()
        {
            log.Info($@"Start closing all running {AppName} processes.");
            this.killSwitchManager.TriggerAllSwitches();

            var trayProcess1 = System.Diagnostics.Process.GetProcessesByName(AppName);
            if (trayProcess1.Any())
            {
                log.Info($"Still some {AppName} processes running : {trayProcess1.Count()} still running");
                trayProcess1.Select(p => p.Id).AsParallel()
                .ForAll(pid =>
                    {
                        TerminateSingleProcess(pid);
                    }
                );
            }
        }

        /// <summary>
        /// Each failure is logged and never thrown. When OpenProcess returns no handle but the last
        /// error is zero, termination is still attempted. WTSTerminateProcess is given IntPtr.Zero
        /// as the server handle, which means the local server, and an exit code of 0. Any handle
        /// that was opened is closed in finally.
        /// </summary>
        private static void TerminateSingleProcess(int pid)
        {
            IntPtr hProcess = IntPtr.Zero;
            try
            {
                log.Debug($@"MachineImpl.OpenProcess");
                hProcess = MachineImpl.OpenProcess(MachineImpl.ProcessAccessFlags.All, true, pid);
                if (hProcess == IntPtr.Zero)
                {
                    uint err = MachineImpl.GetLastError();
                    if (err > 0)
                    {
                        var we = new Win32Exception((int)err);
                        log.Warn($@"TerminateSingleProcess - OpenProcess failed : code={err} msg={we.Message}");
                        return;
                    }
                }

                log.Debug($@"MachineImpl.WTSTerminateProcess");
                if (!WindowSession.Native.WTSTerminateProcess(IntPtr.Zero, pid, 0))
                {
                    uint err = MachineImpl.GetLastError();
                    if (err > 0)
                    {
                        var we = new Win32Exception((int)err);
                        log.Warn($@"TerminateSingleProcess - WTSTerminateProcess failed : code={err} msg={we.Message}");
                    }
                }

            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            finally
            {
                if (hProcess != IntPtr.Zero)
                {
                    WindowsKernelImports.CloseHandle(hProcess);
                }
            }
        }

        public void Close()
        {
            this.killSwitchManager.Close();
        }

        public void EnforcePolicy()
        {
            // The lock covers the whole method, including the per-session launch loop, so a second
            // policy update waits until the first has finished starting trays.
            lock (this.sync)
            {
                if (IsUninstalling)
                {
                    log.Warn("Enforce policy called during uninstall");
                    return;
                }

                if (this.svcPolicy != null)
                {
                    // The options are copied into a separate EndpointUIOptions object, so the
                    // value sent to the engine doesn't share the policy instance.
                    var epOpts = new EndpointUIOptions()
                    {
                        ShowTrayIcon = this.svcPolicy.EndpointInterfaceOptions.ShowTrayIcon,
                        DisplayRTPEvents = this.svcPolicy.EndpointInterfaceOptions.DisplayRTPEvents,
                        AllowCheckForUpdates = this.svcPolicy.EndpointInterfaceOptions.AllowCheckForUpdates,
                        AllowRunThreatScan = this.svcPolicy.EndpointInterfaceOptions.AllowRunThreatScan,
                        ShowThreatScanShortcuts = this.svcPolicy.EndpointInterfaceOptions.ShowThreatScanShortcuts,
                        AllowServiceStop = this.svcPolicy.EndpointInterfaceOptions.AllowServiceStop,
                        LimitEndpointAgentControl = this.svcPolicy.EndpointInterfaceOptions.LimitEndpointAgentControl,
                        DisplayDCEvents = this.svcPolicy.EndpointInterfaceOptions.DisplayDCEvents,
                    };

                    // The engine is notified of the UI options and the registration status before
                    // any tray is launched, and only when a policy is present.
                    this.FireUpdateEndpointInterfaceOptions(epOpts);
                    this.FireUpdateEndpointRegDetails();
                }
                else
                {
                    log.Info("Policy has not yet been populated, return");
                    return;
                }

                // For each active desktop user session, launch a tray process if none is running yet
                try
                {
                    // The profile list key is opened only as a precondition; if it can't be
                    // opened, the thrown exception goes to the outer catch and no session is
                    // processed.
                    var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                    if (regKey == null)
                    {
                        throw new Exception(@"Failed to open Registry Hive=[HLKM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList]");
                    }

                    var processName = GetTrayName();
                    var fileName = Path.Combine(AppFolder, processName + ".exe");
                    // Becomes false when either the policy or its ShowTrayIcon value is null.
                    var showTrayIcon = (svcPolicy?.EndpointInterfaceOptions.ShowTrayIcon).GetValueOrDefault();

                    log.Info($"EnforceEndpointInterfacePolicy - ShowTrayPolicy setting = {showTrayIcon}");

                    var sessionInfos = WindowSession.ListSessionsInfo();
                    foreach (var sessionInfo in sessionInfos)
                    {
                        // Each session has its own try, so one failing session doesn't stop the
                        // loop for the others.
                        try
                        {
                            var userName = WindowSession.GetUsernameBySessionId(sessionInfo.SessionID);
                            log.Debug($"EnforceEndpointInterfacePolicy --- SessionId: {sessionInfo.SessionID} | " +
                                $"UserName: {userName} | WinStation: { sessionInfo.pWinStationName} | State: {sessionInfo.State}");

                            // skip if username is empty
                            if (string.IsNullOrEmpty(userName))
                            {
                                continue;
                            }

                            string userSid = WindowSession.GetSidForSessionId(sessionInfo.SessionID);

                            // Only sessions in the Active state get a tray; disconnected and other
                            // states are logged above but left alone.
                            if (sessionInfo.State == WindowSession.Native.WTS_CONNECTSTATE_CLASS.WTSActive)
                            {
                                log.Info($"EnforceEndpointInterfacePolicy ({userSid}) --- SessionId: {sessionInfo.SessionID} | " +
                                    $"UserName: {userName} | WinSta: {sessionInfo.pWinStationName} | State: {sessionInfo.State}");

                                StartEATray(sessionInfo.SessionID, userSid, userName, processName, fileName, string.Empty);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error($"EnforceEndpointInterfacePolicy - Failure during processing SessionsInfo for " +
                                $" SessionId: {sessionInfo.SessionID} | State: {sessionInfo.State}", ex);
                        }
                    }

                    return;
                }
                catch (Exception ex)
                {
                    log.Error("EnforceEndpointInterfacePolicy - Unexpected failure", ex);
                }
            }
        }

        /// <summary>
        /// Order matters: the runtime check, then adopting an existing process in the session, then
        /// the file check, then the launch. Both an adopted and a newly started process are
        /// registered with the kill switch manager under the session id and user SID. Every
        /// exception is logged and swallowed.
        /// </summary>
        private void StartEATray(uint sessionId, string userSid, string userName, string processName, string trayExe, string commandLine)
        {
            try
            {
                log.Info($"StartEATray --- ShowTrayIcon() ==> SessionId: {sessionId}  | UserName: {userName}");

                var isV2Tray = System.Diagnostics.FileVersionInfo.GetVersionInfo(trayExe).FileVersion.StartsWith("2");
                // Matches the runtime module by exact type, and any null along the chain counts as
                // not ready.
                var dotnetHostModule = this.Engine.ModulesManager?.Modules?.Values?.FirstOrDefault(x => x.GetType() == typeof(RuntimeModule));
                var runtimeModule = dotnetHostModule as RuntimeModule;
                var isDotnetReady = runtimeModule?.IsValid() ?? false;

                // Only a v2 tray needs the runtime; other versions launch even when the runtime
                // module is missing or invalid.
                if (isV2Tray && !isDotnetReady)
                {
                    log.Info("Tray cannot be started, because runtime is missing or invalid... waiting for a valid runtime");
                    return;
                }

                // check if EATray process already running for given session
                var processes = System.Diagnostics.Process.GetProcessesByName(processName);
                // Matches on session id, so a tray running in another session doesn't block a
                // launch here; a process already found is only registered for monitoring.
                var trayProcess = processes.FirstOrDefault(p => p.SessionId == sessionId);
                if (trayProcess != null)
                {
                    log.Debug($"StartEATray --- SessionId: {sessionId} | UserName: {userName} | Process [{processName}] already running.");
                    this.killSwitchManager.Monitor(trayProcess.Id, (int)sessionId, userSid);
                    return;
                }
                else
                {
                    log.Debug($"StartEATray --- Process [{processName}] is not running in {sessionId}.");
                }

                if (!File.Exists(trayExe))
                {
                    log.Info("Tray not found... waiting for download from sirius");
                    return;
                }

                // launch EATray.exe in given session
                var environmentVars = new Dictionary<string, string> { { @"DOTNET_ROOT", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime") } };

                var osv = this.Engine.OSVersion.Version;
                // Both parts are compared separately: 6.1 and 5.1 pass and get the extra
                // variables, while 6.3 fails because its minor part 3 is above 2, and 10.0 fails
                // because its major part 10 is above 6.
                if (osv.Major <= 6 && osv.Minor <= 2)
                {
                    environmentVars.Add(@"DOTNET_GCName", "clrgc.dll");
                    environmentVars.Add(@"DOTNET_EnableWriteXorExecute", "0");
                }

                // Starts the tray inside the target session with the extra environment variables;
                // a null result means the launch failed and nothing is monitored.
                var proc = WindowSession.CreateProcess(sessionId, trayExe, commandLine, environmentVars);
                if (proc != null)
                {
                    log.Debug($"StartEATray --- SessionId: {sessionId} | UserName: {userName} | Process [{processName}] started successfully.");
                    this.killSwitchManager.Monitor(proc.Id, (int)sessionId, userSid);
                    return;
                }
                else
                {
                    log.Warn($"StartEATray --- SessionId: {sessionId} | UserName: {userName} | Process [{processName}] failed to launch.");
                }
            }
            catch (Exception ex)
            {
                log.Error("Error starting process for " + userName, ex);
            }
        }

        /// <summary>
        /// Order: the machine-wide tray key first, then the Run entry of each account profile, then
        /// the .DEFAULT hive. Each per-user step has its own catch, so one failing SID doesn't stop
        /// the rest.
        /// </summary>
        private static void CleanupRegistry()
        {
            try  // stop Oops
            {
                // Clean up the machine-wide tray settings
                RemoveRegistryLocalMachineSettings();

                // Get the list of user defined subkeys (users with SIDs) -- some will be local others are domain users
                var regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                if (regKey == null)
                {
                    throw new Exception(@"Failed to open Registry Hive=[HLKM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList]");
                }

                // Only profile SIDs starting with "S-1-5-21" are handled, so built-in service
                // profiles are left out.
                var userSids = regKey.GetSubKeyNames().Where(r => r.StartsWith("S-1-5-21"));
                foreach (var userSid in userSids)
                {
                   try
                    {
                        var sidCtx = new SecurityIdentifier(userSid);
                        // The translation acts as a filter: a SID that can't be mapped to an
                        // account throws, and its Run entry is not touched. The account value
                        // itself is not used after that.
                        var account = (NTAccount)sidCtx.Translate(typeof(NTAccount));
                        RemoveRegistryRunSettingForSid(userSid);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }

                try
                {
                    // Also clears the entry in the .DEFAULT hive, handled the same way as a user
                    // SID.
                    RemoveRegistryRunSettingForSid(@".DEFAULT");
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Builds "&lt;sid&gt;\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", for example
        /// ".DEFAULT\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", and removes the entry named
        /// after the tray. A loaded hive is edited directly. Otherwise the per-SID helper runs
        /// inside a scope holding the backup and restore privileges. Errors are logged and not
        /// thrown.
        /// </summary>
        private static void RemoveRegistryRunSettingForSid(string userSid)
        {
            log.Debug("RemoveRegistryRunForSid --- Args: userSid=" + userSid);

            var trayName = GetTrayName();
            var keyRegistryRunForUser = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            var userSpecificRunKeyName = userSid + @"\" + keyRegistryRunForUser;
            log.Debug("RemoveRegistryRunForSid --- userSpecificRunKeyName: " + userSpecificRunKeyName);

            try
            {
                if (HKUsersRegistryHelper.CanOpenKey(userSpecificRunKeyName))
                {
                    HKUsersRegistryHelper.HKeyUsersDeleteKey(userSpecificRunKeyName, trayName);
                    log.Debug("RemoveRegistryRunForSid --- remove key " + trayName);
                }
                else
                {
                    log.Debug($@"RemoveRegistryRunForSid --- The user-specific hive [HKU\{userSpecificRunKeyName}] is offline.");
                    var privileges = new string[] { "SeBackupPrivilege", "SeRestorePrivilege" };
                    using (PrivilegeScope.Create(privileges))
                    {
                        HKUsersRegistryHelper.HKeyUserDeleteKeyForSid(userSid, keyRegistryRunForUser, trayName);
                        log.Debug($@"RemoveRegistryRunForSid --- UserSid: {userSid} | Removed RegKey {trayName}");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// Deletes the whole EATray subtree, then deletes the parent key too if it has no subkeys
        /// left. Only subkeys are counted, so values stored in the parent don't keep it alive.
        /// </summary>
        private static void RemoveRegistryLocalMachineSettings()
        {
            var strRegistryEndpointAgent = @"SOFTWARE\Draberia";
            var specificSubKeyName = strRegistryEndpointAgent + @"\" + "EATray";
            log.Debug("RemoveRegistryTrayLocalMachineSettings --- SpecificSubKeyName: " + specificSubKeyName);

            try
            {
                // DeleteSubKeyTree throws when the key doesn't exist; the catch then logs it, and
                // the parent-key cleanup is skipped for that call.
                Registry.LocalMachine.DeleteSubKeyTree(specificSubKeyName); // since we don't know what's residing in all what's inside this key, we applied the DeleteSubKeyTree method
                log.Debug("RemoveRegistryTrayLocalMachineSettings --- removed SpecificSubKeyName " + specificSubKeyName);

                var regKey = Registry.LocalMachine.OpenSubKey(strRegistryEndpointAgent);

                if (regKey != null)
                {
                    // The count is read before the handle is released, and the deletion below goes
                    // through Registry.LocalMachine, not this handle.
                    var subKeyCount = regKey.SubKeyCount;
                    regKey.Close();
                    regKey.Dispose();
                    regKey = null;

                    if (subKeyCount == 0)
                    {
                        // clean that Draberia registry subkey when contained keys are empty
                        Registry.LocalMachine.DeleteSubKey(strRegistryEndpointAgent);
                        log.Debug("RemoveRegistryTrayLocalMachineSettings --- removed SpecificSubKeyName " + strRegistryEndpointAgent);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(MethodBase.GetCurrentMethod().Name, ex);
            }
        }


        /// <summary>
        /// Static and driven only by the shared tray folder: if "&lt;folder&gt;\EATray.exe" exists
        /// the name is "EATray", otherwise "Endpoint Agent Tray". The result is used both as the
        /// process name for lookups and as the executable and config file base name.
        /// </summary>
        internal static string GetTrayName()
        {
            var maxTrayPath = Path.Combine(_trayFolder, "EATray.exe");
            if (!File.Exists(maxTrayPath))
            {
                // Min Tray scenario
                return EndpointAgentTrayName_1;
            }

            // Max Tray scenario
            return EndpointAgentTrayName_2;
        }

        private bool IsSharingViolation(Win32Exception we)
        {
            return we != null && we.NativeErrorCode == 32; // Sharing Violation
        }

        private bool IsPathNotFound(Win32Exception we)
        {
            return we != null && we.NativeErrorCode == 3; // Path Not Found
        }

        private bool IsSystemException_TrustedRelationshipFailure(Exception ex, int hr)
        {
            if (ex is SystemException && hr == -2147023107)
            {
                return true;
            }

            return false;
        }

        public void SessionChanged(int sessionId) 
        {
        }

        private void FireUpdateEndpointInterfaceOptions(EndpointUIOptions options)
        {
            // Hands the options to the engine's FireUpdateEndpointInterfaceOptions through
            // InterfaceWrapper.Execute, passing the module's log along with the engine.
            InterfaceWrapper.Execute<IEAEngineInternal>(this.Engine, log, (ipcEvents) => {
                ipcEvents.FireUpdateEndpointInterfaceOptions(options);
            });
        }
        private void FireUpdateEndpointRegDetails()
        {
            // Same wrapper pattern as above, asking the engine to fire a registration status
            // update.
            InterfaceWrapper.Execute<IEAEngineInternal>(this.Engine, log, (ipcEvents) => {
                ipcEvents.FireUpdateRegistrationStatus();
            });
        }

        public void HandleResult(CommandContext commandContext, ResultType resultType, string jsonData)
        {
        }

        // Command and Result filtering methods
        public bool IsCommandSupported(CommandContext command) => true;

        /// <summary>
        /// With IsCommandSupported returning true, every command is accepted and none is excluded.
        /// </summary>
        public bool IsCommandExcluded(CommandContext command) => false;
    }
}
