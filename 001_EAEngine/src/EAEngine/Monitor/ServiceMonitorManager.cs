/*
 * Keeps one service monitor module up to date from Sirius and starts its service. CheckSirius asks
 * Sirius for a newer package. If one is found, it downloads it, extracts it into the module's
 * cache folder and calls the module's Update, then books its own next run as a one-shot scheduler
 * job: daily after success, or sooner with a growing backoff after failure. A lock and the
 * _checkingSirius flag allow only one check at a time, and StartServiceMonitor relies on that flag
 * to wait out a check already running. Initialize and LoadModule must run before any check,
 * because the check reads the injected services and Module.
 */
using EAEngine.Compression;
using EAEngine.Engine;
using EAEngine.Scheduler;
using EAEngine.SiriusIntegration;
using Sirius;
using EAEngine.SoftwareUpdates;
using EAEngine.UserModules;
using EAEngine.Utils;
using EACommon.Utils;
using log4net;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using SystemInterface.IO;

namespace EAEngine.Monitor
{
    class ServiceMonitorManager : MarshalByRefObject, IManageServiceMonitor
    {
        /// <summary>
        /// Fixed job name, so each reschedule targets the same scheduler job.
        /// </summary>
        private const string SiriusCheckJobName = "ServiceMonitorSiriusCheckJob";
        private static readonly ILog _log = LogManager.GetLogger("ServiceMonitorManager");
        public IServiceMonitorModule Module { get; private set; }
        ServicePolicy _svcPolicy;

        private ISiriusWrapper _siriusWrapper = null;
        private ISoftwareUpdateControl _softwareUpdateControl;
        private ISchedulerHost _schedulerHost = null;
        /// <summary>
        /// Supplies the machine's OS version and is passed to the module at load.
        /// </summary>
        private IEAEngineInternal _engine { get; set; }
        private CancellationToken _cancellationToken;

        private readonly ISystemIOWraps _systemIOWraps;
        private IFile FileWrapper => _systemIOWraps.FileWrap;
        private IDirectory DirectoryWrapper => _systemIOWraps.DirectoryWrap;

        private ICompressionFactory _compressionFactory;
        /// <summary>
        /// Lock object that guards _checkingSirius across threads.
        /// </summary>
        private object _syncSiriusCheckState = new object();
        /// <summary>
        /// True while a CheckSirius call is running; later calls return false immediately.
        /// </summary>
        private bool _checkingSirius = false;
        /// <summary>
        /// Index into _retryMinutes for the next failure delay; it is reset to 0 after any
        /// successful pass.
        /// </summary>
        private int _currentSiriusRetry = 0;
        /// <summary>
        /// Backoff steps in minutes after successive failures: 5, then 15, 60, 120, 1240, then 1440
        /// for every failure after that.
        /// </summary>
        private int[] _retryMinutes = {5, 15, 60, 120, 1240, 1440};

        public ServiceMonitorManager(IEAEngineInternal engine, ISystemIOWraps systemIOWraps)
        {
            _engine = engine;
            _systemIOWraps = systemIOWraps;
        }

        public void Initialize(ISiriusWrapper siriusWrapper,
                               ISoftwareUpdateControl softwareUpdateControl, 
                               ISchedulerHost schedulerHost, 
                               ICompressionFactory compressionFactory,
                               CancellationToken cancellationToken)
        {
            _siriusWrapper = siriusWrapper;
            _softwareUpdateControl = softwareUpdateControl;
            _schedulerHost = schedulerHost;
            _compressionFactory = compressionFactory;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so it is not disconnected
        /// while idle.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private void ResetRetry()
        {
            _currentSiriusRetry = 0;
        }

        /// <summary>
        /// Returns the current step and moves the index on, stopping at the last entry. After six
        /// failures in a row every further call returns 1440.
        /// </summary>
        private int GetNextRetryMinutes()
        {
            var result = _retryMinutes[_currentSiriusRetry];
            if (_currentSiriusRetry < _retryMinutes.Length - 1)
            {
                _currentSiriusRetry++;
            }

            return result;
        }

        /// <summary>
        /// Compares the reported OS version string with 6.1. For example, "6.0.6002" fails and
        /// "10.0.19045" passes.
        /// </summary>
        private bool IsOperatingSystemSupported
        {
            get {
                // Version 6.1 is for Windows 7/ Windows 2008
                Version minVersion = new Version(6, 1);
                Version osVersion = new Version(_engine.Machine.GetOSInfo().osVersion);
                if (osVersion < minVersion)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns true only when a newer package was downloaded and applied. It returns false when
        /// cancellation is requested, when the OS is unsupported, when another check is running, on
        /// any failure, or when nothing was updated.
        /// </summary>
        public async Task<bool> CheckSirius(bool force)
        {
            bool updated = false;

            if (_cancellationToken.IsCancellationRequested)
            {
                _log.Info("Cancellation requested, skipping sirius check.");
                return false;
            }
            
            if (!IsOperatingSystemSupported)
            {
                _log.Debug("CheckSirius - service monitor not supported on this operating system version");
                return false;
            }

            // Test-and-set under the lock, so two callers cannot both pass the guard.
            lock (_syncSiriusCheckState)
            {
                if (_checkingSirius)
                {
                    _log.Info("Already checking sirius");
                    return false;
                }

                _checkingSirius = true;
            }

            try
            {
                _log.Info($"Service Monitor: {Module.Version}");

                bool failed = false;
                UpdateResponse response = null;
                // A forced call always queries Sirius. Otherwise UpdateCheckRequired decides, and
                // when it declines, the method still resets the backoff and books the daily check.
                bool performCheck = force || UpdateCheckRequired();
                if (performCheck )
                {
                    try
                    {
                        response = await CheckForUpdates();
                    }
                    catch (System.Exception ex2)
                    {
                        _log.Info("Error fetching update response from sirius", ex2);
                        SSPIExceptionHandler.IssueRestartWhenSSPIFailureDueToMissingSecurityPackage(ex2, _engine, _log);
                        failed = true;
                    }

                    // A fetch exception or a null response books a backoff retry. The early return
                    // still runs the finally block, which clears the busy flag.
                    if (failed ||(response == null))
                    {
                        _log.Info("Scheduling retry for failure");
                        ScheduleCheckSiriusRetry(true);
                        return false;
                    }

                    updated = ProcessSiriusUpdateResponse(response);
                } 

                // Reached even when no update was applied: a completed pass resets the backoff and
                // books the next check 1440 minutes out.
                ResetRetry();
                ScheduleCheckSiriusRetry(false);
            }
            catch (System.Exception ex)
            {
                // Unexpected errors, including a Module that is not loaded, also book a backoff
                // retry rather than reaching the caller.
                _log.Info("Error checking sirius. Will retry later", ex);
                ScheduleCheckSiriusRetry(true);
            }
            finally
            {
                lock (_syncSiriusCheckState)
                {
                    _checkingSirius = false;
                }
            }

            return updated;
        }

        /// <summary>
        /// With failures false the next check is 1440 minutes away. With failures true the delay
        /// comes from the backoff steps; timeNextRetry is only logged.
        /// </summary>
        private void ScheduleCheckSiriusRetry(bool failures)
        {
            if ( _cancellationToken.IsCancellationRequested)
            {
                _log.Info("Cancellation requested, skipping scheduling a sirius check retry.");
                return;
            }

            int interval = 1440; // back to normal schedule
            DateTime timeNextRetry = DateTime.Now.AddMinutes(interval);
            if (failures)
            {
                interval = GetNextRetryMinutes();
                timeNextRetry = DateTime.Now.AddMinutes(interval);
                _log.Info($"There have been failures, reschedule next attempt after this try set for {timeNextRetry}");
            }

            ScheduleCheckSirius(interval);
        }

        /// <summary>
        /// Books a single run (Count = 1) of the check job minutesToCheck minutes from now. Each
        /// later run books the one after it, so the chain continues only while runs keep happening.
        /// </summary>
        private void ScheduleCheckSirius(int minutesToCheck)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                _log.Info($"Cancellation requested, skipping scheduling a sirius check in {minutesToCheck} minutes.");
                return;
            }

            DateTime timeCheck = DateTime.Now.AddMinutes(minutesToCheck);
            //re-schedule the job, this job will get removed/re-added automatically if the service monitor is updated
            //how it works is the engine calls this from a job... when the engine restarts it recovers/resumes this job
            _schedulerHost.ScheduleEngineJob<ScheduledEngineCheckSiriusForServiceMonitorJob>
            (SiriusCheckJobName, string.Empty,
                new ScheduleRecurrenceExt { Count = 1,Start = timeCheck }.ToRRuleString(),
                MisfireInstructions.DoNothing);
        }

        async Task<UpdateResponse> CheckForUpdates()
        {
            _log.Debug("CheckForUpdates start");
            UpdateResponse result = await _siriusWrapper.GetPackageUpdate(Module.PackageName, Module.Version,false ,_cancellationToken);
            _log.Debug($"CheckForUpdates response: {result}");
            return result;
        }

        /// <summary>
        /// Resets the module's UpdateAvailable flag first, so an earlier true value does not
        /// survive a response with nothing newer. Any exception is logged and gives false.
        /// </summary>
        private bool ProcessSiriusUpdateResponse(UpdateResponse siriusResponse)
        {
            _log.Info("Entering ProcessSiriusUpdateResponse");

            if ( _cancellationToken.IsCancellationRequested)
            {
                _log.Info("Cancellation requested, skipping processing update response.");
                return false;
            }

            if (siriusResponse == null)
            {
                _log.Info("Received a Null response from Sirius, cannot do Modules updates.");
                return false;
            }

            if(!(siriusResponse?.Manifest?.Packages?.Any()??false))
            {
                _log.Info("Received an empty response from Sirius, no modules to update.");
                return false;
            }

            try
            {
                var module = Module;

                module.UpdateAvailable = false;
                Version sourceVer = module.Version;
                // Early exit when no entry with this package name lists a version newer than the
                // current one.
                if (!isPackageOutOfDate(module.PackageName, sourceVer, siriusResponse))
                {
                    return false;
                }
                
                string newVersion = null;
                string rootUpdateDirectory = null;
                _log.Info(@"Check if updates available for "+module.PackageName);
                // Check for package updates
                bool downloadSuccess = false;
                module.UpdateAvailable = IsUpdateAvailable(module.PackageName, sourceVer, siriusResponse, out AvailablePackage packageUpdateAvailable);
                if(module.UpdateAvailable)
                {
                    downloadSuccess = TryDownloadAvailablePackage(module.PackageName, packageUpdateAvailable, module.PackageDirectoryName, sourceVer, siriusResponse, out rootUpdateDirectory, out newVersion);
                    if (!downloadSuccess)
                    {
                        _log.Warn(@"Update available for package "+module.PackageName+" but download of package failed.");
                    }
                }

                // The module's locations and NewVersion are written even when nothing is applied.
                // With no update they are null; after a failed download they are empty strings,
                // except NewVersion, which holds the offered version if the download step got that
                // far.
                module.RootUpdateLocation = rootUpdateDirectory;
                module.UpdateLocation = rootUpdateDirectory;
                module.NewVersion = newVersion;

                _log.Info($"Do update module {module.PackageName}: {module.UpdateAvailable} to version {newVersion}");

                // Update runs only when a newer package exists and was downloaded and extracted
                // into the cache folder.
                if (module.UpdateAvailable && downloadSuccess)
                {
                    module.Update();
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                _log.Info("Error updating service monitor module", ex);
            }

            return false;
        }
        
        
        /// <summary>
        /// Returns false for a missing response, package name or current version. Otherwise it
        /// returns true if any entry with this name lists at least one version that
        /// IsSiriusVersionNewer reports as newer.
        /// </summary>
        private bool isPackageOutOfDate(string packageName, Version currentVersion, UpdateResponse siriusResponse)
        {
            if (siriusResponse == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(packageName))
            {
                return false;
            }

            if (currentVersion == null)
            {
                return false;
            }
            // Verify the update response has a newer version
            return siriusResponse.Manifest.Packages
                .Any(p => p.Name == packageName
                          && p.AvailablePackages != null &&
                          p.AvailablePackages.Any(a => VersionFormatter.IsSiriusVersionNewer(currentVersion, a.Semver)));
        }

        /// <summary>
        /// Picks the newest listed package of a matching entry that is newer than the current version.
        /// </summary>
        private bool IsUpdateAvailable(string packageName,
                                       Version currentVersion,
                                       UpdateResponse siriusResponse,
                                       out AvailablePackage package)
        {
            package = siriusResponse.Manifest.Packages
                    .Where(p => p.Name == packageName
                                && p.AvailablePackages != null &&
                                p.AvailablePackages.Any(a => VersionFormatter.IsSiriusVersionNewer(currentVersion, a.Semver)))
                    .Select(p => p.AvailablePackages
                        .Where(a => VersionFormatter.IsSiriusVersionNewer(currentVersion, a.Semver))
                        .Aggregate((best, a) => Version.TryParse(best.Semver, out Version bestVer)
                                                && VersionFormatter.IsSiriusVersionNewer(bestVer, a.Semver) ? a : best))
                    .FirstOrDefault();

            // Aggregate is safe here because the filter keeps only entries with at least one newer
            // version. A best candidate whose Semver fails Version.TryParse is kept. For example,
            // with current 1.0 and offers "1.2", "1.5", "1.1", the result is 1.5.
            return package != null;
        }

        /// <summary>
        /// Returns true with rootUpdateDirectory set to the module's cache folder once the package
        /// is downloaded, the old cache is removed and recreated, and the archive is extracted. Any
        /// failing step logs and returns false.
        /// </summary>
        private bool TryDownloadAvailablePackage(string packageName,
                                                 AvailablePackage package,
                                                 string packageDirectoryName,
                                                 Version currentVersion,
                                                 UpdateResponse siriusResponse,
                                                 out string rootUpdateDirectory,
                                                 out string newVersion)
        {
            rootUpdateDirectory = string.Empty;
            newVersion = string.Empty;

            if (package != null)
            {
                newVersion = package.Semver;
                _log.Info(@"New version of " + packageName + " available: " + package.FileHash.OriginalFilename + ", " + package.Semver);
                string downloadedPath = null;
                try
                {
                    var download = _siriusWrapper.Download(package, _cancellationToken);
                    // Blocking wait: a failed or cancelled download surfaces here as an exception,
                    // normally an AggregateException, and is caught below.
                    download.Wait();
                    downloadedPath = download.Result;
                }
                catch (Exception ex)
                {
                    _log.Info($@"Error downloading " + packageName + " from sirius", ex);
                    return false;
                }


                string cacheFolder = Module.CacheFolder;
                try
                {
                    if (DirectoryWrapper.Exists(cacheFolder))
                    {
                        // The previous cache contents are cleared first, so the extracted files
                        // are not mixed with an older version.
                        new DirectoryInfo(cacheFolder).RecursiveDelete(false);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("Error removing old cached version", ex);
                    return false;
                }

                try
                {
                    DirectoryWrapper.CreateDirectory(cacheFolder);
                }
                catch (Exception ex)
                {
                    _log.Warn("Could not create cache directory", ex);
                    return false;
                }

                try
                {
                    IDecompressor decompressor = _compressionFactory.GetDecompressor();
                    decompressor.Extract(downloadedPath, cacheFolder);
                }
                catch (Exception ex)
                {
                    _log.Warn($@"Error extracting {downloadedPath} to {cacheFolder}", ex);
                    return false;
                }
                finally
                {
                    // The downloaded archive is deleted whether extraction succeeded or not. A
                    // failure to delete is only logged and does not change the result.
                    try
                    {
                        if (FileWrapper.Exists(downloadedPath))
                        {
                            FileWrapper.Delete(downloadedPath);
                        }
                    }
                    catch (Exception e)
                    {
                        _log.Warn($@"Error deleting package file {downloadedPath}", e);
                    }
                }

                _log.Info(@"New version of " + packageName + " extracted and ready for install");
                rootUpdateDirectory = cacheFolder;
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when a policy has been received and updates are not paused. Otherwise it is true
        /// only when the module is not installed, so a missing install is fetched even while
        /// updates are paused.
        /// </summary>
        private bool UpdateCheckRequired()
        {
            if (_svcPolicy != null && !_softwareUpdateControl.PauseUpdates)
            {
                return true;
            }

            return !Module.IsInstalled;
        }

        /// <summary>
        /// Static flag that is true only while Uninstall runs; it is shared by all instances.
        /// </summary>
        public static bool IsUninstalling
        {
            get;set;
        }        

        /// <summary>
        /// Module is assigned only after Initialize succeeds. On failure the error is logged and
        /// the previous Module, possibly null, stays.
        /// </summary>
        public void LoadModule(IServiceMonitorModule module)
        {
            try
            {
                module.Initialize(_engine);
                Module = module;
            }
            catch (System.Exception ex)
            {
                _log.Info("LoadModule error", ex);
            }
        }
        
        /// <summary>
        /// Requires a loaded Module; calling it again after unloading throws on the null reference.
        /// </summary>
        public void UnloadModule()
        {
            Module.Close();
            Module = null;
        }

        /// <summary>
        /// Uses a new module instance of its own rather than any loaded Module. The finally block
        /// clears IsUninstalling on success and on failure alike.
        /// </summary>
        public static void Uninstall(IEAEngineInternal engine)
        {
            IsUninstalling = true;
            try
            {
                ServiceMonitorModule svcModule = new ServiceMonitorModule();
                svcModule.Initialize(engine);
                svcModule.Uninstall();
                return;
            }
            catch (Exception e)
            {
                _log.Error("Exception during uninstall", e);
            }
            finally
            {
                IsUninstalling = false;
            }
            
        }



        public void UpdatePolicy(ServicePolicy policy)
        {
            // If module service policy had been null...this is the first time we've ever read it
            if(_svcPolicy == null && policy != null && !_softwareUpdateControl.PauseUpdates)
            {
                // The first non-null policy, while updates are not paused, books a check one
                // minute out instead of waiting for the daily run.
                ScheduleCheckSirius(1);
            }
            _svcPolicy = policy;
            // Module must be loaded before a policy arrives, or this line throws.
            Module.Policy = policy;
        }
        
        /// <summary>
        /// Returns true if the service is already registered and running. Otherwise, when the
        /// module is not installed, it first tries to obtain it from Sirius, then enables the
        /// service only if the module is installed by then.
        /// </summary>
        public bool StartServiceMonitor()
        {
            if ((Module.IsServiceRegistered) && (Module.IsServiceRunning))
            {
                _log.Info("Service Monitor is already running");
                return true;
            }
            _log.Info("Starting Service Monitor");

            if (!Module.IsInstalled)
            {
                _log.Info("Service Monitor not installed, checking Sirius");
                Task checkSiriusTask = CheckSirius(false);
                // Waits up to 30 seconds. A cancelled token makes Wait throw
                // OperationCanceledException to the caller, and a timeout leaves the check running
                // in the background.
                if (checkSiriusTask.Wait(30000, _cancellationToken))
                {
                    _log.Debug("Service Monitor check Sirius task complete");
                    if (!Module.IsInstalled)
                    {
                        // The check can return at once because another check holds the busy flag.
                        // In that case this polls every 250 ms until that check finishes or
                        // cancellation is requested, then the installed state is read again.
                        if (_checkingSirius)
                        {
                            _log.Debug("Service Monitor Sirius check already running, will wait");
                            while (!_cancellationToken.IsCancellationRequested && _checkingSirius)
                            {
                                Thread.Sleep(250);
                            }
                        }
                    }
                }
                else
                {
                    _log.Debug("Service Monitor check Sirius task timed out");
                }
            }

            if (Module.IsInstalled)
            {
                _log.Debug("Service Monitor installed");
                return Module.EnableService();
            }

            _log.Debug("Service Monitor not installed, unable to start Service Monitor");
            return false;
        }
    }
}
