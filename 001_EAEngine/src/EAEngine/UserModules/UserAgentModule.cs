/*
 * Runs the user-side agent components, a tray module and a shell-extension module, as one engine
 * module. It forwards policy and update locations to both, starts an IPC pipe processor on
 * Initialize, and replaces package files on Update. Update runs on a long-running task under the
 * static _updateLock. It first stops the running processes, asking the engine through a boomerang
 * command to turn self protection off when the engine can take commands. It then backs up the app
 * folder to a cache "unloaded" folder, fills the app folder from UpdateLocation, and copies the
 * backup back if that fails. EnforcePolicy tries the same lock for only 50 ms, and HandleResult
 * signals the event the self-protection wait blocks on.
 */
using EACommon.Security;
using EAEngine.Commands;
using EAEngine.Configuration;
using EAEngine.Engine;
using EAEngine.Pipes;
using log4net;
using log4net.Util;
using BribeTro;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.UserModules
{
    class UserAgentModule : MarshalByRefObject, IEAModule, ISubscribeToResults, IFilterCommands
    {
        private static readonly ILog _log = LogManager.GetLogger("UserAgentModule");
        /// <summary>
        /// Cancelled by Close. It stops the IPC pipes, makes a queued Update skip its work, and
        /// wakes the self-protection wait.
        /// </summary>
        private readonly CancellationTokenSource _cancelSource = new CancellationTokenSource();
        /// <summary>
        /// Serializes EnforcePolicy calls made from different threads.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Set by HandleResult when the self-protection-off command reports back, and reset before
        /// each new request.
        /// </summary>
        private readonly ManualResetEventSlim _readyToKillProcesses = new ManualResetEventSlim(false);
        private readonly TrayModule _tray = new TrayModule();
        private readonly ShellExtensionModule _shellExtension = new ShellExtensionModule();
        /// <summary>
        /// Static lock guarding _selfProtectRequestResult between the result-handling thread and
        /// the waiting update thread.
        /// </summary>
        private static readonly object _selfProtect = new object();
        /// <summary>
        /// Public and static, so all instances share one lock. Update holds it for its whole body,
        /// while EnforcePolicy only tries it for 50 ms.
        /// </summary>
        public static readonly object _updateLock = new object();
        private IIPCPipes _pipes;
        private PipeProcessor _pipeProcessor;
        private string _rootUpdateLocation;
        private ServicePolicy _svcPolicy;
        private const string SolsaRixThreatScan = "SolsaRix Threat Scan";

        /// <summary>
        /// True only when the self-protection-off command reported success. It is cleared before
        /// each request.
        /// </summary>
        private bool _selfProtectRequestResult;
        private string _updateLocation;

        internal const string SelfProtectionOffCommand = "command.threat.selfprotection.off";
        internal const string SelfProtectionDefaultCommand = "command.threat.selfprotection.default";
        private const string EventMachineSyncCommand = "event.machine.sync";
        private const string RefreshAgentInfoCommand = "command.agent.info.refresh";

        /// <summary>
        /// Combines the engine root folder with Name, so a root of C:\Agent gives
        /// C:\Agent\UserAgent. Before Initialize sets Engine it logs a warning and returns null.
        /// </summary>
        public string AppFolder
        {
            get
            {
                if(Engine != null)
                {
                    return Path.Combine(Engine.RootFolder, Name);
                }

                _log.Warn("AppFolder property detected that Engine instance is null");
                return null;
            }
        }

        public string AppName => "UserAgent";

        public string CacheFolder { get; private set; }

        public IEAEngineInternal Engine { get; private set; }

        public ModulesManager ModuleManager { get; set; }

        public string Name => "UserAgent";

        public string NewVersion { get; set; }

        public string PackageDirectoryName => "UserAgent";

        /// <summary>
        /// A loaded RuntimeModule with major version 0 selects the name without an architecture
        /// suffix. Otherwise the suffix follows the engine's process architecture, and any
        /// architecture other than x86, x64 or Arm64 throws ArgumentOutOfRangeException.
        /// </summary>
        public string PackageName
        {
            get
            {
                var isTestCertUpdater = Engine.ModulesManager.Modules.Values.FirstOrDefault(x => x.GetType() == typeof(RuntimeModule));
                if (isTestCertUpdater != null && isTestCertUpdater.Version.Major == 0)
                {
                    return "epa.win.useragent"; // no arch
                }

                switch (Engine.ProcessArchitecture)
                {
                    case Architecture.X86:
                        return "epa.win.useragent.x86";
                    case Architecture.X64:
                        return "epa.win.useragent.x64";
                    case Architecture.Arm64:
                        return "epa.win.useragent.a64";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public IEAModule ParentModule { get; }

        public ServicePolicy Policy
        {
            get => _svcPolicy;
            set
            {
                // Setting the policy also pushes it to both sub-modules, so they enforce the same
                // policy.
                _svcPolicy = value;
                _tray.Policy = value;
                _shellExtension.Policy = value;
            }
        }

        public string RootUpdateLocation
        {
            get => _rootUpdateLocation;

            set
            {
                // An unchanged value is not forwarded to the sub-modules again.
                if (_rootUpdateLocation == value) return;

                _rootUpdateLocation = value;
                _tray.RootUpdateLocation = value;
                _shellExtension.RootUpdateLocation = value;
            }
        }

        public bool UpdateAvailable { get; set; }
        /// <summary>
        /// Static, so it is shared by all instances. Update sets it true before the file swap and
        /// false after both sub-modules have updated.
        /// </summary>
        public static bool IsUpdating = false;
        public static bool IsUninstalling { get; set; }

        public string UpdateLocation
        {
            get => _updateLocation;

            set
            {
                if (_updateLocation == value) return;

                _updateLocation = value;
                _tray.UpdateLocation = value;
                _shellExtension.UpdateLocation = value;
            }
        }

        /// <summary>
        /// The reported version comes from the tray module.
        /// </summary>
        public Version Version => _tray.Version;

        /// <summary>
        /// Must run before the other members use Engine. It starts the pipe listener bound to
        /// _cancelSource, places CacheFolder under the engine data folder, and initializes both
        /// sub-modules with this module as parent.
        /// </summary>
        public void Initialize(IEAEngineInternal engine)
        {
            Engine = engine;
            _pipes = new IPCPipes(_cancelSource.Token);
            _pipeProcessor = new PipeProcessor(_pipes, Engine, new FileVerifier());
            _pipes.Start();

            CacheFolder = Path.Combine(Engine.DataFolder, "Cache");

            _tray.Initialize(engine, this);
            _shellExtension.Initialize(engine, this);
        }

        public void Update()
        {
            if (IsUninstalling)
            {
                _log.Warn(@"Update called during uninstall");
                return;
            }

            // The work runs on a long-running task, so Update returns at once and callers get no
            // completion signal.
            Task.Factory.StartNew(() =>
            {
                var needRollback = false;
                var updateComplete = false;
                // Holding _updateLock for the whole body makes a concurrent EnforcePolicy give up
                // after 50 ms instead of acting on half-replaced files.
                lock (_updateLock)
                {
                    // If Close ran before this thread took the lock, everything is skipped,
                    // including the final EnforcePolicy.
                    if (_cancelSource.IsCancellationRequested) return;

                    try
                    {
                        // Self protection is switched off through the engine only when it can
                        // process commands; otherwise processes are killed directly. A failure
                        // here is logged and the update still goes on.
                        if (Engine.ReadyToProcessCommands)
                        {
                            KillProcessesWithProtectionDisabled();
                        }
                        else
                        {
                            KillProcesses();
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error(@"KillProcesses error", ex);
                    }

                    try
                    {
                        IsUpdating = true;
                        _log.Debug("UpdateLocation: " + UpdateLocation);

                        var cacheFolderPath = Path.Combine(CacheFolder, "unloaded");

                        // Failing to create the parent folder is only logged; the package folder
                        // created below would then raise the error to the outer catch.
                        if (!Directory.Exists(cacheFolderPath))
                        {
                            try
                            {
                                _log.Debug("Creating directory Unload: " + cacheFolderPath);
                                Directory.CreateDirectory(cacheFolderPath);
                                _log.Debug("Created directory Unload: " + cacheFolderPath);
                            }
                            catch (Exception e)
                            {
                                _log.Info(@"Error updating tray process could not create unload dir", e);
                            }
                        }

                        var unloadFolderPath = Path.Combine(CacheFolder, "unloaded", PackageDirectoryName);

                        if (Directory.Exists(unloadFolderPath))
                        {
                            _log.Debug("Delete Directory Unload: " + unloadFolderPath);
                            Directory.Delete(unloadFolderPath, true);
                        }
                        Directory.CreateDirectory(unloadFolderPath);

                        if (Directory.Exists(AppFolder))
                        {
                            _log.Debug("MoveTo  App: " + AppFolder + " => Unload: " + unloadFolderPath);

                            // Only top-level files are copied; subfolders of the app folder are
                            // not backed up.
                            foreach (var filePath in Directory.EnumerateFiles(AppFolder))
                            {
                                var tempFilePath = Path.Combine(unloadFolderPath, Path.GetFileName(filePath));
                                File.Copy(filePath, tempFilePath, true);
                            }

                            // Rollback is armed only after a backup of an existing app folder has
                            // been taken.
                            needRollback = true;
                        }
                        else
                        {
                            Directory.CreateDirectory(AppFolder);
                        }

                        // Without an update folder nothing new is installed, and the finally block
                        // restores the backup, if one was armed, and then enforces policy.
                        if (Directory.Exists(UpdateLocation))
                        {
                            _log.Info("Delete content from " + AppFolder);

                            try
                            {
                                // Errors are ignored, so files that could not be removed are
                                // handled one by one in the loop below.
                                Directory.Delete(AppFolder, true);
                            }
                            catch
                            {
                            }

                            Directory.CreateDirectory(AppFolder);

                            _log.Info("MoveTo  Update: " + UpdateLocation + " =>  App: " + AppFolder);

                            foreach (var trayFilePath in Directory.EnumerateFiles(UpdateLocation))
                            {
                                var trayFile = Path.GetFileName(trayFilePath);
                                var destPath = Path.Combine(AppFolder, trayFile);

                                // A file that cannot be deleted, such as one still in use, is
                                // renamed to name.old, replacing any earlier .old file, so the new
                                // copy can take the original name.
                                if (File.Exists(destPath))
                                {
                                    try
                                    {
                                        File.Delete(destPath);
                                    }
                                    catch (Exception)
                                    {
                                        if (File.Exists(destPath + ".old"))
                                        {
                                            File.Delete(destPath + ".old");
                                        }

                                        File.Move(destPath, destPath + ".old");
                                    }
                                }

                                File.Copy(trayFilePath, destPath, true);
                            }

                            // Delete systray file if there's an update to the file
                            var systrayFiles = Directory.EnumerateFiles(unloadFolderPath).Where(x => x.Contains("Endpoint Agent Tray")).ToList();
                            // Backed-up files whose full path contains "Endpoint Agent Tray" are
                            // removed from the app folder only when an update file's path contains
                            // "EATray". The match is on the whole path, not just the file name.
                            var systrayUpdateFiles = Directory.EnumerateFiles(UpdateLocation).Where(x => x.Contains("EATray")).ToList();

                            if (systrayUpdateFiles.Any())
                            {
                                foreach (var systrayFile in systrayFiles)
                                {
                                    var CurrentFilePath = Path.GetFileName(systrayFile);
                                    var destPath = Path.Combine(AppFolder, CurrentFilePath);

                                    try
                                    {
                                        if (File.Exists(destPath))
                                        {
                                            File.Delete(destPath);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        _log.Error($"Error deleting file {CurrentFilePath} from {AppFolder}.", e);
                                        // Move it out of the way
                                        if (File.Exists(destPath + ".old"))
                                        {
                                            File.Delete(destPath + ".old");
                                        }

                                        // If deletion fails, the file is moved aside to .old the
                                        // same way as in the copy loop above.
                                        File.Move(destPath, destPath + ".old");
                                    }
                                }

                                // Copy any new tray files to the location of the system's tray
                                foreach (var systrayUpdateFile in systrayUpdateFiles)
                                {
                                    var currentSystrayUpdateFile = Path.GetFileName(systrayUpdateFile);

                                    try
                                    {
                                        var newFilePath = Path.Combine(AppFolder, currentSystrayUpdateFile);

                                        // New tray files are copied only if the earlier loop did
                                        // not already write them; copy errors are logged and the
                                        // next file is tried.
                                        if (!File.Exists(newFilePath))
                                        {
                                            File.Copy(systrayUpdateFile, newFilePath, true);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        _log.Error($"Could not copy file {currentSystrayUpdateFile} to {AppFolder}.", e);
                                    }
                                }
                            }

                            // The sub-modules update only once the app folder holds the new files.
                            // Success then disarms the rollback.
                            _shellExtension.Update();
                            _tray.Update();
                            IsUpdating = false;

                            updateComplete = true;
                            needRollback = false;
                        }
                        else
                        {
                            _log.Error("Update location is empty!  " + UpdateLocation);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the swap are logged here; the finally block decides
                        // whether to roll back.
                        _log.Error(ex);
                    }
                    finally
                    {
                        try
                        {
                            // Rollback runs only when the swap did not finish and a backup exists,
                            // for example when a copy from UpdateLocation throws partway through.
                            if (!updateComplete && needRollback)
                            {
                                _log.Debug("ROLLBACK available");
                                var unloadFolderPath = Path.Combine(CacheFolder, "unloaded", PackageDirectoryName);

                                if (Directory.Exists(unloadFolderPath))
                                {
                                    var appDirInfo = new DirectoryInfo(AppFolder);

                                    if (Directory.Exists(AppFolder))
                                    {
                                        try
                                        {
                                            appDirInfo.Delete(true);
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    // The app folder is recreated empty and refilled from the
                                    // backup. A failed copy of one file is logged and the rest
                                    // continue.
                                    Directory.CreateDirectory(AppFolder);

                                    _log.Info("ROLLBACK!  MoveTo Unloaded: " + unloadFolderPath + " => App: " + AppFolder);
                                    foreach (var currentFilePath in Directory.EnumerateFiles(unloadFolderPath))
                                    {
                                        var tempFile = Path.GetFileName(currentFilePath);
                                        try
                                        {
                                            _log.Debug("Copy back " + tempFile + " from " + unloadFolderPath + " to " + AppFolder);
                                            File.Copy(currentFilePath, Path.Combine(AppFolder, tempFile), true);
                                        }
                                        catch (Exception e)
                                        {
                                            _log.Error("Could not copy " + tempFile, e);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _log.Error(@"During ROLLBACK ", e);
                        }
                        finally
                        {
                            _log.Info(@"Restart " + AppName + " processes using policy enforcement.");
                            // Runs on every path once the lock was taken, whether the update
                            // succeeded, rolled back or failed. Monitor locks are reentrant, so
                            // the 50 ms TryEnter inside EnforcePolicy succeeds on this thread.
                            EnforcePolicy();
                        }
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        public void EnforcePolicy()
        {
            lock (_sync)
            {
                if (IsUninstalling)
                {
                    _log.Warn(@"Enforce policy called during uninstall");
                    return;
                }

                var lockTaken = false;
                try
                {
                    // Add in deadlock timeout to avoid hang when service
                    // is shutting down
                    System.Threading.Monitor.TryEnter(_updateLock,50, ref lockTaken);
                    // If an update holds the lock for more than 50 ms, enforcement is skipped
                    // here; the update calls EnforcePolicy itself when it ends.
                    if (!lockTaken)
                    {
                        _log.Debug(@"Unable to obtain updateLock due to update in progress. Policy enforcement will proceed when update completes");
                        return;
                    }

                    // The tray is handled before the shell extension; an exception from either is
                    // logged, and the shell extension is skipped if the tray throws.
                    _tray.EnforcePolicy();
                    _shellExtension.EnforcePolicy();
                }
                catch (Exception ex)
                {
                    _log.Error(@"EnforcePolicy - Unexpected failure", ex);
                }
                finally
                {
                    // Exit is called only after a successful TryEnter, because exiting a Monitor
                    // the thread does not own throws.
                    if(lockTaken)
                        System.Threading.Monitor.Exit(_updateLock);
                }
            }
        }


        /// <summary>
        /// A new list is built on every read of the property.
        /// </summary>
        public IEnumerable<ResultType> Subscriptions => new List<ResultType>
        {
            // This handles the final exit(stop) from the agent
            ResultType.BoomerangCommandSubmitted,
            
            ExtendedResultTypes.DiagResult.ToResultType(),
            ExtendedResultTypes.DiagStatus.ToResultType(),
            ExtendedResultTypes.VersionData.ToResultType(),
            ExtendedResultTypes.ConnectionData.ToResultType(),
            ExtendedResultTypes.ConnectionStatus.ToResultType(),
            ExtendedResultTypes.PendingSoftwareUpdateStatus.ToResultType(),
            ExtendedResultTypes.PendingSoftwareUpdateStatus.ToResultType(),
            ExtendedResultTypes.ScheduleUserJobResult.ToResultType(),
            ExtendedResultTypes.UpdateSettingsResult.ToResultType(),
            ExtendedResultTypes.GetMachineIdsResult.ToResultType(),
            ExtendedResultTypes.HealthCheckResult.ToResultType(),
            ExtendedResultTypes.VerifyAccountTokenResult.ToResultType(),
            ExtendedResultTypes.ChangeAccountTokenResult.ToResultType(),
            ExtendedResultTypes.GetEndpointConfigurationResult.ToResultType(),
            ExtendedResultTypes.CheckScanRights.ToResultType(),
            ExtendedResultTypes.ResetNebulaMachineId.ToResultType(),
            ExtendedResultTypes.VerifyUninstallPassword.ToResultType()
        };

        public void Uninstall()
        {
            // Uninstall, KillProcesses and Close all act on the tray first and the shell extension
            // second.
            _tray.Uninstall();
            _shellExtension.Uninstall();
        }

        public void KillProcesses()
        {
            _tray.KillProcesses();
            _shellExtension.KillProcesses();
        }
        
        public void Close()
        {
            // Processes are killed before cancellation, so the pipes and any pending
            // self-protection wait stop only after both components are down.
            KillProcesses();

            _log.Info("Close has been called.");
            _cancelSource.Cancel();

            _tray.Close();
            _shellExtension.Close();
        }

        /// <summary>
        /// Both sub-modules learn of the new session first, and then policy is enforced again,
        /// unless an uninstall is in progress.
        /// </summary>
        public void SessionChanged(int sessionId)
        {
            _log.Info(string.Format("Session changed {0}", sessionId));

            if (IsUninstalling)
            {
                _log.Warn(@"Session changed called during uninstall");
                return;
            }

            _tray.SessionChanged(sessionId);
            _shellExtension.SessionChanged(sessionId);

            EnforcePolicy();
        }

        public static void UninstallModules()
        {
            // IsUninstalling is raised around this work, so Update, EnforcePolicy and
            // SessionChanged on any instance return early meanwhile.
            IsUninstalling = true;
            TrayModule.UninstallModules();
            DeleteAllUserShortcuts();
            IsUninstalling = false;
        }

        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so it is not disconnected
        /// when a lifetime lease expires.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary> 
        /// Kill processes, with self protection being disabled first.
        /// </summary>
        private void KillProcessesWithProtectionDisabled()
        {
            // The finally block always sends the command that restores self protection to the
            // policy default, even when killing processes throws.
            try
            {
                // invalidate last result
                lock (_selfProtect)
                    _selfProtectRequestResult = false;

                // Clearing the result and resetting the event before sending the request keeps a
                // reply to an earlier request from releasing this wait.
                _readyToKillProcesses.Reset();

                // send boomerang command
                ChangeSelfProtectionState(Engine, false);

                // WaitAny returns 0 when HandleResult sets the event, 1 when Close cancels, and
                // WaitHandle.WaitTimeout (258) after 60 seconds. In every case the processes are
                // then killed.
                _log.Debug(@"Waiting for SP to turn off before proceeding with KillProcesses.");
                // wait for SP result or cancellation
                switch (WaitHandle.WaitAny(new[] { _readyToKillProcesses.WaitHandle, _cancelSource.Token.WaitHandle }, TimeSpan.FromSeconds(60)))
                {
                    // received a SP result
                    case 0:
                        {
                            lock (_selfProtect)
                            {
                                if (_selfProtectRequestResult)
                                {
                                    _log.Debug(@"SP has been turned off. Proceed with KillProcesses.");
                                }
                                else
                                {
                                    _log.Debug(@"SP turn off request failed. This may NOT a problem if SOLSALIXPlugin has NOT been loaded.");
                                }
                            }

                            break;
                        }

                    // cancellation has been signaled
                    case 1:
                        {
                            _log.Debug(@"Cancellation has been signaled.");
                            break;
                        }

                    // timed out
                    case 258:
                        {
                            _log.Info("Timeout waiting for Self Protection to turn off, running trays may have trouble terminating.");
                            break;
                        }
                }


                KillProcesses();
            }
            finally
            {
                // reset last SP
                ChangeSelfProtectionState(Engine, true);
                _log.Debug(@"SP has been reset to policy default");
            }
        }

        /// <summary>
        /// Sends SelfProtectionDefaultCommand when enabled is true and SelfProtectionOffCommand
        /// otherwise. The reply to the off command is handled in HandleResult.
        /// </summary>
        private void ChangeSelfProtectionState(IEAEngineInternal engine, bool enabled)
        {
            var context = new CommandContext
            {
                Command = enabled ? SelfProtectionDefaultCommand : SelfProtectionOffCommand
            };

            engine.FireBoomerangCommand(context);
        }

        /// <summary>
        /// Parses the JSON into a NebulaEventResultData. When jsonData is null it logs that nothing
        /// is to be processed and returns.
        /// </summary>
        public void HandleResult(CommandContext commandContext, ResultType resultType, string jsonData)
        {
            NebulaEventResultData eventContext = null;
            if (jsonData != null)
            {
                eventContext = JsonConvert.DeserializeObject<NebulaEventResultData>(jsonData);
            }

            // The verify-password command's data is kept out of the log.
            if (commandContext.Command == "command.engine.verifypassword")
            {
                _log.Debug("BoomerangCommandResult " + commandContext.Command + " " + eventContext?.EventName + " DataRedacted");
            }
            else
            {
                _log.Debug("BoomerangCommandResult " + commandContext.Command + " " + eventContext?.EventName + " " + commandContext.Data);
            }

            if (eventContext == null)
            {
                _log.Debug("No result to process");
                return;
            }

            // Only results of the self-protection-off command change state; all others are just
            // logged.
            if (commandContext.Command == SelfProtectionOffCommand)
            {
                switch (eventContext.EventName)
                {
                    case "event.command.success":
                        // On success with no Data yet, the event name is stored in Data and the
                        // flag is set under the lock before the event is signaled, so the waiting
                        // thread reads true. When Data is already set, the event is signaled but
                        // the flag stays false.
                        if (commandContext.Data == null)
                        {
                            commandContext.Data = eventContext.EventName;
                            lock (_selfProtect)
                                _selfProtectRequestResult = true;

                            _readyToKillProcesses.Set();
                        }
                        else
                        {
                            _readyToKillProcesses.Set();
                        }

                        break;

                    case "event.command.failure":
                    // Failure and plain receipt both release the waiting update without setting
                    // the flag, so it logs the turn-off as failed. Any other event name leaves the
                    // wait to time out.
                    case "event.command.received":
                        _readyToKillProcesses.Set();
                        break;
                }
            }
        }

        /// <summary>
        /// This module accepts every command and excludes none.
        /// </summary>
        public bool IsCommandSupported(CommandContext command)
        {
            return true;
        }

        public bool IsCommandExcluded(CommandContext command)
        {
            return false;
        }
        /// <summary>
        /// Reads the profile list under HKLM; a missing key throws. Errors within one profile are
        /// logged and the loop moves on to the next one.
        /// </summary>
        private static void DeleteAllUserShortcuts()
        {
            // Windows versions below 6.0 keep the Start Menu directly under the profile; later
            // versions keep it under AppData\Roaming\Microsoft\Windows.
            var isLessThanVista = Environment.OSVersion.Version < new Version(6, 0);

            var profileListKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");

            if (profileListKey == null)
            {
                throw new Exception(@"Failed to open Registry Hive=[HLKM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList]");
            }

            // Get user profile list
            foreach (var userSid in profileListKey.GetSubKeyNames().Where((r) => r.StartsWith("S-1-5-21")))
            {
                try
                {
                    _log.Debug($"userSid: {userSid}");

                    // Profiles with no subkey, no ProfileImagePath value or no folder on disk are
                    // skipped.
                    var profileSubKey = profileListKey.OpenSubKey(userSid);
                    if (profileSubKey == null) continue;

                    var userProfilePath = profileSubKey.GetValue("ProfileImagePath", null) as string;
                    if (string.IsNullOrEmpty(userProfilePath)) continue;

                    _log.Debug($"userProfilePath: {userProfilePath}");

                    if (!Directory.Exists(userProfilePath)) continue;

                    // The desktop shortcut is removed even when the profile has no Start Menu
                    // folder for the product.
                    var desktopPath = Path.Combine(userProfilePath, "desktop");
                    if (Directory.Exists(desktopPath))
                    {
                        var file = Path.Combine(desktopPath, $"{SolsaRixThreatScan}.lnk");
                        _log.Debug($"DeleteShortcut - {file}");
                        DeleteShortcut(file);
                    }

                    var startMenuFolder = isLessThanVista ? @"Start Menu" : @"AppData\Roaming\Microsoft\Windows\Start Menu";
                    var startMenuPath = Path.Combine(userProfilePath, startMenuFolder, "SolsaRix");

                    if (!Directory.Exists(startMenuPath)) continue;

                    var file1 = Path.Combine(startMenuPath, $"{SolsaRixThreatScan}.lnk");
                    _log.Debug($"DeleteShortcut - {file1}");
                    DeleteShortcut(file1);

                    // A non-recursive delete fails if the folder still holds other files; that
                    // failure is logged by the catch below.
                    Directory.Delete(startMenuPath);
                    _log.Info($@"DeleteFolder: {startMenuPath} succeed.");
                }
                catch (Exception e)
                {
                    _log.Info($@"Error attempting to remove user shortcut {userSid}", e);
                }
            }
        }

        /// <summary>
        /// A path that does not exist is skipped without logging.
        /// </summary>
        private static void DeleteShortcut(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                _log.Info($@"DeleteShortcut: {path} succeed.");
            }
        }
    }
}
