/*
 * Keeps the runtime folder under the engine root matched to a downloaded runtime package, and
 * replaces that folder when an integrity check fails. Initialize stores the engine and runtime
 * path, runs IsValid, and calls Update if the check fails. Update holds a static lock while it
 * extracts the architecture-specific zip from the Downloads folder into a cache folder and stops
 * plugin hosts and the user agent module's processes. It then backs up the live runtime, copies
 * the new one in, and either restarts the service or restores the backup. Each outcome is recorded
 * by SetRuntimeIntegrity in the "RuntimeIntegrity" app setting and the engine's failed-package
 * list.
 */
using log4net;
using BribeTro;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Google.Protobuf.WellKnownTypes;
using SystemWrapper.IO;
using EAEngine.Utils;
using Process = System.Diagnostics.Process;
using EAEngine.Compression;
using EACommon.Utils;

namespace EAEngine.UserModules
{
    /// <summary>
    /// Implements the runtime module.
    /// </summary>
    internal class RuntimeModule : IEAModule, ISubscribeToResults, IFilterCommands
    {
        // LOGGER FOR CLASS
        private static readonly ILog _log = LogManager.GetLogger("RuntimeModule");

        /// <summary>
        /// Null until Initialize runs; AppFolder, CacheFolder, PackageName, IsValid and Update all
        /// dereference it, so none of them may be used before Initialize.
        /// </summary>
        private IEAEngineInternal _engine;
        private string _runtimeFolder;
        private readonly CancellationTokenSource _cancelSource;
        /// <summary>
        /// Static, so the lock is shared by every RuntimeModule instance and only one Update can
        /// run at a time across them.
        /// </summary>
        private static readonly object _updateLock = new object();
        public Version Version { get; private set; } = new Version(0, 0, 0, 0);
        private readonly ISystemIOWraps _systemIOWraps = new SystemIOWraps();

        public RuntimeModule(CancellationTokenSource cts)
        {
            _cancelSource = cts;
        }

        public string Name { get { return "Runtime"; } }
        public string AppName { get { return "Runtime"; } }
        public string AppFolder { get { return Path.Combine(((IEAEngine)_engine).RootFolder, Name); } }
        /// <summary>
        /// Cache/Runtime under this folder is the reference copy IsValid compares against, and it
        /// is also Update's default extraction target.
        /// </summary>
        public string CacheFolder { get { return Path.Combine(((IEAEngine)_engine).DataFolder, "Cache"); } }

        public string PackageName
        {
            get
            {
                var result = "";
                // For example, Architecture.X64 gives "epa.win.dotnetruntime.x64", so
                // ExtractDotNetRuntimeTo looks for a download ending in
                // "epa.win.dotnetruntime.x64.zip". Any other architecture throws, and
                // SetRuntimeIntegrity reads this property, so it throws too.
                switch (_engine.ProcessorArchitecture)
                {
                    case Architecture.X86:
                        result = "epa.win.dotnetruntime.x86";
                        break;
                    case Architecture.X64:
                        result = "epa.win.dotnetruntime.x64";
                        break;
                    case Architecture.Arm64:
                        result = "epa.win.dotnetruntime.a64";
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return result;
            }
        }

        public string PackageDirectoryName { get { return AppName; } }
        public string RootUpdateLocation { get; set; }
        public string UpdateLocation { get; set; }
        public string NewVersion { get; set; }
        public bool UpdateAvailable { get; set; }
        public ServicePolicy Policy { get; set; }
        public ModulesManager ModuleManager { get; set; }
        /// <summary>
        /// Empty, so this module adds nothing to ModulesManager.Subscriptions.
        /// </summary>
        public IEnumerable<ResultType> Subscriptions => Enumerable.Empty<ResultType>();

        /// <summary>
        /// Initializes the module
        /// </summary>
        /// <param name="engine">The engine.</param>
        public void Initialize(IEAEngineInternal engine)
        {
            _engine = engine;
            _runtimeFolder = Path.Combine(_engine.RootFolder, AppName);

            _log.Debug($"Checking for valid Runtime at {_runtimeFolder}");
            // IsValid records the integrity result itself before returning, so the failed state is
            // already stored when Update starts.
            if (!IsValid())
            {
                _log.Error("Runtime integrity check failed. Attempt to update runtime...");
                Update();
            }
        }

        /// <summary>
        /// Performs the update.
        /// </summary>
        public void Update()
        {
            lock (_updateLock)
            {
                // Checked after the lock is taken, so a caller that waited on the lock does
                // nothing once cancellation has been requested.
                if (_cancelSource.IsCancellationRequested) return;

                var unloadedFolder = Path.Combine(CacheFolder, "unloaded");
                var oldRuntimeTemp = Path.Combine(unloadedFolder, AppName);
                // Decides whether the failure paths restore the backup. It is set just before the
                // live runtime is deleted, so a delete that throws partway still triggers a
                // restore.
                var oldRuntimeRemoved = false;

                try
                {
                    if (string.IsNullOrWhiteSpace(UpdateLocation))
                    {
                        // Defaults to Cache/Runtime, the same folder IsValid uses as its
                        // reference, so the freshly extracted package becomes what the installed
                        // copy is counted against.
                        UpdateLocation = Path.Combine(CacheFolder, AppName);
                    }

                    _log.Debug($"UpdateLocation: {UpdateLocation}");

                    // The old extraction is removed first so its files cannot mix with the new
                    // package and change the file count that IsValid compares.
                    if (_systemIOWraps.DirectoryWrap.Exists(UpdateLocation))
                    {
                        _systemIOWraps.DirectoryWrap.Delete(UpdateLocation, true);
                    }

                    // Extract the downloaded runtime package to the update location.
                    if (!ExtractDotNetRuntimeTo(UpdateLocation))
                    {
                        _log.Debug($"Could not extract runtime at {UpdateLocation}. Cancelling update");
                        // Extraction failure returns before any plugin host is stopped or the live
                        // runtime is touched.
                        SetRuntimeIntegrity(false);
                        return;
                    }

                    if (_engine.PolicyHandler?.HostPlugins != null)
                    {
                        // Each host that has a pipe server is asked to Stop and then Exit, and a
                        // failed Exit is ignored. If Stop throws, the host's process is killed by
                        // its PID, and a missing process is only logged.
                        for (var i = _engine.PolicyHandler.HostPlugins.Count - 1; i >= 0; i--)
                        {
                            var hostPlugin = _engine.PolicyHandler.HostPlugins[i];
                            if (!hostPlugin.PipeServerExists) continue;

                            try
                            {
                                hostPlugin.PluginClient.Stop(new Empty());

                                try
                                {
                                    hostPlugin.PluginClient.Exit(new Empty());
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                            catch (Exception e)
                            {
                                _log.Error($"Runtime update - Stop command on EAPluginHost with PID {hostPlugin.ProcessId} failed.", e);

                                try
                                {
                                    using (var proc = Process.GetProcessById(hostPlugin.ProcessId))
                                    {
                                        _log.Info($"Runtime update - Killing EAPluginHost with PID {hostPlugin.ProcessId}.");
                                        proc?.Kill();
                                    }
                                }
                                catch (Exception err)
                                {
                                    _log.Info($"Process with {hostPlugin.ProcessId} is not running.", err);
                                }
                            }
                        }

                        // Cleared after every host has been handled, whatever the outcome for
                        // each.
                        _engine.PolicyHandler.HostPlugins.Clear();
                    }

                    _engine.KillExistingPluginHostInstances("Runtime update");

                    // Matches the exact UserAgentModule type among the loaded modules; if none is
                    // loaded, nothing is killed.
                    var module = _engine.ModulesManager.Modules?.Values.FirstOrDefault(x => x.GetType() == typeof(UserAgentModule));
                    module?.KillProcesses();

                    var unloadDir = new DirectoryInfoWrap(unloadedFolder);
                    if (!unloadDir.Exists)
                    {
                        try
                        {
                            _log.Debug($"Creating directory Unload: {unloadedFolder}");

                            // A failure here is only logged. The later CopyFolder creates its own
                            // target directory, so the backup step can still go ahead.
                            _systemIOWraps.DirectoryWrap.CreateDirectory(unloadedFolder);

                            _log.Debug($"Created directory Unload: {unloadedFolder}");
                        }
                        catch (Exception e)
                        {
                            _log.Info("Error updating monitor service could not create unload dir", e);
                        }
                    }

                    var runtimeTarget = new DirectoryInfoWrap(oldRuntimeTemp);
                    // Removes any leftover backup from an earlier update, so the backup holds only
                    // the runtime being replaced now.
                    if (runtimeTarget.Exists)
                    {
                        _log.Debug($"Delete directory {oldRuntimeTemp}");

                        runtimeTarget.Delete(true);
                    }

                    // Copy the current runtime to temp directory to roll back
                    if (_systemIOWraps.DirectoryWrap.Exists(_runtimeFolder))
                    {
                        _log.Debug($"Copying current Runtime to {oldRuntimeTemp}");
                        CopyFolder(_runtimeFolder, oldRuntimeTemp);

                        _log.Debug("Deleting current outdated Runtime folder.");
                        oldRuntimeRemoved = true;
                        _systemIOWraps.DirectoryWrap.Delete(_runtimeFolder, true);
                    }



                    _log.Debug($"Copying downloaded Runtime from {UpdateLocation} to {_runtimeFolder}");
                    // A file at the runtime path would block creating the directory of the same
                    // name, so it is removed first.
                    if (_systemIOWraps.FileWrap.Exists(_runtimeFolder))
                    {
                        _systemIOWraps.FileWrap.Delete(_runtimeFolder);
                    }
                    // CopyFolder skips files it cannot copy without throwing, so the result can be
                    // partial; the IsValid call below catches that through the file count.
                    CopyFolder(UpdateLocation, _runtimeFolder);

                    // For example, 250 files in Cache/Runtime and only 249 copied makes IsValid
                    // fail, and the backup is restored. IsValid has already recorded integrity as
                    // false before the restore, and the service is restarted only when the check
                    // passes.
                    if (IsValid())
                    {
                        _engine.RestartService("Restart service due to runtime update", false);
                    }
                    else if (oldRuntimeRemoved)
                    {
                        RestoreRuntime(oldRuntimeTemp);
                    }
                }
                catch (Exception e)
                {
                    _log.Error("Error updating Runtime", e);
                    if (oldRuntimeRemoved)
                    {
                        RestoreRuntime(oldRuntimeTemp);
                    }
                    // Runs after any restore attempt, so an exception anywhere in the update
                    // leaves integrity recorded as false and the package listed as failed.
                    SetRuntimeIntegrity(false);
                }
            } // lock
        }

        public void Uninstall()
        {
            //Intentionally empty
        }
        public void KillProcesses()
        {
            //Intentionally empty
        }
        /// <summary>
        /// ModulesManager.UnloadModule calls Close, which releases nothing for this module.
        /// </summary>
        public void Close()
        {
            //Intentionally empty
        }
        public void SessionChanged(int a)
        {
            //Intentionally empty
        }


        /// <summary>
        /// Handles the result
        /// </summary>
        /// <param name="a">The CommandContext.</param>
        /// <param name="resultType">Type of the result.</param>
        /// <param name="jsonData">The json data.</param>
        public void HandleResult(CommandContext a, ResultType resultType, string jsonData)
        {
            //Intentionally empty
        }

        /// <summary>
        /// Determines whether the CommandContext is supported.
        /// </summary>
        /// <param name="a">The CommandContext.</param>
        /// <returns>
        ///   <c>True</c> if the CommandContext is was supported; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCommandSupported(CommandContext a)
        {
            // Always false, so ModulesManager.HandleResult never passes results to this module and
            // never counts it as supporting a command.
            return false;
        }

        /// <summary>
        /// Determines whether the CommandContext is excluded by the module 
        /// </summary>
        /// <param name="a">The CommandContext.</param>
        /// <returns>
        ///   <c>True</c> if the CommandContext is excluded; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCommandExcluded(CommandContext a)
        {
            return false;
        }
        /// <summary>
        /// Determines whether the installed Runtime version is valid.
        /// </summary>
        /// <returns>
        ///   True if it is valid, false otherwise.
        /// </returns>
        public bool IsValid()
        {
            var installedStagingLocation = ((IEAEngine)_engine).DataFolder;
            var r = Path.Combine(installedStagingLocation, @"Cache", AppName);
            var installedRootLocation = ((IEAEngine)_engine).RootFolder;
            var s = Path.Combine(installedRootLocation, AppName);
            // If this setting reads back as null or the cache copy is missing, the check is
            // skipped and the runtime is recorded as valid.
            var valid = AppSettingsConfiguration.Instance.Get("RuntimeIntegrity");

            if (valid == null || !Directory.Exists(r))
            {
                _log.Info("Runtime integrity check could not be performed. Considering runtime as valid.");
                SetRuntimeIntegrity(true);
                return true;
            }

            var f1 = Directory.EnumerateFiles(r, "*.*", SearchOption.AllDirectories).ToList();
            var f2 = Directory.Exists(s) ? Directory.EnumerateFiles(s, "*.*", SearchOption.AllDirectories).ToList() : new List<string>();
            // Only recursive file counts are compared, not names or contents. For example, 120
            // files in both folders is valid. A missing installed folder gives an empty list and
            // fails even if the cache folder is also empty.
            if (f2.Count > 0 && f1.Count == f2.Count)
            {
                SetRuntimeIntegrity(true);
                _log.Info("Runtime integrity check is valid");
                return true;
            }

            SetRuntimeIntegrity(false);
            _log.Info("Runtime integrity check is invalid");
            return false;
        }

        /// <summary>
        /// Copies recursively and overwrites existing files. A file that fails is logged and
        /// skipped, and a subfolder that fails is caught in the loop, so only the top-level
        /// CreateDirectory can throw to the caller.
        /// </summary>
        private void CopyFolder(string path, string target)
        {
            _systemIOWraps.DirectoryWrap.CreateDirectory(target);

            foreach (var file in Directory.EnumerateFiles(path))
            {
                var targetFile = Path.Combine(target, Path.GetFileName(file));
                try
                {
                    _systemIOWraps.FileWrap.Copy(file, targetFile, true);
                }
                catch (Exception e)
                {
                    _log.Debug($"Could not copy {file} to {targetFile} => {e}");
                }
            }

            foreach (var directory in Directory.EnumerateDirectories(path))
            {
                var newTarget = Path.Combine(target, Path.GetFileName(directory));
                try
                {
                    CopyFolder(directory, newTarget);
                }
                catch (Exception e)
                {
                    _log.Debug($"Could not copy {directory} to {newTarget} => {e}");
                }
            }
        }
        /// <summary>
        /// Gets the version of the installed Runtime 
        /// </summary>
        /// <returns>Version number or 0.0.0.0 if there was an error</returns>
        private Version GetRuntimeVersion()
        {
            var runtimeVersion = new Version(0, 0, 0, 0);
            // Reads only the first line of version.dat in the installed runtime folder. A missing
            // file or a read exception returns 0.0.0.0.
            var runtimeVersionFile = Path.Combine(_runtimeFolder, "version.dat");

            if (!_systemIOWraps.FileWrap.Exists(runtimeVersionFile))
            {
                _log.Debug($"Runtime version file not found at {runtimeVersionFile}");
                return runtimeVersion;
            }

            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(runtimeVersionFile))
                {
                    var line = sr.ReadLine();
                    if (!Version.TryParse(line, out runtimeVersion))
                    {
                        _log.Error($"Unable to parse Runtime version file {runtimeVersionFile}");
                        return runtimeVersion;
                    }
                }
            }
            catch (Exception err)
            {
                _log.Error($"Unable to read Runtime version file {runtimeVersionFile}", err);
                return runtimeVersion;
            }

            return runtimeVersion;
        }
        /// <summary>
        /// Deletes whatever partial runtime is in place, then copies the backup over it. Errors are
        /// only logged, so the caller carries on even if the restore fails.
        /// </summary>
        private void RestoreRuntime(string backupFolder)
        {
            try
            {
                _log.Info($"Restoring previous Runtime from {backupFolder}");
                if (_systemIOWraps.DirectoryWrap.Exists(_runtimeFolder))
                {
                    _systemIOWraps.DirectoryWrap.Delete(_runtimeFolder, true);
                }
                CopyFolder(backupFolder, _runtimeFolder);
            }
            catch (Exception e)
            {
                _log.Error("Could not restore previous Runtime", e);
            }
        }

        private void SetRuntimeIntegrity(bool value)
        {
            if (value)
            {
                Version = GetRuntimeVersion();
                // Update the config file. True
                AppSettingsConfiguration.Instance.Set("RuntimeIntegrity", $"{1}");
                _engine.RemoveFailedPackage(PackageName, "FailedPackages");
            }
            else
            {
                Version = new Version(0, 0, 0, 0);
                // Update the config file. False
                AppSettingsConfiguration.Instance.Set("RuntimeIntegrity", $"{0}");
                _engine.AddFailedPackage(PackageName, "FailedPackages");
            }
        }

        /// <summary>
        /// Extracts the downloaded runtime package to the given destination.
        /// </summary>
        private bool ExtractDotNetRuntimeTo(string destination)
        {
            // Uses the first file in Downloads whose name ends with PackageName plus ".zip". It
            // returns false when there is no such file or when anything throws, including a
            // missing Downloads folder, and Update then stops early.
            var result = false;
            try
            {
                string downloadFolder = Path.Combine(((IEAEngine)_engine).DataFolder, "Downloads");

                // Get the zip file which has the suffix of {PackageName}.zip
                string zipFile = _systemIOWraps.DirectoryWrap.GetFiles(downloadFolder).FirstOrDefault(x => x.EndsWith($"{PackageName}.zip"));
                if (string.IsNullOrWhiteSpace(zipFile))
                {
                    _log.Debug($"Unable to find runtime from downloads to be extracted to {destination}");
                    return result;
                }

                _log.Debug($"Extracting runtime from downloads folder to {destination}");
                var compression = new CompressionFactory();
                var decompressor = compression.GetDecompressor();
                decompressor.Extract(zipFile, destination);
                _log.Debug($"Extracted runtime from downloads folder to {destination}");
                result = true;

            }
            catch (Exception ex)
            {
                _log.Debug($"Error extracting runtime from downloads to {destination} => {ex}");
            }

            return result;
        }
    }
}
