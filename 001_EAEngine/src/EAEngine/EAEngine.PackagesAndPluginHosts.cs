/*
 * Extends the EAEngine class with package, plugin-host and registry helpers.
 * SOLSALIXServiceVersionAtLeast feeds MinimumSHA2Supported, and ReplaceIRWithEP rewrites the
 * shared policy.packages list. The failed-package retry list is a JSON document kept in one
 * setting per key; three methods read and rewrite it under the static syncRoot lock. HandleApiUrl
 * routes plugin requests by URL prefix to the command dispatcher (boomerang), the scheduler or an
 * authenticated web client. Its finally block sends a reply to the named plugin even when handling
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using log4net;
using BribeTro;
using BribeTro.PubSubEvents;
using EACommon.Utils;
using EAControllerDomain;
using EAEngine.Configuration;
using EAEngine.DataContract;
using EAEngine.Http;
using EAEngine.Info;
using EAEngine.Scheduler;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FetchResponse = Draberia.EA.Rpc.FetchResponse;
using NebulaExclusions.Host;
using EAEngine.Policies;
using EAEngine.Rpc;
using EAEngine.UserModules;
using Process = System.Diagnostics.Process;

namespace EAEngine
{
    internal partial class EAEngine : MarshalByRefObject, IEAEngineInternal, BribeTro.IEAEngine, ILicenseKeyContainer,
                                      IEAEngineHasExtraDetails, IEAEngineSchedulableMethods, IEAEngineControllerV8,
                                      IEAEngineControllerV7, IEAEngineControllerV6, IEAEngineControllerV5,
                                      IEAEngineControllerV4, IEAEngineControllerV3, IEAEngineControllerV2,
                                      IEAEngineController, IEAEngineHandlesResume, IEngineScheduleHost,
                                      IEAEngineHandlesPluginUnrecoverable, IEAEngineSettingsStore, ISupportModulesManager,
                                      IEAEngineSupportTrayIPCEvents, IEAEngineHandlesSessionChangesV2,
                                      IEAEngineHandlesSessionChanges, ISupportEventAggregator,
                                      IEAEngineSupportTrayIPCScanEvents, IEAEngineSupportTrayIPCCommandEvents, ISDKUpdater,
                                      IEAEngineScanPhaseProgress, IEAEngineSupportTrayIPCResultsEvents, IEARestart,
                                      IEALoggingConfiguration, IEAEngineHasUriHostExclusions,
                                      IEAEngineHasSafeDeferrableSettingsShared, IEASupportServiceControlStatusUpdates,
                                      IProvideExclusionsRegistrar, IEAEngineExtraPropertySettingsRegistration, IManageELAM,
                                      INetworkService, IEngineDownloader
    {
        // One static logger named "EAEngine" serves every instance and every member of this class.
        private static readonly ILog log = LogManager.GetLogger("EAEngine");

        // Static readonly only fixes the array reference; its elements can still be overwritten in
        // place.
        private static readonly string[] SettingsToKeep =
                                    {
                                        "AccountToken", "NebulaUri", "Proxy.Server", "Proxy.Port", "Proxy.User",
                                        "Proxy.Password", "SiriusRing", "SiriusToken", "SiriusUri", "ArkUri", "InitialScanDate"
                                    };

        private static readonly string[] AdditionalUpgradeSettingsToKeep =
                                            {
                                                "NebulaMachineId", "IgnoreMBC"
                                            };

        // Public and static, so this one lock object is shared by every EAEngine instance in the
        // process and by any outside caller.
        public           static object appSettingsConfigLock = new object();
        // Static lock that makes the read-modify-write of the failed-package settings atomic.
        // Because it is static, it serializes those calls across all instances and all setting
        // keys, not just per key.
        private          static object             syncRoot = new object();
        // Pairs an extra-details handler with a readable type name. For a remoting proxy, the name
        // is resolved through the proxy's object reference.
        private class HandlerWithTypename
        {
            public HandlerWithTypename(IExtraDetailsHandler handler)
            {
                Handler = handler;
                if (handler is MarshalByRefObject)
                {
                    try
                    {
                        // GetType on a transparent proxy would not name the remote type, so the
                        // name is taken from the ObjRef's TypeInfo. If that lookup fails for any
                        // reason, the catch falls back to the local short type name.
                        TypeName = RemotingServices.GetObjRefForProxy((MarshalByRefObject) handler).TypeInfo.TypeName;
                    }
                    catch
                    {
                        TypeName = handler.GetType().Name;
                    }
                }
                else
                {
                    TypeName = handler.GetType().Name;
                }
            }
            public IExtraDetailsHandler Handler { get; private set; }
            public string TypeName { get; private set; }
        }

        // True only when no "Incident Response" entry exists in the version list and NCEP is new
        // enough. For example, sdk_version "4.6.0" with no IR gives true, while any IR entry
        // forces false whatever the NCEP version.
        public bool MinimumSHA2Supported
        {
            get
            {
                try
                {
                    const string mbirName = "Incident Response";
                    const string ncepName = "sdk_version";
                    List<VersionInfo> versionInfos = GetVersionInfos().ToList();
                    bool mbirPresent = versionInfos.Any(x => x.Name == mbirName);
                    VersionInfo ncep = versionInfos.FirstOrDefault(x => x.Name == ncepName);
                    bool newNCEPPresent = false;
                    // An sdk_version entry takes precedence; the SOLSALIXService file version is
                    // consulted only when that entry or its version is missing.
                    if (ncep != null && (ncep.Version != null))
                    {
                        log.Debug("Found NCEP version: " + ncep.Version);
                        // Version.Parse("4.5.8") equals new Version(4, 5, 8), so exactly 4.5.8
                        // qualifies. A malformed string throws, and the outer catch turns that
                        // into false.
                        newNCEPPresent = (Version.Parse(ncep.Version) >= new Version(4, 5, 8));
                    }
                    else
                    {
                        log.Debug("No NCEP version found. Checking for SOLSALIXService version");
                        // A null result means the executable was missing or unreadable, and it is
                        // treated the same as too old.
                        newNCEPPresent = SOLSALIXServiceVersionAtLeast(new Version(3, 2, 0, 1052)) ?? false;
                    }
                    log.Debug($"mbirPresent: {mbirPresent} - newNCEPPresent: {newNCEPPresent} - MinimumSHA2Supported: {!mbirPresent &&newNCEPPresent}");
                    return !mbirPresent && newNCEPPresent;
                }
                catch (Exception e)
                {
                    // Every exception is logged here and execution falls through to the false
                    // return below, so callers never see a throw.
                    log.Error(e);
                }
                log.Debug("MinimumSHA2Supported return false");
                return false;
            }
        }


        // Creates the list on first read, so callers never get null. The same instance is returned
        // afterwards, and callers add to it directly.
        public List<string> PluginAlerts
        {
            get
            {
                if (_pluginAlerts == null)
                {
                    _pluginAlerts = new List<string>();
                }
                return _pluginAlerts;
            }
        }

        // Returns null when the SOLSALIXService executable cannot be found or its product version
        // cannot be parsed, true or false otherwise. The caller decides how to treat null.
        public bool? SOLSALIXServiceVersionAtLeast(Version minVersion)
        {
            // In a 32-bit process on 64-bit Windows, ProgramFiles resolves to the x86 Program
            // Files folder.
            string winPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string solsalixLocation = Path.Combine(winPath, "Draberia", "Anti-Malware", "SOLSALIXService.exe");

            // A program_folder in the Endpoint Protection policy overrides the Program Files
            // default, but only if SOLSALIXService.exe actually exists there; otherwise the default
            // path is kept.
            if (policy?.packages?.Any(p => p.ProductName == "Endpoint Protection") == true)
            {
                Package ep = policy.packages.First(p => p.ProductName == "Endpoint Protection");

                try
                {
                    // ep.Policy holds the package policy as a JSON string. If rtp_settings or
                    // program_folder is missing, programFolder ends up null. If either is not an
                    // object, indexing throws, and the catch below keeps the default path.
                    JObject parsedPolicy = JObject.Parse(ep.Policy);

                    string programFolder = parsedPolicy["rtp_settings"]?["program_folder"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(programFolder))
                    {
                        string customProgramLocation = Path.Combine(programFolder, "SOLSALIXService.exe");
                        if (File.Exists(customProgramLocation))
                        {
                            solsalixLocation = customProgramLocation;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("Unable to read custom program location from Endpoint Protection Policy. Using defaults", ex);
                }
            }

            try
            {
                // FileNotFoundException is caught separately only to log a clearer message. Both
                // catch paths return null, unlike the true or false of a completed comparison.
                EACommon.Utils.IFileVersionInfoWrap solsalixServiceFileVersionInfo = _fileVersionInfoFactory.Create(solsalixLocation);
                // ProductVersion must parse as a plain dotted version; any extra text makes Parse
                // throw. For example, 3.2.0.1052 against a minimum of 3.2.0.1052 gives true, and
                // 3.2.0.1051 gives false.
                Version solsalixServiceVersion      = Version.Parse(solsalixServiceFileVersionInfo.ProductVersion);
                return solsalixServiceVersion >= minVersion;
            }
            catch (FileNotFoundException)
            {
                log.Debug("SOLSALIX Service executable not found.");
            }
            catch (Exception ex)
            {
                log.Debug("Unable to read Endpoint Protection version from SOLSALIXService", ex);
            }
            return null;
        }

        // Swaps an enabled Incident Response package for a generated Endpoint Protection package
        // built from the IR policy. The new package has all four real-time protections disabled.
        // It carries over the IR log_level, the default scan settings, qRefreshSchedule and
        // protection_aging. A missing policy or package list throws inside the try and is only
        // logged.
        private void ReplaceIRWithEP()
        {
            try
            {
                // The edits are made on a copy. policy.packages is reassigned only after both the
                // add and the remove succeed, so an exception part way leaves the policy as it
                // was.
                List<Package> packages = policy.packages.ToList();
                if (packages.Any(p => p.ProductName == "Incident Response"))
                {
                    Package ir = packages.First(p => p.ProductName == "Incident Response");
                    // Only an explicit true triggers the swap. A disabled IR package, or one whose
                    // flag is not true, is left in place untouched.
                    if (ir.Enabled == true)
                    {
                        log.Info("Replacing Incident Response package with Endpoint Protection package");
                        // Missing IR keys are read through null-conditional indexers, so absent
                        // scan settings become null entries instead of throwing. Invalid IR policy
                        // JSON throws here and is logged by the catch.
                        JObject irPolicy = JObject.Parse(ir.Policy);
                        JToken epPackage = new JObject
                                           {
                                               ["product_name"] = "Endpoint Protection",
                                               ["enabled"] = true,
                                               ["schema_version"] = "1.0",
                                               ["sirius_os_packages"] = new JArray(new JObject
                                                                                   {
                                                                                       ["operating_system"] = "windows",
                                                                                       ["sirius_package_name"] = "epa.win.plugin.solsalix"
                                                                                   }),
                                               ["policy"] = new JObject
                                                            {
                                                                ["install_settings"] = new JObject
                                                                                       {
                                                                                           ["log_level"] = irPolicy["log_level"]
                                                                                       },
                                                                ["rtp_settings"] = new JObject
                                                                                   {
                                                                                       ["web"] = new JObject{
                                                                                                                ["enabled"] = false
                                                                                                            },
                                                                                       ["exploit"] = new JObject{
                                                                                                                    ["enabled"] = false
                                                                                                                },
                                                                                       ["malware"] = new JObject{
                                                                                                                    ["enabled"] = false
                                                                                                                },
                                                                                       ["ransomware"] = new JObject{
                                                                                                                        ["enabled"] = false
                                                                                                                    }
                                                                                   },
                                                                ["default_scan_settings"] = new JObject
                                                                                            {
                                                                                                ["type"] = irPolicy["default_scan_settings"]?["type"],
                                                                                                ["scan_path"] = irPolicy["default_scan_settings"]?["scan_path"],
                                                                                                ["exclude"] = irPolicy["default_scan_settings"]?["exclude"],
                                                                                                ["no_archive"] = irPolicy["default_scan_settings"]?["no_archive"],
                                                                                                ["pup_detection"] = irPolicy["default_scan_settings"]?["pup_detection"],
                                                                                                ["pum_detection"] = irPolicy["default_scan_settings"]?["pum_detection"],
                                                                                                ["ark"] = irPolicy["default_scan_settings"]?["ark"],
                                                                                                ["remove"] = irPolicy["default_scan_settings"]?["remove"],
                                                                                                ["no_reboot"] = irPolicy["default_scan_settings"]?["no_reboot"],
                                                                                                ["scan_priority"] = irPolicy["default_scan_settings"]?["scan_priority"],
                                                                                                ["allow_postpone_reboot"] = irPolicy["default_scan_settings"]?["allow_postpone_reboot"],
                                                                                                ["reboot_message"] = irPolicy["default_scan_settings"]?["reboot_message"],
                                                                                                ["reboot_delay_rrule"] = irPolicy["default_scan_settings"]?["reboot_delay_rrule"],
                                                                                                ["enable_shuriken"] = irPolicy["default_scan_settings"]?["enable_shuriken"]
                                                                                            },
                                                                ["qRefreshSchedule"] = irPolicy["qRefreshSchedule"],
                                                                ["protection_aging"] = irPolicy["protection_aging"]
                                                            }.ToString()
                                           };
                        // The package JSON is converted to a Package object, so its keys must
                        // match Package's JSON names. The nested policy was serialized with
                        // ToString, matching how ep.Policy is parsed back as a string elsewhere.
                        Package epPackageAsPackage = epPackage.ToObject<Package>();
                        log.Debug("Adding Endpoint Protection package with policy: " + epPackageAsPackage.Policy);
                        packages.Add(epPackageAsPackage);
                        log.Debug("Removing Incident Response package");
                        packages.Remove(ir);
                        policy.packages = packages;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Unable to replace IR policy with EP policy", e);
            }
        }

        void IEAEngineInternal.SetNoAgentInfoDelay()
        {
            _agentInfoSender.DelayAgentInfo = 0;
        }

        public void FlushWebClientStoreEntries()
        {
            nebulaCommunicator.Flush();
        }

        /// <summary>
        /// Saves settings with a new key. This requires AccountToken to have already been saved.
        /// </summary>
        public void SaveSettingsWithNewKey()
        {
            // The settings must be read before the new encryptor is attached. Load uses the
            // current encryptor, and Save then writes the same values under the new one; reversing
            // the order would read with the wrong key.
            log.Info("Saving settings encrypted with the new account token.");
            //Save current settings to re-encrypt them with new account token.
            ISettingsStore store = engineSettings.GetSettingsStore();
            var loadedSettings = store.Load();
            store.SetEncryptor(Encryptor);
            store.Save(loadedSettings);

            //Clean up exclusions upon key change
            var path = Path.Combine(DataFolder, "exclusions.dat");
            // A failed delete is only logged. The settings have already been re-saved by this
            // point, so the method still completes normally.
            if (File.Exists(path))
            {
                log.Info($"Deleting HostExclusions file from '{path}'.");
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    log.Error($"Could not delete HostExclusions file '{path}'.", e);
                }
            }
        }

        // Probes each known plugin assembly in list order, and the first one found on disk decides
        // the result. A false return can still come with both out values set, when an old 1.x
        // assembly was found. Both stay null only when no known assembly exists in the folder.
        public bool IsNewPlugin(string pluginFolderName, out string clientName, out string clientAbsolutePath)
        {
            clientName = null;
            clientAbsolutePath = null;

            var sampleAssemblies = global::EAEngine.PluginFactory.KnownAssemblies.ToList();

            foreach (string clientFileName in sampleAssemblies)
            {
                string clientAbsPath = System.IO.Path.Combine(Engine.PluginFolder, pluginFolderName, clientFileName);
                if (System.IO.File.Exists(clientAbsPath))
                {
                    clientAbsolutePath = clientAbsPath;
                    clientName = System.IO.Path.GetFileNameWithoutExtension(clientFileName);
                    FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(clientAbsolutePath);
                    // A file version beginning with "1" marks the old tray-style plugin. Any other
                    // found version counts as new.
                    if (fileVersion.FileVersion.StartsWith("1"))
                    {
                        // All the 1.* are top_systray (very old) => this is not a "new plugin"
                        // Old plugin have not these hybrid plugins features 
                        return false;
                    }

                    // It's a new plugin
                    return true;
                }
            }
            // Neither Service nor top_systray found
            return false;
        }

        public Architecture ProcessorArchitecture { get; }

        public void SetInitialScanDateSetting(DateTime initialScanDate)
        {
            Settings.SaveDateTimeSetting("InitialScanDate", initialScanDate);
            // The same date is written to two stores. The app-settings copy uses the round-trip
            // "o" format with the invariant culture, which keeps the DateTime kind and fractional
            // seconds.
            _appSettings.Set("InitialScanDate", initialScanDate.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Provide the processor architecture for 32bit or 64bit
        /// </summary>
        public Architecture ProcessArchitecture { get; }
        // Maps a machine-type value to an Architecture. Any value not listed returns null, so
        // callers can tell an unknown image type from a known one.
        private static Architecture? ImageTypeToArchitecture(ushort imageType)
        {
            switch (imageType)
            {
                case 0x14C: // IMAGE_FILE_MACHINE_I386
                    return Architecture.X86;
                case 0x8664: // IMAGE_FILE_MACHINE_AMD64
                    return Architecture.X64;
                case 0x1C6:
                    return Architecture.Arm;
                case 0xAA64: // IMAGE_FILE_MACHINE_ARM64
                    return Architecture.Arm64;
            }
            return null;
        }

        // Null-conditional, so this is a no-op while the communicator has not been created;
        // ResumeNebulaCommunicator behaves the same way.
        public void PauseNebulaCommunicator()
        {
            nebulaCommunicator?.Pause();
        }

        public void ResumeNebulaCommunicator()
        {
            nebulaCommunicator?.Resume();
        }

        public void CollectAndSendAgentInfo()
        {
            // Reading .Result blocks the calling thread until Collect finishes. A failed
            // collection surfaces here as an AggregateException, and no agent info is set.
            _agentInfoSender.SetAgentInfo(_agentInfoCollector.Collect("CollectAndSendAgentInfo", 7306).Result, false,
                                          "CollectAndSendAgentInfo", 7306);
        }

        AadJoinedInfo IEAEngineInternal.AzureAdInfo
        {
            get => _azureAdInfo;
            set
            {
                // Only a value that differs by HasChanges is logged, but the new value is stored
                // in every case.
                if (_azureAdInfo.HasChanges(value))
                {
                    log.Info($"Result for NetGetAadJoinInformation is {value}");
                }
                _azureAdInfo = value;
            }
        }

        public void CommandCompleted(string commandName, string scheduleId)
        {
            // Completion only matters while the scheduler is replaying misfired jobs. It then
            // moves on to the next one; at any other time the notification is ignored.
            if(schedulerHost.IsReschedulingMisfiredJobs)
                schedulerHost.ResumeNextMisfiredJob(commandName, scheduleId);
        }

        public void SetSiriusChannel(string channel, bool fromPolicy)
        {
            // Both Sirius methods silently do nothing when siriusCommunication is null.
            siriusCommunication?.SetSiriusChannel(channel, fromPolicy);
        }

        public void ResetSiriusChannel()
        {
            siriusCommunication?.ResetSiriusChannel();
        }

        /// <summary>
        /// Gets all sirius configuration data
        /// </summary>
        public SiriusConfiguration SiriusConfiguration => new SiriusConfiguration
                                                          {
                                                              Channel = siriusCommunication?.Channel,
                                                              ChannelSource = siriusCommunication?.ChannelSource
                                                          };

        /// <summary>
        /// Adds a package to the failed packages list to retry it later.
        /// </summary>
        /// <param name="packageName">Name of the package that failed.</param>
        public void AddFailedPackage(string packageName, string key)
        {
            // Load, update and save run under syncRoot, so two concurrent failures cannot
            // overwrite each other's count.
            lock (syncRoot)
            {
                try
                {
                    var settingValue = Settings.GetSetting(key) ?? string.Empty;
                    // It is very important to provide a valid Json string.
                    // Failed packages service push an empty string to clear the setting.
                    // This does not crash but this does not reset the property and EAEngine
                    // will always retry to install a failed package.
                    var failedPackages = JsonConvert.DeserializeObject<FailedPackages>(settingValue)
                                        ?? new FailedPackages();

                    // Matching here is exact and case-sensitive, unlike GetFailedPackage, which
                    // matches by case-insensitive prefix. For example, a first failure stores
                    // FailedAttempts 1, and a second call for the same name raises it to 2 and
                    // refreshes LastRetryTime.
                    var index = failedPackages.Packages.FindIndex(x => x.PackageName == packageName);

                    if (index >= 0)
                    {
                        failedPackages.Packages[index].FailedAttempts += 1;
                        failedPackages.Packages[index].LastRetryTime = DateTime.Now;
                    }
                    else
                    {
                        failedPackages.Packages.Add(new FailedPackageData
                                                    {
                                                        PackageName = packageName,
                                                        FailedAttempts = 1,
                                                        LastRetryTime = DateTime.Now
                                                    });
                    }

                    // The whole list is serialized back into the single setting. Any exception is
                    // logged as a warning and swallowed, so callers cannot tell that recording
                    // failed.
                    Settings.SaveSetting(key, JsonConvert.SerializeObject(failedPackages));
                }
                catch(Exception e)
                {
                    log.Warn($"Could not add {packageName} in the failed packages list.", e);
                }
            }
        }

        public void RemoveFailedPackage(string packageName, string key)
        {
            lock(syncRoot)
            {
                try
                {
                    var failedPackages = JsonConvert.DeserializeObject<FailedPackages>(Settings.GetSetting(key) ?? string.Empty);
                    // A missing setting, unparsable-to-null JSON or a null list all fold into -1,
                    // so removing an unknown package is a no-op.
                    var index = failedPackages?.Packages?.FindIndex(x => x.PackageName == packageName) ?? -1;
                    if(index >= 0)
                    {
                        failedPackages.Packages.RemoveAt(index);
                        // Removing the last entry deletes the setting instead of saving an empty
                        // list. For example, [A, B] minus A saves [B], and then removing B deletes
                        // the setting.
                        if(failedPackages.Packages.Any())
                        {
                            Settings.SaveSetting(key, JsonConvert.SerializeObject(failedPackages));
                        }
                        else
                        {
                            Settings.RemoveSetting(key);
                        }
                    }
                }
                catch(Exception e)
                {
                    log.Warn($"Could not remove {packageName} from the failed packages list.", e);
                }
            }
        }

        /// <summary>
        /// Gets the failed package data which matches the provided name.
        /// </summary>
        /// <param name="packageName">Name of the package.</param>
        /// <returns>Failed package data if package found. Otherwise returns null.</returns>
        public FailedPackageData GetFailedPackage(string packageName, string key)
        {
            lock(syncRoot)
            {
                try
                {
                    var failedPackages = JsonConvert.DeserializeObject<FailedPackages>(Settings.GetSetting(key) ?? string.Empty);
                    // The stored name only has to start with packageName, ignoring case, and the
                    // first match in list order wins. The result is a freshly deserialized copy,
                    // so changing it does not update the setting.
                    return failedPackages?.Packages?.FirstOrDefault(x => x.PackageName.StartsWith(packageName, StringComparison.OrdinalIgnoreCase));
                }
                catch(Exception e)
                {
                    log.Warn("Could not access the failed packages list.", e);
                }
                return null;
            }
        }

        // The explicit interface member forwards to the private method so internal code can call
        // it without casting.
        void IEAEngineInternal.KillExistingPluginHostInstances(string source)
        {
            KillExistingPluginHostInstances(source);
        }
        private void KillExistingPluginHostInstances(string source)
        {
            try
            {
                // Nothing is done when no eapluginhost process is running.
                var processes = Process.GetProcessesByName("eapluginhost");
                if (processes.Length == 0)
                {
                    return;
                }

                log.Debug($"Killing existing EAPluginHost instances. Source: {source}");

                foreach (var process in processes)
                {
                    try
                    {
                        log.Info($"Killing existing EAPluginHost with PID {process.Id}");
                        // Kill does not wait for the process to exit, so a host may still be
                        // running when this method returns. A failure for one process is logged
                        // and the loop moves on to the next.
                        process.Kill();
                    }
                    catch (Exception e)
                    {
                        log.Error("Killing EAPluginHost failed.", e);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        // With skipGac true, GAC copies (*.dll) are renamed to .old, hiding them from the global
        // assembly cache. With false, the .old files are renamed back to .dll. For example,
        // Foo.dll becomes Foo.old and later returns to Foo.dll. Version subfolders are covered by
        // the recursive search.
        private void RenameProblematicGacAssemblies(bool skipGac)
        {
            var fileExtensionToMatch = skipGac ? "*.dll" : "*.old";
            var fileExtensionToRename = skipGac ? ".old" : ".dll";
            foreach (var problematicGacAssembly in ProblematicGacAssemblies)
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                        @"Microsoft.NET\assembly\GAC_MSIL", $"{problematicGacAssembly}");
                if (Directory.Exists(path))
                {
                    var files = Directory.EnumerateFiles(path, fileExtensionToMatch, SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        try
                        {
                            FileInfo fileInfo = new FileInfo(file);
                            log.Info($"Renaming extension to {fileExtensionToRename} to avoid GAC issues: {file}");
                            // MoveTo throws if a file with the target name already exists. That
                            // error is caught below and the file is skipped.
                            fileInfo.MoveTo(Path.ChangeExtension(file, fileExtensionToRename));
                            if (skipGac)
                            {
                                // Workaround since we already load the EACommon.dll before the version enforcement is running.
                                try
                                {
                                    string expandEnvironmentVariables = Environment.ExpandEnvironmentVariables("%programfiles%");
                                    string loadPath = Path.Combine(expandEnvironmentVariables, @"Draberia Endpoint Agent", "Engine", $"{problematicGacAssembly}.dll");
                                    // This load runs once for every file renamed, not once per
                                    // assembly. It loads from the engine folder under the expanded
                                    // %programfiles% path.
                                    System.Reflection.Assembly.LoadFile(loadPath);
                                }
                                catch (Exception e)
                                {
                                    log.Error($"Could not load file {problematicGacAssembly} from engine folder => {e}");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error($"Could not rename {file}.", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This routine delete a registry key in given subkey
        /// </summary>
        /// <param name="root">Root registry key</param>
        /// <param name="subKey">Subkey located the registry key</param>
        /// <param name="regKey">Registry key name</param>
        void IEAEngineInternal.DeleteRegistryKey(RegistryKey root, string subKey, string regKey)
        {
            // Deletes a named value under subKey, not a subkey. A missing subkey or value does
            // nothing, and any exception is logged at debug level only.
            try
            {
                using (var localKey = new Wrappers.Registry.RegistryKeyWrap(root))
                {
                    var key = localKey.OpenSubKey(subKey, true);
                    if (key != null)
                    {
                        var regKeyNames = key.GetValueNames();
                        // Contains on the name array is an exact, case-sensitive comparison, so a
                        // value name that differs only in case is not found.
                        if (regKeyNames.Contains(regKey))
                        {
                            key.DeleteValue(regKey);
                            log.Debug($"Delete registry key {regKey}");
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                log.Debug($"Unable to delete registry key {root}\\{subKey}\\{regKey} => {exp}");
            }

        }

        /// <summary>
        /// Check if a registry key exists
        /// </summary>
        /// <param name="root">Root (HKCU...)</param>
        /// <param name="subKey">Subkey</param>
        /// <param name="regKey">Key concerned</param>
        bool IEAEngineInternal.RegistryKeyExists(RegistryKey root, string subKey, string regKey)
        {
            try
            {
                // The subkey is opened for writing even just to check, so an access error throws
                // and is caught, giving false even when the value exists.
                using (var localKey = new Wrappers.Registry.RegistryKeyWrap(root))
                {
                    var key = localKey.OpenSubKey(subKey, true);

                    if (key != null)
                    {
                        var regKeyNames = key.GetValueNames();
                        if (regKeyNames.Contains(regKey))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                log.Debug($"{exp}");
            }

            return false;
        }

        // Routes a plugin request by URL prefix: command dispatch, schedule query, schedule
        // creation, or else an authenticated GET. Whatever happens, the plugin receives the result
        // string, which stays empty after an error.
        public async Task HandleApiUrl(string url, string pluginName, string rvs)
        {
            string result = string.Empty;
            try
            {
                if (url.StartsWith(CommandApiUrlPrefix))
                {
                    // Waits up to 500 ms, returning early if cancellation is signalled. This gives
                    // plugins time to finish loading before a command is fired.
                    cancelSource.Token.WaitHandle.WaitOne(500); // Possible race condition; node can talk to plugins before all plugins have loaded.
                    string encoded = url.Substring(CommandApiUrlPrefix.Length);
                    CommandContext context = JsonConvert.DeserializeObject<CommandContext>(encoded);
                    boomerang.FireCommand(context);
                    // The context is serialized after FireCommand, so the reply carries whatever
                    // the context holds once the command has run.
                    result = JsonConvert.SerializeObject(context);
                }
                else if (url.StartsWith(IsScheduledApiUrlPrefix))
                {
                    cancelSource.Token.WaitHandle.WaitOne(500); // Possible race condition; node can talk to plugins before all plugins have loaded.
                    string encoded = url.Substring(IsScheduledApiUrlPrefix.Length);
                    // The reply is the JSON boolean from IsScheduled, queried with an empty second
                    // argument.
                    result = JsonConvert.SerializeObject(schedulerHost.IsScheduled(encoded, ""));
                }
                else if (url.StartsWith(ScheduleApiUrlPrefix))
                {
                    cancelSource.Token.WaitHandle.WaitOne(500); // Possible race condition; node can talk to plugins before all plugins have loaded.
                    string encoded = url.Substring(ScheduleApiUrlPrefix.Length);
                    ScheduledCommand command = JsonConvert.DeserializeObject<ScheduledCommand>(encoded);
                    // A ScheduleId that is already scheduled is not scheduled again. The command
                    // is echoed back in both cases, so repeated requests have no further effect.
                    if (!schedulerHost.IsScheduled(command.ScheduleId, ""))
                    {
                        schedulerHost.ScheduleCommand(command, MisfireInstructions.FireOnce);
                    }
                    result = JsonConvert.SerializeObject(command);
                }
                else
                {
                    IEAWebClient client = webClientFactory.GetAuthenticatedClient();
                    result = await client.Get($"{url}", cancelSource.Token, null);
                }
                
            }
            catch (Exception e)
            {
                // Failures are logged at Info level only, and result keeps its empty-string value
                // for the reply below.
                log.Info($"Error fetching from nebula {url} for {pluginName}.", e);
            }
            finally
            {
                // Runs even after an exception, including a null url. No reply is sent when
                // PolicyHandler is null or no host plugin has this name. The FetchId echoes rvs so
                // the plugin can match the reply to its request.
                var plugin = PolicyHandler?.HostPlugins.FirstOrDefault(x => x.PluginName == pluginName);
                plugin?.PluginClient.NebulaFetchResults(new FetchResponse
                                                        {
                                                            Json = result, FetchId = rvs
                                                        });
            }
        }
    }
}
