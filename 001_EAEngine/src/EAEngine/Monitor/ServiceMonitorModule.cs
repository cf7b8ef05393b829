/*
 * Installs, upgrades and switches on or off a separately run monitor service of the endpoint
 * agent, as one of the engine's pluggable modules. Initialize must run first, because the
 * executable path, the installed check and the version lookup all come from the engine's root and
 * data folders. Policy changes reach EnforcePolicy, which registers and starts the service or
 * stops and unregisters it. Update runs on a background task: it stops the service, backs up the
 * install folder, copies in the update files and rolls back on failure, then enforces policy
 * again. Update and EnforcePolicy share a static lock, and both do nothing while a static
 * uninstall flag is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using BribeTro;
using SystemWrapper.IO;
using EACommon.Utils;
using EAEngine.SiriusIntegration;
using EAEngine.UserModules;
using System.IO.Compression;
using EAEngine.Utils;

namespace EAEngine.Monitor
{
    /// <summary>
    /// Extends MarshalByRefObject so the engine can reach it through remoting. It accepts no
    /// commands and subscribes to no results; its work is entirely service lifecycle and file
    /// replacement.
    /// </summary>
    internal class ServiceMonitorModule : MarshalByRefObject, IServiceMonitorModule
    {
        /// <summary>
        /// Static, so it is shared by every instance. Uninstall sets it for its own duration, and
        /// Update and EnforcePolicy return early while it is set.
        /// </summary>
        public static bool IsUninstalling { get; set; }

        private static readonly ILog _log = LogManager.GetLogger("ServiceMonitorModule");
        /// <summary>
        /// Static, so updates from any instance are serialized. EnforcePolicy only tries to take
        /// it, so policy enforcement is skipped while an update holds it.
        /// </summary>
        private static readonly object _updateLock = new object();
        private string _rootUpdateLocation;
        private ServicePolicy _svcPolicy;
        private string _updateLocation;

        private readonly IControlServices _scm;
        /// <summary>
        /// Close cancels this token. Update checks it once, after acquiring the update lock, so an
        /// update already past that point is not interrupted.
        /// </summary>
        private readonly CancellationTokenSource _cancelSource = new CancellationTokenSource();
        /// <summary>
        /// Per-instance lock that keeps concurrent EnforcePolicy calls from overlapping.
        /// </summary>
        private readonly object _sync = new object();
        private readonly ISystemIOWraps _systemIOWraps;
        private readonly IFileVersionInfoFactory _fileVersionInfoFactory;
        private const string ServiceDisplayName = "Draberia Endpoint Agent Monitor";
        private const string ServiceDescription = "Draberia Endpoint Agent Monitoring Service";
        private const string ServiceUnregisterParameters = "/unregister";

        /// <summary>
        /// Argument string passed to the monitor executable by RegisterService. The numbers inside
        /// it are handed to that executable without interpretation here.
        /// </summary>
        private string ServiceRegisterParameters =
            "/registerService " +
            "/startup=auto " +
            "/restartDelay=60,300,600 " +
            $"/displayName=\"{ServiceDisplayName}\" " +
            $"/description=\"{ServiceDescription}\"";

        /// <summary>
        /// Timeout, in seconds, passed to the service manager when starting the service.
        /// Registration and unregistration use their own 60000 ms process wait instead.
        /// </summary>
        private const int RegistrationWaitSeconds = 60;

        /// <summary>
        /// Takes the service controller and file-system abstractions from the caller instead of
        /// building the concrete ones the public constructor uses.
        /// </summary>
        internal ServiceMonitorModule(IControlServices scm, ISystemIOWraps systemIOWraps, IFileVersionInfoFactory fileVersionInfoFactory)
        {
            _scm = scm;
            _systemIOWraps = systemIOWraps;
            _fileVersionInfoFactory = fileVersionInfoFactory;
        }

        public ServiceMonitorModule()
        {
            // The service controller is bound to AppName, so every query and start or stop call in
            // this class targets that service.
            _scm = new SCM(AppName);
            _systemIOWraps = new SystemIOWraps();
            _fileVersionInfoFactory = new FileVersionInfoFactory();
        }

        private SystemInterface.IO.IFile FileWrapper => _systemIOWraps.FileWrap;
        private SystemInterface.IO.IDirectory DirectoryWrapper => _systemIOWraps.DirectoryWrap;

        public string AppFolder
        {
            // Yields the module folder under the engine root, e.g. RootFolder "C:\Agent" gives
            // "C:\Agent\ServiceMonitor". With no engine it returns null, and AppFile then throws
            // from Path.Combine, so IsInstalled and Version need Initialize to have run.
            get
            {
                if (Engine != null)
                {
                    return Path.Combine(Engine.RootFolder, Name);
                }

                _log.Warn("AppFolder property detected that Engine instance is null");
                return null;
            }
        }


        public string AppName => "EAServiceMonitor";

        /// <summary>
        /// Full path of the monitor executable, which is used both as the installed marker and as
        /// the program launched to register or unregister the service.
        /// </summary>
        private string AppFile => Path.Combine(AppFolder, AppName + ".exe");

        public string CacheFolder { get; private set; }

        public IEAEngineInternal Engine { get; private set; }

        public ModulesManager ModuleManager { get; set; }

        public string Name => "ServiceMonitor";

        public string NewVersion { get; set; }

        public string PackageDirectoryName => "ServiceMonitor";

        public string PackageName
        {
            get
            {
                // Picks the package identifier from the engine's processor architecture. Any
                // architecture other than the three listed throws.
                switch (Engine.ProcessorArchitecture)
                {
                    case Architecture.X86:
                        return "epa.win.esm.x86";
                    case Architecture.X64:
                        return "epa.win.esm.x64";
                    case Architecture.Arm64:
                        return "epa.win.esm.a64";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private bool IsOperatingSystemSupported
        {
            // Compares component by component, so "6.1.7601" counts as supported and "6.0.6002"
            // does not. The OS version string must parse as a Version, or the getter throws.
            get
            {
                Version win7Version = new Version(6, 1);  // Windows 7 version number
                Version osVersion = new Version(Engine.Machine.GetOSInfo().osVersion);
                if (osVersion < win7Version)
                {
                    return false;
                }
                return true;
            }
        }

        public ServicePolicy Policy
        {
            get { return _svcPolicy; }
            // Assigning a policy enforces it immediately. The assignment still takes effect when
            // enforcement is skipped because an update holds the lock, and Update re-enforces it
            // when it finishes.
            set
            {
                _svcPolicy = value;
                EnforcePolicy();
            }
        }

        public string RootUpdateLocation
        {
            get { return _rootUpdateLocation; }
            // Only stores the value; nothing in this class reads it after assignment.
            set
            {
                if (_rootUpdateLocation == value)
                {
                    return;
                }

                _rootUpdateLocation = value;
            }
        }

        public bool UpdateAvailable { get; set; }

        public string UpdateLocation
        {
            get { return _updateLocation; }
            // Source folder whose top-level files Update copies into AppFolder.
            set
            {
                if (_updateLocation == value)
                {
                    return;
                }

                _updateLocation = value;
            }
        }

        public Version Version
        {
            get
            {
                Version version = new Version(0, 0, 0, 0);
                string appFile = AppFile;
                try
                {
                    if (FileWrapper.Exists(appFile))
                    {
                        var versionInfo = _fileVersionInfoFactory.Create(appFile);
                        var productVersion = versionInfo.ProductVersion;
                        if (productVersion != null)
                        {
                            version = new Version(productVersion);
                            _log.Debug($"Version of {appFile}: {version}");
                        }
                    }
                    else
                    {
                        _log.Info($"Cannot find file {appFile} version {version} in Sirius Version format: [{VersionFormatter.GetSiriusFormat(version)}]");
                    }
                }
                catch (Exception exception)
                {
                    _log.Error($"Could not load '{appFile}' to determine version -- {exception.Message}",
                        exception);
                }

                return version;
            }
        }

        public bool IsInstalled
        {
            // A file-existence check only; the service may still be unregistered or stopped.
            get
            {
                return FileWrapper.Exists(AppFile);
            }
        }

        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting lease no expiry, so the proxied object is not
            // collected while the engine holds it.
            return null;
        }

        public void Initialize(IEAEngineInternal engine)
        {
            // Must precede any member that builds paths. The cache folder resolves to
            // DataFolder\Cache\ServiceMonitor and holds the pre-update backup.
            Engine = engine;
            CacheFolder = Path.Combine(Engine.DataFolder, "Cache", "ServiceMonitor");
        }

        /// <summary>
        /// Asynchronously download and apply upgrade if an upgrade is available
        /// </summary>
        public void Update()
        {
            // Returns before scheduling anything, so an update requested during uninstall is
            // dropped rather than queued.
            if (IsUninstalling)
            {
                _log.Warn("Update called during uninstall");
                return;
            }
            // LongRunning keeps this work, which can block on process waits, retry sleeps and file
            // copies, off the shared pool threads.
            Task.Factory.StartNew(
                () =>
                {
                    // backup means the old files were copied aside; update means every new file
                    // was copied. Rollback runs only when backup is true and update is false.
                    bool backup = false;
                    bool update = false;

                    // Records whether the service was running before it is stopped, so it can be
                    // restored later when no policy exists.
                    bool runService = false;

                    lock (_updateLock)
                    {
                        if (_cancelSource.IsCancellationRequested)
                        {
                            return;
                        }

                        // Only logs; the update steps below still run, and the version check
                        // inside EnforcePolicy is what stops enforcement on such systems.
                        if (!IsOperatingSystemSupported)
                        {
                            _log.Debug("Update - service monitor not supported on this operating system version");
                        }

                        try
                        {
                            if (IsInstalled && IsServiceRegistered)
                            {
                                runService = IsServiceRunning;
                            }
                            // Stops the service, or kills its processes, so the executable files
                            // are not locked during replacement. Failures are logged and the
                            // update continues.
                            KillProcesses();
                        }
                        catch (Exception e)
                        {
                            _log.Error("KillProcesses error", e);
                        }

                        _log.Debug("Update - unregistering the service monitor");
                        // Unregisters before the files are replaced. Re-registration comes later,
                        // through EnforcePolicy or the restore branch below.
                        UnregisterService();

                        try
                        {
                            var svcDirPath = CacheFolder;
                            _log.Debug("UpdateLocation: " + UpdateLocation);

                            var unloadedDirPath = Path.Combine(svcDirPath, "unloaded");

                            var unloadedInfo = new DirectoryInfoWrap(unloadedDirPath);
                            // A failure to create the parent backup folder is logged only. The
                            // following Create then fails and the outer catch ends the update with
                            // no backup.
                            if (!unloadedInfo.Exists)
                            {
                                try
                                {
                                    _log.Debug($"Creating directory Unload: {unloadedDirPath}");
                                    DirectoryWrapper.CreateDirectory(unloadedDirPath);
                                    _log.Debug($"Created directory Unload: {unloadedDirPath}");
                                }
                                catch (Exception ex)
                                {
                                    _log.Info($"Error updating monitor service could not create unload dir", ex);
                                }
                            }

                            string unloadFolderDirPath = Path.Combine(svcDirPath, "unloaded", PackageDirectoryName);

                            var deleteInfo = new DirectoryInfoWrap(unloadFolderDirPath);
                            // Clears any earlier backup, so the backup folder holds only the files
                            // of the install being replaced.
                            if (deleteInfo.Exists)
                            {
                                _log.Debug($"Delete Directory Unload: {unloadFolderDirPath}");
                                deleteInfo.Delete(true);
                            }
                            deleteInfo.Create();


                            var di = new DirectoryInfoWrap(AppFolder);
                            if (di.Exists)
                            {
                                _log.Debug($"MoveTo  App: {AppFolder} => Unload: {unloadFolderDirPath}");
                                // Copies only top-level files; subfolders of AppFolder are not
                                // backed up.
                                foreach (var eachFile in di.GetFiles())
                                {
                                    // copy file
                                    var fileHomePath = Path.Combine(unloadFolderDirPath, eachFile.Name);
                                    eachFile.CopyTo(fileHomePath);
                                }

                                backup = true;
                            }
                            else
                            {
                                // With no existing install nothing is backed up, so backup stays
                                // false and a failed update leaves a partly filled folder with no
                                // rollback.
                                di.Create();
                            }

                            var updateDirInfo = new DirectoryInfoWrap(UpdateLocation);
                            if (updateDirInfo.Exists)
                            {
                                _log.Info($"MoveTo  Update: {UpdateLocation} =>  App: {AppFolder}");
                                foreach (var eachNewFile in updateDirInfo.GetFiles())
                                {
                                    var homePath = Path.Combine(di.FullName, eachNewFile.Name);
                                    // An existing file must be removed before the copy. The loop
                                    // first tries a plain delete; if that fails it removes any
                                    // earlier .old file and renames the current file to .old,
                                    // which can work when the file cannot be deleted.
                                    if (FileWrapper.Exists(homePath))
                                    {
                                        string bakPath = homePath + ".old";
                                        for (int retries = 0; retries < 20; retries++)
                                        {
                                            try
                                            {
                                                FileWrapper.Delete(homePath);
                                                if (retries > 0)
                                                    _log.Info($"Deleted \"{homePath}\" on attempt {retries + 1}");
                                                break;
                                            }
                                            catch (Exception)
                                            {
                                                try
                                                {
                                                    FileWrapper.Delete(bakPath);
                                                    FileWrapper.Move(homePath, bakPath);
                                                    _log.Info($"Renamed \"{homePath}\" to .old on attempt {retries + 1}");
                                                    break;
                                                }
                                                catch (Exception e)
                                                {
                                                    if (retries < 20)
                                                    {
                                                        // I/O, access and Win32 errors are treated as
                                                        // transient: wait 250 ms and retry, for up to 20
                                                        // attempts. Any other exception is logged and ends
                                                        // the retries, and the copy below is still
                                                        // attempted.
                                                        switch (e)
                                                        {
                                                            case IOException _:
                                                            case AccessViolationException _:
                                                            case Win32Exception _:
                                                            case UnauthorizedAccessException _:
                                                                _log.Debug("Failed to rename to .old");
                                                                _log.Debug(e);
                                                                Thread.Sleep(250);
                                                                continue;
                                                        }
                                                    }

                                                    _log.Error("Error renaming to .old");
                                                    _log.Error(e);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    // If any copy throws, control jumps to the outer catch with
                                    // update still false, so the finally block restores the
                                    // backup.
                                    eachNewFile.CopyTo(homePath);
                                }
                                update = true;
                                // Clearing backup after a full copy means the finally block will
                                // not roll back a successful update.
                                backup = false;
                            }
                            else
                            {
                                // A missing update folder leaves update false. If a backup was
                                // made, the finally block then deletes AppFolder and moves the
                                // backup in, restoring the previous files.
                                _log.Error($"Update location is empty!  {UpdateLocation}");
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex);
                        }
                        finally
                        {
                            try
                            {
                                // Rollback deletes the whole AppFolder and then moves the backup
                                // folder into its place, so the backup no longer exists
                                // afterwards.
                                if (!update && backup)
                                {
                                    _log.Debug($"ROLLBACK available");
                                    var svcDirPath = CacheFolder;
                                    string unloadFolderDirPath = Path.Combine(svcDirPath, "unloaded", PackageDirectoryName);
                                    var sourceDir = new DirectoryInfoWrap(unloadFolderDirPath);
                                    if (sourceDir.Exists)
                                    {
                                        var targetDir = new DirectoryInfoWrap(AppFolder);
                                        if (targetDir.Exists)
                                        {
                                            targetDir.Delete(true);
                                        }

                                        _log.Info($"ROLLBACK!  MoveTo Unloaded: {unloadFolderDirPath} => App: {AppFolder}");
                                        sourceDir.MoveTo(AppFolder);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Error("During ROLLBACK ", ex);
                            }
                            finally
                            {
                                _log.Info($"Restart {AppName} processes using policy enforcement");
                                // This thread already owns the update lock, and Monitor locks are
                                // re-entrant, so the TryEnter inside EnforcePolicy succeeds here
                                // instead of skipping enforcement.
                                EnforcePolicy();

                                // With no policy, EnforcePolicy does nothing, so the service is
                                // restored to its pre-update running state. When a policy exists,
                                // the policy alone decides.
                                if (runService && _svcPolicy == null)
                                {
                                    _log.Info($"{AppName} service was running and policy has not been set, restarting the service to previous state");
                                    _log.Debug("Update - registering the service monitor");
                                    RegisterService();
                                    StartService();
                                }
                            }
                        }
                    }
                }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Determine if policy has added or removed resident service and registered or unregister as needed
        /// </summary>
        public void EnforcePolicy()
        {
            // The _sync lock is taken before the update lock is tried. Update calls this method
            // while holding the update lock, so that order has to be kept on every path.
            lock (_sync)  // We want to make sure only one EnforcePolicy is running since we call it from a few places
            {
                if (IsUninstalling)
                {
                    _log.Warn("Enforce policy called during uninstall");
                    return;
                }
                if (!IsOperatingSystemSupported)
                {
                    _log.Debug("EnforcePolicy - service monitor not supported on this operating system version");
                    return;
                }

                bool lockTaken = false;
                try
                {
                    // Waits at most 50 ms. If an update holds the lock, enforcement is skipped
                    // because Update calls this method again when it completes.
                    System.Threading.Monitor.TryEnter(_updateLock, 50, ref lockTaken);  // Exit function immediately if an update is in progress. Update reruns this function when it completes
                    if (!lockTaken)
                    {
                        _log.Debug("Unable to obtain updateLock due to update in progress. Policy enforcement will proceed when update completes");
                        return;
                    }

                    if (_svcPolicy != null)
                    {
                        // A policy without monitoring options counts as disabled, so the service
                        // is stopped and unregistered.
                        bool enabled = _svcPolicy.MonitoringOptions?.Enabled ?? false;

                        if (enabled)
                        {
                            EnableService();
                        }
                        else
                        {
                            DisableService();
                        }
                    }
                    else
                    {
                        // Without a policy the current service state is left alone in both
                        // directions.
                        _log.Info("Policy has not yet been populated, return");
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("EnforcePolicy - Unexpected failure", ex);
                }
                finally
                {
                    if (lockTaken)
                    {
                        System.Threading.Monitor.Exit(_updateLock);
                    }
                }
            }
        }

        /// <summary>
        /// Brings the service to registered and running, doing only the steps that are not already
        /// done. It returns false when the executable is missing, registration fails or the start
        /// fails, and true when the service was already running.
        /// </summary>
        public bool EnableService()
        {
            _log.Info("Enabling the Draberia Endpoint Agent Monitor service");
            if (!IsInstalled)
            {
                _log.Debug($"Service is not installed, can not enable it yet");
                return false;
            }

            _log.Debug("Draberia Endpoint Agent Monitor service is installed");
            if (!IsServiceRegistered)
            {
                if (!RegisterService())
                {
                    _log.Error("Unable to register the Draberia Endpoint Agent Monitor service");
                    return false;
                }
            }
            else
            {
                _log.Debug("Draberia Endpoint Agent Monitor service is already registered");
            }

            if (!IsServiceRunning)
            {
                if (StartService())
                {
                    _log.Info("Draberia Endpoint Agent Monitor service - ENABLED");
                }
                else
                {
                    _log.Error("Unable to start the Draberia Endpoint Agent Monitor service");
                    return false;
                }
            }
            else
            {
                _log.Debug("Draberia Endpoint Agent Monitor service is already running");
            }
            return true;
        }

        /// <summary>
        /// Stops and then unregisters the service. A failed stop is logged but unregistration is
        /// still attempted, and both results are logged only, not returned.
        /// </summary>
        private void DisableService()
        {
            _log.Info("Disabling the Draberia Endpoint Agent Monitor service");
            if (!IsInstalled)
            {
                _log.Debug($"Service is not installed, already disabled");
                return;
            }

            _log.Debug("Draberia Endpoint Agent Monitor service is installed");
            if (!IsServiceRegistered)
            {
                _log.Info("Draberia Endpoint Agent Monitor service not registered, already disabled");
                return;
            }

            if (IsServiceRunning)
            {
                if (!StopService())
                {
                    _log.Error("Unable to stop the Draberia Endpoint Agent Monitor service");
                }
            }
            else
            {
                _log.Debug("Draberia Endpoint Agent Monitor service is already stopped");
            }

            if (UnregisterService())
            {
                _log.Info("Draberia Endpoint Agent Monitor service - DISABLED");
            }
            else
            {
                _log.Error("Unable to unregister the Draberia Endpoint Agent Monitor service");
            }
        }

        public bool IsServiceRegistered
        {
            // Any error from the service manager query is logged and reported as not registered.
            get
            {
                bool registered = false;
                try
                {
                    registered = _scm.ServiceExists(true);
                }
                catch (Exception ex)
                {
                    _log.Error("Not able to check if Draberia Endpoint Agent Monitor is registered", ex);
                }
                return registered;
            }
        }

        public bool IsServiceRunning
        {
            // Query errors are logged and reported as not running, which callers take to mean
            // nothing needs stopping.
            get
            {
                bool running = false;
                try
                {
                    running = _scm.IsServiceRunning;
                }
                catch (Exception ex)
                {
                    _log.Error("Not able to check if Draberia Endpoint Agent Monitor is running", ex);
                }
                return running;
            }
        }

        /// <summary>
        /// Registers by launching the monitor executable with the registration arguments, hidden.
        /// It does nothing, and returns false, unless the executable exists and the service is not
        /// yet registered.
        /// </summary>
        private bool RegisterService()
        {
            bool registered = false;
            try
            {
                _log.Debug("RegisterService - start registering");
                if (IsInstalled && !IsServiceRegistered)
                {
                    var pStartInfo = new ProcessStartInfo
                    {
                        FileName = AppFile,
                        Arguments = ServiceRegisterParameters,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    };

                    var process = new Process();
                    process.StartInfo = pStartInfo;

                    _log.Debug("RegisterService - calling service to register");
                    process.Start();
                    // Success means only that the process exited within 60 seconds; its exit code
                    // is not read. A timeout leaves the process running and returns false.
                    if (process.WaitForExit(60000))
                    {
                        registered = true;
                        _log.Info("Draberia Endpoint Agent Monitor registered as a service");
                    }
                    else
                    {
                        _log.Error("Draberia Endpoint Agent Monitor did not register as a service");
                    }
                }
                else
                {
                    string serviceInstalled = IsInstalled ? "installed" : "not installed";
                    string serviceRegistered = IsServiceRegistered ? "registered" : "not registered";
                    _log.Info($"RegisterService called when service is {serviceInstalled} and {serviceRegistered}");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Registering monitor service exception", ex);
            }
            return registered;
        }

        /// <summary>
        /// Mirror of RegisterService: launches the executable with the unregister argument, but
        /// only when it is installed and registered, and treats exit within 60 seconds as success.
        /// </summary>
        private bool UnregisterService()
        {
            bool unregistered = false;
            try
            {
                _log.Debug("UnregisterService - start unregistering");
                if (IsInstalled && IsServiceRegistered)
                {
                    var pStartInfo = new ProcessStartInfo
                    {
                        FileName = AppFile,
                        Arguments = ServiceUnregisterParameters,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    };

                    var process = new Process();
                    process.StartInfo = pStartInfo;

                    _log.Debug("UnregisterService - calling service to unregister");
                    process.Start();
                    if (process.WaitForExit(60000))
                    {
                        unregistered = true;
                        _log.Info("Draberia Endpoint Agent Monitor unregistered as a service");
                    }
                    else
                    {
                        _log.Error("Draberia Endpoint Agent Monitor could not unregister as a service");
                    }
                }
                else
                {
                    string serviceInstalled = IsInstalled ? "installed" : "not installed";
                    string serviceRegistered = IsServiceRegistered ? "registered" : "not registered";
                    _log.Info($"UnregisterService called when service is {serviceInstalled} and {serviceRegistered}");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Unregistering monitor service exception", ex);
            }
            return unregistered;
        }

        /// <summary>
        /// Asks the service manager to start the service, waiting up to RegistrationWaitSeconds.
        /// Exceptions are logged and reported as false.
        /// </summary>
        private bool StartService()
        {
            bool started = false;
            try
            {
                _log.Debug("Starting the Draberia Endpoint Agent Monitor service");
                if (_scm.StartService(RegistrationWaitSeconds))
                {
                    started = true;
                    _log.Info("Draberia Endpoint Agent Monitor service started");
                }
                else
                {
                    _log.Error("Draberia Endpoint Agent Monitor service could not start");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Starting Draberia Endpoint Agent Monitor exception", ex);
            }
            return started;
        }

        /// <summary>
        /// Asks the service manager to stop the service with a 180-second timeout. A false result
        /// leads KillProcesses to fall back to killing processes.
        /// </summary>
        private bool StopService()
        {
            bool stopped = false;
            try
            {
                _log.Debug("Stopping the Draberia Endpoint Agent Monitor service");
                if (_scm.StopService(180))
                {
                    stopped = true;
                    _log.Info("Draberia Endpoint Agent Monitor service stopped");
                }
                else
                {
                    _log.Error("Draberia Endpoint Agent Monitor service could not stop");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Stopping Draberia Endpoint Agent Monitor exception", ex);
            }
            return stopped;
        }

        public IEnumerable<ResultType> Subscriptions
        {
            get
            {
                // A new empty list on each call: the module subscribes to no result types.
                return new List<ResultType>();
            }
        }

        /// <summary>
        /// Stops and unregisters the service but leaves its files in place. The static flag blocks
        /// Update and EnforcePolicy meanwhile and is cleared in finally even after an exception, so
        /// it is not permanent.
        /// </summary>
        public void Uninstall()
        {
            if (IsUninstalling)
            {
                _log.Debug("Uninstall - already uninstalling");
                return;
            }
            try
            {
                _log.Debug("Uninstall - start uninstalling");
                IsUninstalling = true;
                if (IsInstalled && IsServiceRegistered)
                {
                    KillProcesses();
                    UnregisterService();
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Exception during uninstall: {ex}");
            }
            finally
            {
                _log.Debug("Uninstall - finished uninstalling");
                IsUninstalling = false;
            }
        }

        /// <summary>
        /// Does nothing unless the service is installed, registered and running. It first tries a
        /// normal stop, and only if that fails kills every process named AppName, logging each kill
        /// failure separately so one failure does not stop the others.
        /// </summary>
        public void KillProcesses()
        {
            if (!IsInstalled)
            {
                _log.Debug("KillProcesses - service not installed");
                return;
            }

            if (!IsServiceRegistered)
            {
                _log.Debug("KillProcesses - service not registered");
                return;
            }

            if (!IsServiceRunning)
            {
                _log.Debug("KillProcesses - service not running");
                return;
            }

            _log.Debug("KillProcesses - stopping the service");
            if (!StopService())
            {
                _log.Info("Unable to stop the Draberia Endpoint Agent Monitor service... Killing the process");
                Process[] procs = Process.GetProcessesByName(AppName);
                foreach (var proc in procs)
                {
                    try
                    {
                        _log.InfoFormat("Attempting to kill process {0}:{1}", proc.ProcessName, proc.Id);
                        proc.Kill();
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Could not kill the process", ex);
                    }
                }
            }
            else
            {
                _log.Debug("KillProcesses - service stopped");
            }
        }
        /// <summary>
        /// Only signals cancellation to pending Update tasks; the service itself is left as it is.
        /// </summary>
        public void Close()
        {
            _log.Info("Close has been called.");

            _cancelSource.Cancel();
        }


        /// <summary>
        /// Session changes need no handling for this module.
        /// </summary>
        public void SessionChanged(int sessionId)
        {
        }

        public void HandleResult(CommandContext commandContext, ResultType resultType, string jsonData)
        {
        }

        /// <summary>
        /// Together with IsCommandExcluded returning true, this means the module takes no engine
        /// commands.
        /// </summary>
        public bool IsCommandSupported(CommandContext command)
        {
            return false;
        }

        public bool IsCommandExcluded(CommandContext command)
        {
            return true;
        }
    }
}
