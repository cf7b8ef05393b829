/*
 * Fetches files into a Downloads folder under DataFolder, extracts archives, requests service
 * restarts and uninstall, stores plugin-scoped settings, applies module updates from a
 * package-update response, and publishes tray events. Download picks a client by URL: addresses
 * containing either configured service URI use the authenticated client and a whole-file fetch,
 * and all others use a plain client with either a whole-file or a partial download. Cancellations
 * that the engine's cancelSource did not request are treated as timeouts and raise the stored
 * download timeout. ProcessSiriusModulesUpdateResponse walks ModulesManager.Modules, downloads
 * newer packages and calls Update unless repeated failures have put the module into a one-day
 * back-off. Most Fire* methods record the latest value in _trayState, publish a PayloadContainer
 * on the event aggregator under a fixed topic, and log instead of rethrowing when that fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using EAControllerDomain;
using EAEngine;
using EAEngine.Compression;
using EAEngine.Configuration;
using EAEngine.DataContract;
using EAEngine.ELAM;
using EAEngine.Exclusions;
using static EAEngine.Native.WindowSession.Native;
using EAEngine.Policies;
using EAEngine.Rpc;
using EAEngine.SiriusIntegration;
using Sirius;
using EAEngine.UserModules;
using EAEngine.Utils;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using log4net;
using log4net.Core;
using BribeTro;
using BribeTro.Payloads;
using BribeTro.PubSubEvents;
using Microsoft.Win32;
using NebulaCommunication;
using NebulaExclusions.Host;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using LogLevel = BribeTro.LoggingLevel;
using Task = System.Threading.Tasks.Task;
using TaskStatus = System.Threading.Tasks.TaskStatus;

namespace EAEngine
{
    internal partial class EAEngine : MarshalByRefObject,
        IEAEngineInternal, 
        IEAEngine,
        ILicenseKeyContainer,
        IEAEngineHasExtraDetails,
        IEAEngineSchedulableMethods,
        IEAEngineControllerV8,
        IEAEngineControllerV7,
        IEAEngineControllerV6,
        IEAEngineControllerV5,
        IEAEngineControllerV4,
        IEAEngineControllerV3,
        IEAEngineControllerV2,
        IEAEngineController,
        IEAEngineHandlesResume,
        IEngineScheduleHost,
        IEAEngineHandlesPluginUnrecoverable,
        IEAEngineSettingsStore,
        ISupportModulesManager,
        IEAEngineSupportTrayIPCEvents,
        IEAEngineHandlesSessionChangesV2, 
        IEAEngineHandlesSessionChanges,
        ISupportEventAggregator,
        IEAEngineSupportTrayIPCScanEvents,
        IEAEngineSupportTrayIPCCommandEvents,
        ISDKUpdater,
        IEAEngineScanPhaseProgress,
        IEAEngineSupportTrayIPCResultsEvents,
        IEARestart,
        IEALoggingConfiguration,
        IEAEngineHasUriHostExclusions,
        IEAEngineHasSafeDeferrableSettingsShared,
        IEASupportServiceControlStatusUpdates,
        IProvideExclusionsRegistrar,
        IEAEngineExtraPropertySettingsRegistration, IManageELAM, INetworkService, IEngineDownloader
    {
        /// <summary>
        /// Blocks until the download task finishes, then moves the downloaded file onto file,
        /// replacing any copy already there. forceWholeFile matters only on the plain-client path,
        /// because the authenticated path always fetches the whole file. If the task ends in any
        /// state other than RanToCompletion, file is left untouched and the status is only logged.
        /// </summary>
        private void Download(string url, string file, bool forceWholeFile)
        {
            // Read once, in minutes. The same value sets the client timeout and appears in the
            // TimeoutException message. For example, with a value of 5 the client waits 5 minutes
            // and a timeout reports "(5 minutes)", while the incremented value applies only from
            // the next call.
            var timeout = Settings.GetDownloadTimeout();
            try
            {
                // Both the URI and the URL are lower-cased, so the Contains checks below ignore
                // case, and a URL with a mixed-case host still matches.
                var nebulaUri = GetNebulaUri().ToLowerInvariant();
                var downloadDir = GetDownloadDirectory();

                // Not the most glorious way to check if we're downloading from Nebula or something else
                var s = url.ToLowerInvariant();
                Task<string> downloadTask;
                if (!s.Contains(nebulaUri) && !s.Contains(DraberiaNebulaUri))
                {
                    // Passing false as disposeHandler keeps the factory's base handler alive when
                    // this client is disposed at the end of the using block.
                    using (var httpClient = new HttpClient(clientFactory.GetBaseHandler(), false))
                    {
                        log.Info("Downloading " + url + " to " + file);
                        httpClient.Timeout = TimeSpan.FromMinutes(timeout);

                        if (forceWholeFile)
                        {
                            downloadTask = DownloadWholeFile(url, downloadDir, cancelSource.Token, httpClient, GetRequestHeaders());
                        }
                        else
                        {
                            // Its string result is used the same way as DownloadWholeFile's: it is
                            // the path of the downloaded file, which is moved to file at the end.
                            var downloader = new NebulaCommunication.Download.PartialDownloader(httpClient, downloadDir, 1000u);
                            downloadTask = downloader.DownloadFile(url, cancelSource.Token, GetRequestHeaders());
                        }

                        // The wait has to stay inside the using block so the client is not
                        // disposed mid-transfer. If cancelSource fires, the wait throws
                        // OperationCanceledException. If the task itself fails, the failure
                        // arrives wrapped in an AggregateException.
                        downloadTask.Wait(cancelSource.Token);
                    }
                }
                else
                {
                    // This client comes from the factory and is not wrapped in using, so it is not
                    // disposed here.
                    var httpClient = clientFactory.BuildAuthenticatedClient() as HttpClient;

                    downloadTask = DownloadWholeFile(url, downloadDir, cancelSource.Token, httpClient, GetRequestHeaders());
                    // This wait takes no token, so an engine cancel does not end it early.
                    // Cancellation still reaches the request through the token passed to
                    // DownloadWholeFile.
                    downloadTask.Wait();
                }

                if (downloadTask.Status == TaskStatus.RanToCompletion)
                {
                    // The old file is deleted first because File.Move throws when the destination
                    // exists. The read-only bit is cleared first because File.Delete throws
                    // UnauthorizedAccessException on read-only files.
                    if (File.Exists(file))
                    {
                        var attr = File.GetAttributes(file);
                        if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            File.SetAttributes(file, attr & ~FileAttributes.ReadOnly);
                        File.Delete(file);
                    }
                    // This path may already have a de-duplicated name such as "a(1).zip" from
                    // DownloadWholeFile; it still ends up as file.
                    string tempFile = downloadTask.Result;
                    File.Move(tempFile, file);
                }
                else
                    log.Info($"Download did not complete... status{downloadTask.Status}");
            }
            catch (AggregateException aggEx)
            {
                // When the engine itself requested cancellation, the original exception is
                // rethrown as is, so callers see a shutdown and not a timeout. The stored timeout
                // is also left unchanged.
                if (cancelSource.IsCancellationRequested)
                {
                    throw;
                }

                var foundTimeout = false;
                // Flatten lifts exceptions out of nested AggregateExceptions, so a cancellation
                // wrapped two levels deep is still found by the loop.
                var ex = aggEx.Flatten();
                foreach (var e in ex.InnerExceptions)
                {
                    // TaskCanceledException derives from OperationCanceledException, so such an
                    // exception passes both checks. The only effect is that foundTimeout is set to
                    // true.
                    if (e is TaskCanceledException)
                    {
                        log.Debug("Download timed out " + url, e);
                        foundTimeout = true;
                    }
                    if (e is OperationCanceledException)
                    {
                        log.Debug("Download timed out " + url, e);
                        foundTimeout = true;
                    }
                }

                // An elapsed HttpClient.Timeout surfaces as a cancellation, not a
                // TimeoutException. That is why any cancellation the engine did not request is
                // translated into a timeout here.
                if (foundTimeout)
                {
                    // Raising the stored timeout makes the next Download call wait longer. The
                    // exception thrown now still reports the old value captured at the start.
                    Settings.IncrementDownloadTimeout();
                    log.Info("Increasing download timeout");
                    throw new TimeoutException($"Http request timed out({timeout} minutes)", ex);
                }

                throw ex;
            }
            catch (TaskCanceledException taskEx)
            {
                // This catch and the next one cover cancellations thrown directly, without an
                // AggregateException wrapper, and apply the same rule: engine cancels are
                // rethrown, and anything else becomes a TimeoutException after the timeout is
                // raised.
                if (cancelSource.IsCancellationRequested)
                {
                    throw;
                }

                log.Info("Download timed out " + url, taskEx);
                var timeoutEx = new TimeoutException($"Http request timed out({timeout} minutes)", taskEx);
                log.Info("Increasing download timeout");
                Settings.IncrementDownloadTimeout();
                throw timeoutEx;
            }
            catch (OperationCanceledException operationCancelEx)
            {
                if (cancelSource.IsCancellationRequested)
                {
                    throw;
                }

                log.Info("Download timed out " + url, operationCancelEx);
                var timeoutEx = new TimeoutException($"Http request timed out({timeout} minutes)", operationCancelEx);
                log.Info("Increasing download timeout");
                Settings.IncrementDownloadTimeout();
                throw timeoutEx;
            }
            catch (Exception ex)
            {
                // Any other failure, such as an IO error while moving the file, is logged together
                // with the URL and rethrown unchanged.
                log.Info("Download failed. " + url, ex);
                throw;
            }
        }

        /// <summary>
        /// Builds three identification headers from MachineId, NebulaMachineId and AccountId.
        /// Download attaches them to every request, whichever branch it takes.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetRequestHeaders()
        {
            return new[]
            {
                new KeyValuePair<string, string>("mb_machine", this.MachineId),
                new KeyValuePair<string, string>("mb_neb_machine", this.NebulaMachineId),
                new KeyValuePair<string, string>("mb_neb_account", this.AccountId)
            };
        }

        /// <summary>
        /// Sends a GET with the given headers and streams the body to a temporary file. It then
        /// renames that file inside tempDir to the name the server supplied, or to "file" when none
        /// is given, and returns the final path. cancelToken is passed only to SendAsync.
        /// </summary>
        private async Task<string> DownloadWholeFile(string url, string tempDir, CancellationToken cancelToken, HttpClient client, IEnumerable<KeyValuePair<string, string>> headers)
        {
            // Because this default is never empty, the rename step below runs whenever the
            // temporary file exists, even when the response carries no Content-Disposition.
            var sourceFilename = "file";

            string tempPath;
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
            {
                foreach (var header in headers)
                {
                    requestMessage.Headers.Add(header.Key, header.Value);
                }

                // User agent is required by some download hosts
                requestMessage.Headers.UserAgent.Add(ProductInfoHeaderValue.Parse(_defaultHttpUserAgent));

                // With the default completion option the whole body is buffered before SendAsync
                // returns, so the client Timeout covers the entire transfer and not just the
                // response headers.
                var responseMessage = await client.SendAsync(requestMessage, cancelToken);
                await responseMessage.EnsureSuccessStatusCodeAndReadBody();

                // Try to get a source file name from the response
                if (responseMessage.Content.Headers.ContentDisposition != null)
                {
                    var descriptionFilename = responseMessage.Content.Headers.ContentDisposition.FileName;
                    if (!string.IsNullOrEmpty(descriptionFilename))
                        sourceFilename = Path.GetFileName(descriptionFilename.Replace("\"", string.Empty));
                }

                // We will internally just write to a temporary file
                tempPath = Path.Combine(tempDir, Path.GetTempFileName());
                using (var source = await responseMessage.Content.ReadAsStreamAsync())
                using (var dest = File.OpenWrite(tempPath))
                    source.CopyTo(dest);
            }

            // And _if_ we got a source filename _and_ that temp path filename exists, move
            // it to a file of that name, in the directory.
            // But in either case, always return the name of the file. Whether the temp was moved,
            // or whether it was left as-is.
            var filename = tempPath;
            if (File.Exists(tempPath) && !string.IsNullOrEmpty(sourceFilename))
            {
                filename = Path.Combine(tempDir, sourceFilename);
                // The counter starts at 1 and never resets. For example, if "a.zip" and "a(1).zip"
                // both exist, the loop tries "a(1).zip" and then "a(2).zip", and the file is moved
                // to "a(2).zip".
                var i = 1;
                var basename = Path.GetFileNameWithoutExtension(filename);
                var extension = Path.GetExtension(filename);
                // De-dupe
                while (File.Exists(filename))
                    filename = Path.Combine(tempDir, string.Format("{0}({1}){2}", basename, i++, extension));

                File.Move(tempPath, filename);
            }

            return filename;
        }


        /// <summary>
        /// Creates the Downloads folder on first use, so callers can write into the returned path
        /// right away.
        /// </summary>
        public string GetDownloadDirectory()
        {
            var downloadDir = Path.Combine(DataFolder, "Downloads");
            if (!Directory.Exists(downloadDir))
                Directory.CreateDirectory(downloadDir);
            return downloadDir;
        }

        /// <summary>
        /// CompressionFactory picks the decompressor. The archive is deleted in the finally block
        /// whether extraction succeeds or throws. A failed deletion is only logged, so it never
        /// hides the extraction result.
        /// </summary>
        public void Extract(string zipFile, string folder)
        {
            log.Debug("Extracting " + zipFile + " to " + folder);
            try
            {
                // Choose the appropriate decompressor
                IDecompressor decompressor = new CompressionFactory().GetDecompressor();
                decompressor.Extract(zipFile, folder);
            }
            catch (Exception ex)
            {
                log.Info($"Error extracting {zipFile} to {folder}", ex);
                throw;
            }
            finally
            {
                try { if (File.Exists(zipFile)) File.Delete(zipFile); }
                catch (Exception ex) { log.Info("Could not cleanup zip file " + zipFile, ex); }
            }
        }

        public void RestartService()
        {
            RestartService("Nebula restart requested");
        }

        public void RestartService(string requestMessage)
        {
            RestartService(requestMessage, false);
        } 
        /// <summary>
        /// ReadyToProcessCommands is cleared before the restart is requested, so no new commands
        /// are accepted while the restart is pending. suppressRestartCounter is passed through to
        /// restartSupervisor unchanged.
        /// </summary>
        public void RestartService(string requestMessage, bool suppressRestartCounter = false)
        {
            log.Debug("Restarting service, so no more commands");
            ReadyToProcessCommands = false;

            this.restartSupervisor.RequestARestart(requestMessage, suppressRestartCounter);
        }
        /// <summary>
        /// Opens the key with write access and returns false with errorReason set when either the
        /// key or the Flags value is missing. Otherwise it rewrites Flags as a DWORD and returns
        /// true.
        /// </summary>
        public bool ForceUnlock(ref string errorReason)
        {
            errorReason = string.Empty;
            string key = @"SYSTEM\CurrentControlSet\Services\SvcFlightRecorder";
            using (RegistryKey hklm = Registry.LocalMachine.OpenSubKey(key, true))
            {
                if (hklm != null)
                {
                    var valueExists = hklm.GetValue("Flags");
                    if (valueExists != null)
                    {
                        // The value is read a second time and converted to uint. The AND with the
                        // complement clears every bit that is set in valueToRemove and keeps all
                        // other bits. For example, Flags 0x1F becomes 0x03.
                        var currentValue = Convert.ToUInt32(hklm.GetValue("Flags"));
                        var valueToRemove = 28u;
                        hklm.SetValue("Flags", (currentValue & ~valueToRemove), RegistryValueKind.DWord);
                        return true;
                    }

                    errorReason = $"Flags value does not exist - {key}";
                    return false;
                }

                errorReason = $"HKLM key does not exist - {key}";
                return false;
            }
        }
        /// <summary>
        /// Resuming the service triggers an immediate check for updates through RequestCheckSirius.
        /// </summary>
        public void Resume()
        {
            log.Info("Service Resume... Check Sirius for updates");
            RequestCheckSirius();
        }

        public string GetLicenseKey()
        {
            var licenseKey = Settings.GetLicenseKey();
            return licenseKey;
        }

        public void SetLicenseKey(string licenseKey)
        {
            Settings.SaveLicenseKey(licenseKey);
        }
        
        [Obsolete("GetSchedulesForPlugin no longer used")]
        public ScheduledCommand[] GetSchedulesForPlugin(IScheduleablePlugin plugin)
        {
            log.Debug("Plugin called deprecated function to get schedules");
            return new ScheduledCommand[] {};
        }

        [Obsolete("PluginWillHandleSchedule no longer used")]
        public void PluginWillHandleSchedule(ScheduledCommand schedule)
        {
            log.Debug("Plugin called deprecated function to handle " + schedule.ScheduleId + " " + schedule.Command);
        }

        /// <summary>
        /// IsUninstallCalled is set before any work begins, so a second call does nothing. On
        /// Windows 10 or later, service protection is removed first. Next, every in-process plugin
        /// that implements IEAPluginPrepForUninstall and every hosted plugin exposing the RPC
        /// client is asked to prepare. Finally the ForceUninstall setting is saved and msiexec is
        /// launched without waiting for it to finish. Each plugin's rebootRequired answer is only
        /// logged.
        /// </summary>
        public void MarkedForUninstall()
        {
            if (!IsUninstallCalled)
            {
                IsUninstallCalled = true;
                if (IsWindows10Plus)
                {
                    ElamProtectionManager elamProtectionManager = new ElamProtectionManager(_serviceProtectionManagerFactory, _securityCatalogManagerFactory, _serviceControllerWrapper, _winKernel32, _advApi32, _catalogFiles, systemIOWraps.FileWrap);
                    elamProtectionManager.RemoveServiceProtection();
                }
                log.Debug($"Prep for UninstallPlugins");

                foreach (var plugin in this.pluginFactory.GetPlugins().Select(kvp => kvp.Value.Plugin))
                {
                    if (plugin as IEAPluginPrepForUninstall is IEAPluginPrepForUninstall
                        pluginWithPrepForUninstall)
                    {
                        var rebootRequired = pluginWithPrepForUninstall.PrepForUninstall();
                        log.Debug(
                            $"PrepForUninstall for plugin '{((IEAPlugin) pluginWithPrepForUninstall).Name}' rebootRequired:{rebootRequired}");
                    }
                }

                if (PolicyHandler != null)
                {
                    // Hosted plugins are visited from the last entry in HostPlugins to the first.
                    for (int i = PolicyHandler.HostPlugins.Count - 1; i >= 0; i--)
                    {
                        var hostPlugin = PolicyHandler.HostPlugins[i];
                        foreach (var plugin in hostPlugin.Services.OfType<Draberia.EA.Rpc.IEAPluginPrepForUninstall.IEAPluginPrepForUninstallClient>())
                        {
                            // This is an RPC call to the hosted plugin with an empty request. The
                            // boolean reply is read from Value.
                            var rebootRequired = plugin.PrepForUninstall(new Empty()).Value;
                            log.Debug(
                                $"PrepForUninstall for plugin '{hostPlugin.PluginName}' rebootRequired:{rebootRequired}");
                        }
                    }
                }
                
                Settings.SaveSetting("ForceUninstall", true.ToString());
                // msiexec is taken from the System folder, and its verbose log goes into that
                // folder's parent. For example, when System is C:\Windows\System32, the log is
                // written to C:\Windows\endpointMsi.txt.
                string msiExec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
                DirectoryInfo systemDir =
                    Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System));

                // The doubled braces in the format string become literal braces around the product
                // code. /q runs the uninstall silently, and /norestart stops the installer from
                // rebooting the machine.
                var commandText = String.Format(
                    "{0} /X{{949D1792-E377-4348-8BC4-6D643EF49B21}} /q /L*V \"{1}\\endpointMsi.txt\" /norestart MSIRESTARTMANAGERCONTROL=\"Disable\"",
                    msiExec, systemDir);
                log.Info($"Uninstall is executing: {commandText}");
                PROCESS_INFORMATION processInformation = new PROCESS_INFORMATION();
                STARTUPINFO startupInformation = new STARTUPINFO();
                SECURITY_ATTRIBUTES procSecAttr = new SECURITY_ATTRIBUTES();
                SECURITY_ATTRIBUTES thrSecAttr = new SECURITY_ATTRIBUTES();
                // nLength must hold the size of the structure for CreateProcess to accept the
                // security attributes.
                procSecAttr.nLength = Marshal.SizeOf(procSecAttr);
                thrSecAttr.nLength = Marshal.SizeOf(thrSecAttr);
                
                const uint NORMAL_PRIORITY_CLASS = 0x20;
                // With a null application name, CreateProcess takes the executable from the start
                // of commandText. The child process starts with default startup information and
                // the parent's environment.
                bool success = Native.WindowSession.Native.CreateProcess(
                    null, // application name 
                    commandText, // cmd line 
                    ref procSecAttr, // process attributes 
                    ref thrSecAttr, // thread attributes 
                    false, // inherit handles 
                    NORMAL_PRIORITY_CLASS, // creation flags 
                    IntPtr.Zero, // environment
                    null, // current directory 
                    ref startupInformation, // startup information 
                    out processInformation);
                if (!success)
                {
                    // The number logged here is the Win32 error from the failed CreateProcess
                    // call; no process was started.
                    var lastWin32LastWin32Error = Marshal.GetLastWin32Error();
                    log.Info($"Could not execute uninstall command. The process exited with code: {lastWin32LastWin32Error}");
                }
            }
        }
        
        /// <summary>
        /// Plugin settings are stored under the plugin's name, an underscore and the key. For
        /// example, plugin "Scanner" with key "Level" is stored as "Scanner_Level". A null plugin
        /// stores the key as given. Get builds the same prefix, so values round-trip.
        /// </summary>
        public void Save(IEAPlugin plugin, string key, string value)
        {
            if (plugin != null)
            {
                key = plugin.Name + "_" + key;
                Settings.SaveSetting(key, value);
            }
            else
            {
                Settings.SaveSetting(key, value);
            }
        }

        /// <summary>
        /// Plugin keys are read only from Settings. Global keys fall back to the app settings when
        /// Settings has no entry (or is not open yet: its key is built from the account token read
        /// here), and the result starts as an empty string.
        /// </summary>
        public string Get(IEAPlugin plugin, string key)
        {
            string value = string.Empty;
            if (plugin != null)
            {
                key = plugin.Name + "_" + key;
                value = Settings.GetSetting(key);
            }
            else
            {

                // The null-conditional call makes a missing Settings object count as "no entry",
                // so the lookup falls back to _appSettings instead of throwing.
                if (Settings?.ContainsSetting(key) == true)
                    value = Settings.GetSetting(key);
                else
                    value = _appSettings.Get(key);
            }

            return value;
        }
        
        /// <summary>
        /// A null response, or a manifest with no packages, ends the method before any module is
        /// touched. Otherwise each module is checked, downloaded and updated on its own, and an
        /// exception in one module is logged without stopping the rest.
        /// </summary>
        public void ProcessSiriusModulesUpdateResponse(UpdateResponse siriusResponse)
        {
            log.Info("Entering ProcessSiriusModulesUpdateResponse");

            if (siriusResponse == null)
            {
                log.Info("Received a Null response from Sirius, cannot do Modules updates.");
                return;
            }

            if (!siriusResponse.Manifest.Packages.Any())
            {
                log.Info("Received an empty response from Sirius, no modules to update.");
                return;
            }

            foreach (var kvp in ModulesManager.Modules)
            {
                try
                {
                    var module = kvp.Value;
                    // The flag is reset first, so a module skipped by the out-of-date check ends
                    // with UpdateAvailable false rather than a stale value from an earlier
                    // response.
                    module.UpdateAvailable = false;
                    var currentVersion = module.Version;

                    // Do not remove this condition. this is for future compatibility
                    if (!isPackageOutOfDate(module.PackageName, currentVersion, siriusResponse))
                    {
                        continue;
                    }

                    string newVersion = null;
                    string updateLocation = null;
                    string rootUpdateLocation = null;
                    var isDownloaded = false;

                    log.Info($"Check if updates available for {module.PackageName}");

                    module.UpdateAvailable = IsUpdateAvailable(module.PackageName, currentVersion, siriusResponse,
                        out var pkgObj);

                    if (module.UpdateAvailable)
                    {
                        isDownloaded = TryDownloadAvailablePackage(module.PackageName, pkgObj, module.PackageDirectoryName, currentVersion, siriusResponse, out rootUpdateLocation,
                            out updateLocation, out newVersion);

                        if (!isDownloaded)
                        {
                            log.Warn($"Update available for package {module.PackageName} but download of package failed.");
                        }
                    }

                    // These are assigned whenever the check above passes. They stay null unless
                    // TryDownloadAvailablePackage filled them in, so a module with no update or a
                    // failed download gets null locations.
                    module.RootUpdateLocation = rootUpdateLocation;
                    module.UpdateLocation = updateLocation;
                    module.NewVersion = newVersion;

                    log.Info(
                        $"Do update module {module.PackageName}: {module.UpdateAvailable} to version {newVersion}");

                    // Both operands are plain booleans, so the non-short-circuit & gives the same
                    // result as &&.
                    if (module.UpdateAvailable & isDownloaded)
                    {
                        var failedPackage = GetFailedPackage(module.PackageName, "FailedPackages");
                        // Back-off applies from the third recorded failure. Such a module is
                        // skipped until one day after LastRetryTime. For example, a last retry at
                        // 10:00 Monday postpones updates until after 10:00 Tuesday. After that
                        // point the failure record is removed and Update runs again.
                        if (failedPackage != null && failedPackage.FailedAttempts > 2)
                        {
                            var failedPackageGracefulTime = failedPackage.LastRetryTime.AddDays(1);
                            if (System.DateTime.Now > failedPackageGracefulTime)
                            {
                                RemoveFailedPackage(module.PackageName, "FailedPackages");
                            }
                            else
                            {
                                log.Debug($"Module {module.PackageName} failed to install {failedPackage.FailedAttempts} times. Next retry is postponed after {failedPackageGracefulTime}.");
                                continue;

                            }
                        }

                        module.Update();
                    }

                }
                catch (Exception ex)
                {
                    // The key is logged, and the loop continues with the next module.
                    log.Info("Error updating module " + kvp.Key, ex);
                }
            }
        }


        public event CommandResponseDelegate CommandResponseEvent;

        /// <summary>
        /// There is no try block here, so malformed JSON throws a Json.NET exception to the caller
        /// before anything is stored or published.
        /// </summary>
        public void FireToasterRequest(string jsonRequest)
        {
            var command = JsonConvert.DeserializeObject<RebootPostponeCommand>(jsonRequest);
            FireRebootPostponeRequest(command);
        }

        /// <summary>
        /// The command is stored as the current request in _trayState before it is published. It
        /// goes out on the same "event.command.results" topic that FireCommandResults uses.
        /// </summary>
        protected void FireRebootPostponeRequest(RebootPostponeCommand command)
        {
            _trayState.RebootPostponeRequest = command;
            var payload = new PayloadContainer<RebootPostponeCommand>()
            {
                Data = command
            };
            aggregator.Publish("event.command.results", payload);
        }

        /// <summary>
        /// Product code and scan status are stored in _trayState before publishing, so the stored
        /// values are updated even if the publish then fails.
        /// </summary>
        public void FireStatusUpdate(TrayStatusEnum statusCode, ProductCodeEnum productCode)
        {
            try
            {
                _trayState.ProductCode = productCode;
                _trayState.ScanStatus = statusCode;
                var scanPayload = new PayloadContainer<ScanStatusUpdatePayload>()
                {
                    Data = new ScanStatusUpdatePayload()
                    {
                        ScanStatus = statusCode,
                        ProductCode = productCode,
                    }
                };
                aggregator.Publish("event.toaster.scan_status_update", scanPayload);
            }
            catch (Exception exception)
            {
                log.Info("Error trying to send StatusUpdate event notification", exception);
            }
        }

        public void FireRebootPostponed()
        {
            try
            {
                // CurrentRebootCommand becomes the stored request, and the published data is just
                // the topic name itself.
                _trayState.RebootPostponeRequest = CurrentRebootCommand;
                var notifyPayload = new PayloadContainer<string>()
                {
                    Data = "event.toaster.reboot_postpone_triggered"
                };
                aggregator.Publish("event.toaster.reboot_postpone_triggered",notifyPayload);
            }
            catch (Exception exception)
            {
                log.Info("Error trying to send RebootPostponed event notification", exception);
            }
        }

        /// <summary>
        /// Publishes two events in order: the UI options, then the anti-tamper hash from
        /// policy.UninstallPassword wrapped as a command result. If the first publish throws, the
        /// second never runs, although _trayState has already been updated.
        /// </summary>
        public void FireUpdateEndpointInterfaceOptions(EndpointUIOptions options)
        {
            try
            {   
                _trayState.EndpointInterfaceOptions = options;
                _trayState.AntiTamperPasswordHash = policy.UninstallPassword;
                var optionsPayload = new PayloadContainer<EndpointUIOptions>()
                    {Data = options};
                 aggregator.Publish("event.options.update_endpoint_interface", optionsPayload);

                var commandResult = new CommandResultsPayload()
                {
                    Command = new CommandContext
                    {
                        Command = "event.command.anti_tamper_password_updated"
                    },

                    Result = _trayState.AntiTamperPasswordHash,
                };

                var payload = new PayloadContainer<CommandResultsPayload>() {Data = commandResult};
                aggregator.Publish("event.command.results", payload);

            }
            catch (Exception exception)
            {
                log.Info("Error trying to send Update EndpointInterfaceOptions event notification", exception);
            }
        }

        /// <summary>
        /// NotifyUser is true only when the status is Failed. This method updates no _trayState
        /// field.
        /// </summary>
        public void FireUpdateRegistrationStatus()
        {
            try
            {
                var registrationPalyload = new PayloadContainer<RegistrationDetails>() {
                    Data = new RegistrationDetails()
                    {
                        Status = RegistrationStatus,
                        NotifyUser = RegistrationStatus == RegistrationStatus.Failed,
                    }
                };
                aggregator.Publish("event.registration.status_update", registrationPalyload);
            }
            catch (Exception exception)
            {
                log.Info("Failed to send registration status update notification due to an error.", exception);
            }
        }

        public void FireScannerStateChanged(PluginState newState)
        {
            try
            {
                _trayState.ScannerState = newState;
                var payload = new PayloadContainer<ScannerStateChangePayload>()
                {
                    Data = new ScannerStateChangePayload()
                    {
                        NewState = newState,
                    }
                };
                aggregator.Publish("event.scanner.state_changed", payload);
            }
            catch (Exception exception)
            {
                log.Debug("Error trying to send ScannerStateChanged event notification", exception);
            }
        }

        /// <summary>
        /// Every progress update is published, but only user-initiated ones are stored in
        /// _trayState. Scans that no user started therefore do not replace the stored progress.
        /// </summary>
        public void FireScanProgressUpdate(ScanProgressPayload scanProgress)
        {
            try
            {
                if (scanProgress.IsUserInitiated())
                {
                    _trayState.ScanProgress = scanProgress;
                }
                var payload = new PayloadContainer<ScanProgressPayload>()
                {
                    Data = scanProgress
                };
                aggregator.Publish("event.scan.progress_update", payload);
            }
            catch (Exception exception)
            {
                log.Debug("Error trying to send ScanProgress event notification", exception);
            }
        }

        /// <summary>
        /// command may be null; the null-conditional then leaves InitiatingUserSID null. Whether
        /// the start is stored in _trayState depends on the IsUserInitiated check in
        /// FireScanProgressUpdate.
        /// </summary>
        public void FireScanStart(CommandContext command)
        {
            var progress = new ScanProgressPayload()
            {
                Status = ScanStatus.ScanStarted,
                InitiatingUserSID = command?.InitiatingUserSID,
                InitiatingCommand = command,
            };
            FireScanProgressUpdate(progress);
        }

        public void FireCommandCancelled(CancelledCommandPayload cancelledCommand)
        {
            try
            {
                var payload = new PayloadContainer<CancelledCommandPayload>()
                {
                    Data = cancelledCommand
                };
                aggregator.Publish("event.command.cancelled", payload);
            }
            catch (Exception exception)
            {
                log.Debug("Error trying to send cancelled command event notification", exception);
            }
        }

        /// <summary>
        /// Published on the same topic as reboot-postpone requests and the anti-tamper hash update,
        /// so subscribers tell them apart by payload type or command.
        /// </summary>
        public void FireCommandResults(CommandResultsPayload results)
        {
            try
            {
                var payload = new PayloadContainer<CommandResultsPayload>()
                {
                    Data = results
                };
                aggregator.Publish("event.command.results", payload);
            }
            catch (Exception exception)
            {
                log.Debug("Error trying to send command results event notification", exception);
            }

        }



        public void FireLoggingLevelUpdate(LogLevel level)
        {
            try
            {
                var updateLevelPayload = new LoggingLevelPayload()
                {
                    Level = level
                };
                var updateLevelData = new PayloadContainer<LoggingLevelPayload>()
                {
                    Data = updateLevelPayload
                };

                // With the null-conditional, nothing is published when aggregator is null. The
                // other Fire methods would instead throw inside their try block and log the error.
                aggregator?.Publish("event.logging.level_update", updateLevelData);
            }
            catch (Exception exception)
            {
                log.Debug("Error trying to send LoggingLevelUpdate event notification", exception);
            }
        }
    }
}
