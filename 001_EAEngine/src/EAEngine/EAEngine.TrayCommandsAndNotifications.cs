/*
 * Handles commands and replies that arrive from the system tray, and shares engine details and
 * change notifications with handlers and hosted plugins. Tray JSON is classified by probing its
 * fields. A few commands are then acted on here: the scan-rights check, reboot, service stop,
 * uninstall and sysprep. Most others get the initiating user's name attached and are passed on
 * through boomerang.FireCommand. Update checks ask siriusCommunication for a newer package,
 * download it, and register any security catalogs when service protection applies. Policy, account
 * and group ids live in Settings, and changes to them or to URI host exclusions are pushed first
 * to handlers registered under a lock, then to each host plugin's RPC clients.
 */
namespace EAEngine {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.DirectoryServices.AccountManagement;
	using System.IO;
	using System.Linq;
	using System.Net.Http;
	using System.Runtime.ExceptionServices;
	using System.ServiceProcess;
	using System.Threading.Tasks;
	using System.Xml;
	using System.Xml.Linq;
	using EAControllerDomain;
	using Google.Protobuf.WellKnownTypes;
	using Grpc.Core;
	using log4net;
	using log4net.Appender;
	using log4net.Config;
	using log4net.Layout;
	using log4net.Repository.Hierarchy;
	using BribeTro;
	using BribeTro.PubSubEvents;
	using Newtonsoft.Json;
	using NodaTime;
	using Polly;
	using Polly.Retry;
	using Quartz;
	using SystemInterface.IO;
	using SystemWrapper.IO;
	using Configuration;
	using ELAM;
	using Engine;
	using Rpc;
	using SiriusIntegration;
	using Sirius;
	using Commands;
	using Native.Ws2_32;
	using Collectors;
	using UserModules;
	using Utils;
	using Info;

	/// <summary>
	///     This class defines the EA Engine and acts
	///     as the communications hub for plugins, Policy
	/// </summary>
	internal partial class EAEngine : MarshalByRefObject, IEAEngineInternal, IEAEngine, ILicenseKeyContainer, IEAEngineHasExtraDetails, IEAEngineSchedulableMethods, IEAEngineControllerV8, IEAEngineControllerV7, IEAEngineControllerV6, IEAEngineControllerV5, IEAEngineControllerV4, IEAEngineControllerV3, IEAEngineControllerV2, IEAEngineController, IEAEngineHandlesResume, IEngineScheduleHost, IEAEngineHandlesPluginUnrecoverable, IEAEngineSettingsStore, ISupportModulesManager, IEAEngineSupportTrayIPCEvents, IEAEngineHandlesSessionChangesV2, IEAEngineHandlesSessionChanges, ISupportEventAggregator, IEAEngineSupportTrayIPCScanEvents, IEAEngineSupportTrayIPCCommandEvents, ISDKUpdater, IEAEngineScanPhaseProgress, IEAEngineSupportTrayIPCResultsEvents, IEARestart, IEALoggingConfiguration, IEAEngineHasUriHostExclusions, IEAEngineHasSafeDeferrableSettingsShared, IEASupportServiceControlStatusUpdates, NebulaExclusions.Host.IProvideExclusionsRegistrar, IEAEngineExtraPropertySettingsRegistration, IManageELAM, INetworkService, IEngineDownloader {
		private void TrayIPC_CommandResponseEvent(string jsonRequest)
        {
            // Parses into an untyped object first, only to see which fields are present before
            // choosing the concrete type to deserialize into.
            dynamic commandResult = JsonConvert.DeserializeObject(jsonRequest);

            // Precedence matters: a payload carrying both error_code and reboot_delay is treated
            // as a CommandContext. A tray postpone reply wrapped in a context still reaches
            // HandlePostponeRebootResponse through the "command.tray.postponerebootresponse" case.
            if (commandResult.error_code != null)
            {
                // If error_code exists, it must be a CommandContext
                var context = JsonConvert.DeserializeObject<CommandContext>(jsonRequest);
                HandleCommandContext(context);
            }
            else if (commandResult.reboot_delay != null)
            {
                var rebootPostponeResponse = JsonConvert.DeserializeObject<RebootPostponeResponse>(jsonRequest);
                HandlePostponeRebootResponse(rebootPostponeResponse);
            }

            // Raised for every payload, including ones that match neither shape. If a handler
            // above throws, for example on a reboot reply with no pending reboot command, this
            // line is not reached.
            CommandResponseEvent?.Invoke(jsonRequest);
        }
		
		/// <summary>
		/// Routes one tray command by its Command string. A null context is ignored. Cases that
		/// take a user name resolve it from InitiatingUserSID before forwarding, so boomerang
		/// receives a context with User filled in.
		/// </summary>
		private void HandleCommandContext(CommandContext commandContext)
        {
            if (commandContext != null)
            {
                switch (commandContext.Command)
                {
                    case "command.tray.postponerebootresponse":
                        // A postpone reply with no Data is dropped silently.
                        if (commandContext.Data != null)
                        {
                            var rebootPostponeResponse = JsonConvert.DeserializeObject<RebootPostponeResponse>(commandContext.Data);
                            HandlePostponeRebootResponse(rebootPostponeResponse);
                        }

                        break;
                    case "command.check.scanrights":
                        // Answered locally and not forwarded. The event name is CommandSuccess
                        // when policy allows running a threat scan, otherwise CommandFailure, and
                        // it is stamped with the current UTC time in round-trip ("o") format.
                        var checkScanrightsResults = JsonConvert.SerializeObject(new NebulaEventResultData{
                            EventName = EnginePolicy.EndpointInterfaceOptions.AllowRunThreatScan ? CommandSuccess : CommandFailure,
                            Timestamp = DateTime.UtcNow.ToString("o")
                        });
                        PostResultsToNebulaAsync(commandContext, ExtendedResultTypes.CheckScanRights.ToResultType(), checkScanrightsResults);
                        break;
                    case "command.check.inprogress":
                        commandContext.User = GetUserNameFromSID(commandContext.InitiatingUserSID);
                        boomerang.FireCommand(commandContext);
                        break;
                    case "command.threat.scan":
                        commandContext.User = GetUserNameFromSID(commandContext.InitiatingUserSID);
                        // FireScanStart runs before the command is forwarded, so scan-start
                        // handling has already happened by the time boomerang dispatches the scan.
                        FireScanStart(commandContext);
                        boomerang.FireCommand(commandContext);
                        break;
                    case "command.cancel":
                        commandContext.User = GetUserNameFromSID(commandContext.InitiatingUserSID);
                        boomerang.FireCommand(commandContext);
                        break;
                    case "command.logging.level.set":
                        commandContext.User = GetUserNameFromSID(commandContext.InitiatingUserSID);
                        boomerang.FireCommand(commandContext);
                        break;
                    case "command.tray.reboot":
                        if (commandContext.Data != null)
                        {
                            var command = JsonConvert.DeserializeObject<TrayRebootCommand>(commandContext.Data);
                            // Only an immediate reboot is acted on; a tray reboot command with
                            // RebootNow false does nothing here.
                            if (command.RebootNow)
                            {
                                RebootNow();
                            }
                        }
                        break;
                    case "command.service.stop":
                        log.Info("Service stop requested by " + GetUserNameFromSID(commandContext.InitiatingUserSID) + " through the system tray context menu");
                        // Stops the service only when the host implements IServiceControl and
                        // reports that the service exists; otherwise the request is logged and
                        // nothing else happens.
                        var serviceControl = host as IServiceControl;
                        if (serviceControl?.DoesServiceExist() == true)
                        {
                            serviceControl.StopService();
                        }
                        break;
                    case "command.service_control.start":
                        commandContext.User = GetUserNameFromSID(commandContext.InitiatingUserSID);
                        boomerang.FireCommand(commandContext);
                        break;
                    case "command.service_control.stop":
                        commandContext.User = GetUserNameFromSID(commandContext.InitiatingUserSID);
                        boomerang.FireCommand(commandContext);
                        break;
                    case "command.protection.update.now":
                    case "command.machine.update.now":
                        commandContext.User = GetUserNameFromSID(commandContext.InitiatingUserSID);
                        boomerang.FireCommand(commandContext);
                        break;
                    case "command.uninstall":
                        // Pre-uninstall logs are collected while the service monitor, modules and
                        // plugins are still in place. Plugin service protection is turned off
                        // before the plugins are uninstalled, and stopping the service comes last
                        // among the engine teardown steps.
                        DiagnosticCollector.CollectPreUninstallLogs(this);
                        SetPluginsServiceProtection(false);
                        UninstallServiceMonitor();
                        UninstallModules();
                        pluginFactory.UninstallPlugins();
                        RemoveProtectionAndStopService();

                        // Clean up any LSP related artifacts
                        var lspCategoryConfiguration = new LspCategoryConfiguration(this);
                        // Runs after the service stop request. It is the only step that sets
                        // uninstall apart from the sysprep case below.
                        lspCategoryConfiguration.ClearApplicationCategory();

                        break;
                    case "command.sysprep":
                        log.Info("Setting up SysPrep");
                        // Same teardown order as uninstall, but the LSP application category is
                        // left untouched.
                        DiagnosticCollector.CollectPreUninstallLogs(this);
                        SetPluginsServiceProtection(false);
                        log.Info("Uninstall modules");
                        UninstallServiceMonitor();
                        UninstallModules();
                        log.Info("Uninstallation of modules complete, uninstall plugins");
                        pluginFactory.UninstallPlugins();
                        RemoveProtectionAndStopService();
                        break;
                    case "command.test.connections":
                        log.Info("Testing connections");
                        boomerang.FireCommand(commandContext);
                        break;
                    default:
                        // Unrecognized commands are forwarded unchanged; unlike most named cases,
                        // User is not resolved from the SID here.
                        boomerang.FireCommand(commandContext);
                        break;
                }
            }
        }

        /// <summary>
        /// Removes ELAM-based service protection on Windows 10 and later, then stops the service
        /// through the host. Unlike the "command.service.stop" case, there is no DoesServiceExist
        /// check before StopService.
        /// </summary>
        private void RemoveProtectionAndStopService()
        {
            IServiceControl serviceControl;
            if (IsWindows10Plus)
            {
				log.Info("uninstall prep -- attempt remove protection");
                // The protection manager is built from the engine's injected factories and native
                // wrappers each time this runs.
                var elamInstaller = new ElamProtectionManager(_serviceProtectionManagerFactory, _securityCatalogManagerFactory, _serviceControllerWrapper, _winKernel32, _advApi32, _catalogFiles, systemIOWraps.FileWrap);
                elamInstaller.RemoveServiceProtection();
            }
            serviceControl = host as IServiceControl;
            if (serviceControl != null)
            {
				log.Info("uninstall prep -- Stopping Service");
                serviceControl.StopService();
            }
        }

        /// <summary>
        /// Applies the user's answer to a pending reboot. A null response is ignored. A response
        /// with no CurrentRebootCommand throws, and because the tray handler does not catch it, the
        /// exception reaches that handler's caller.
        /// </summary>
        private void HandlePostponeRebootResponse(RebootPostponeResponse response)
        {
            if (response != null)
            {
                if (CurrentRebootCommand == null)
                {
                    throw new Exception("Reboot response received from toaster without an existing reboot command");
                }

                // RebootNow wins over any delay. A response with RebootNow false and a delay of
                // zero or less changes nothing and posts no audit event.
                if (response.RebootNow)
                {
                    RebootNow();
                }
                else if (response.RebootDelay > 0)
                {
                    // The postponement is applied before the audit post, so a failure while
                    // posting below is only logged and the reboot stays postponed.
                    PostponeReboot(response.RebootDelay);
                    try
                    {
                        var user = GetUserNameFromSID(response.InitiatingUserSID);
                        // Rebuilds a context from the IDs carried in the response so that the
                        // audit result ties back to the original job, schedule and user.
                        var commandContext = new CommandContext
                        {
                            UuId = response.InitiatingUuId,
                            ScheduleId = response.InitiatingScheduleId,
                            InitiatingUserSID = response.InitiatingUserSID,
                            User = user,
                            UserJobId = response.UserJobId
                        };
                        var resultData = new
                        {
                            eventName = "event.machine.reboot.postponed",
                            errorCode = commandContext?.ErrorCode,
                            errorMessage = commandContext?.ErrorMessage,
                            timestamp = commandContext?.Timestamp,
                            data = new
                            {
                                reason = $"Reboot Postponed by {user} for {response.RebootDelay} minutes.",
                                Timestamp = commandContext?.Timestamp
                            }
                        };


                        var serialized = JsonConvert.SerializeObject(resultData, Newtonsoft.Json.Formatting.None);
                        PostResultsToNebulaAsync(commandContext, ResultType.MachineRebootPostponed, serialized);
                    }
                    catch (Exception e)
                    {
                        log.Info("Error posting postpone audit event", e);
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that never ignores metering.
        /// </summary>
        public string DownloadUpdateIfAvailable(IEAPlugin plugin, string siriusPackageName, Version currentSDKVersion)
        {
            return DownloadUpdateIfAvailable(plugin, siriusPackageName, currentSDKVersion, false);
        }

        /// <param name="ignoreMetering">Whether we should ignore metering, recommended for first time pi4n and when plugin is not currently running</param>
        public string DownloadUpdateIfAvailable(string pluginName, string siriusPackageName, Version currentSDKVersion, bool ignoreMetering = false)
        {
            // A null, empty or whitespace plugin name returns null before any Sirius call is made.
            if (string.IsNullOrWhiteSpace(pluginName))
            {
                log.Error("Failure -- plugin value is null");
                return null;
            }

            try
            {
				log.Debug(pluginName + " checking for update to " + siriusPackageName + ":" + currentSDKVersion.GetSiriusFormat());
                // The async request is blocked on with Wait. If the task faults or is cancelled,
                // Wait throws an AggregateException, which the catch below turns into a logged
                // null result.
                var result = siriusCommunication.GetPackageUpdate(siriusPackageName, currentSDKVersion, ignoreMetering, cancelSource.Token);

                result.Wait();
                if (result.IsCompleted)
                {
                    var updateResponse = result.Result;

                    string path = null;
                    string updatePackagePath = null;
                    string packageName = null;
                    bool isUpdated = false;
                    AvailablePackage availablePackage;
                    // When no update is found, updatePackagePath stays null and that null is
                    // returned.
                    bool isUpdateAvalilable = IsUpdateAvailable(siriusPackageName, currentSDKVersion, updateResponse, out availablePackage);


					if (isUpdateAvalilable)
                    {
                        isUpdated = TryDownloadAvailablePackage(
                            siriusPackageName, availablePackage, pluginName, currentSDKVersion, updateResponse,
                            out path, out updatePackagePath, out packageName);

                        if (!isUpdated)
                        {
                            log.Warn("Update available for package " + siriusPackageName + " but download of package failed.");
                        }
                        else
                        {
                            // Recursively scan for the presence of security catalogs under the update folder
                            log.Debug("Recursively checking for Security catalog files in " + updatePackagePath + ".");
                            // Searches the downloaded package folder recursively; a null result
                            // means no catalogs were found, and the path is returned without any
                            // registration.
                            var catalogs = DiscoverSignedCatalogFiles(updatePackagePath, true);
                            if (catalogs != null)
                            {
                                // Catalogs have been found, continue on to register them
                                if (IsWindows10Plus && policy?.policy?.ProtectService == true)
                                {
                                    if (!RegisterCatalogsUnderFolder(updatePackagePath, true, false))
                                    {
                                        log.Error("Security catalog files found for package " + siriusPackageName
                                                                     + ", but unable to register from " + updatePackagePath + ".");
                                        // Failing to register catalogs rejects the update: null is
                                        // returned even though the package was downloaded.
                                        return null;
                                    }
                                }
                                else
                                {
                                    log.Info("Security catalog files found for package " + siriusPackageName +
                                             ", but Service Protection is disabled.");
                                }
                            }
                        }
                    }
					return updatePackagePath;
				}
                else
                {
                    log.Info($"Update check for {pluginName}:{siriusPackageName} did not succeed (Faulted:{result.IsFaulted}, Cancelled:{result.IsCanceled})", result.Exception);
                    return null;
                }
            }
            catch (Exception exception)
            {
                log.Error("Update check for " + pluginName + ":" + siriusPackageName + " did not succeed)", exception);
                return null;
            }
        }

        /// <param name="ignoreMetering">Whether we should ignore metering, recommended for first time pi4n and when plugin is not currently running</param>
        public string DownloadUpdateIfAvailable(IEAPlugin plugin, string siriusPackageName, Version currentSDKVersion, bool ignoreMetering)
        {
            // Same flow as the name-based overload, with the plugin's Name used for logging and
            // download. A null plugin returns null before anything is called.
            if (plugin == null)
            {
                log.Error("Failure -- plugin value is null");
                return null;
            }

            try
            {
                log.Debug(plugin.Name + " checking for update to " + siriusPackageName + ":" + currentSDKVersion.GetSiriusFormat());
                var result = siriusCommunication.GetPackageUpdate(siriusPackageName, currentSDKVersion, ignoreMetering, cancelSource.Token);

                // As above, a faulted or cancelled task makes Wait throw, so the result ends up
                // coming from the catch block.
                result.Wait();
                if (result.IsCompleted)
                {
                    var updateResponse = result.Result;

                    string path = null;
                    string updatePackagePath = null;
                    string packageName = null;
                    bool isUpdated = false;
                    AvailablePackage availablePackage;
                    bool isUpdateAvalilable = IsUpdateAvailable(siriusPackageName, currentSDKVersion, updateResponse, out availablePackage);


					if (isUpdateAvalilable)
                    {
                        isUpdated = TryDownloadAvailablePackage(
                            siriusPackageName, availablePackage, plugin.Name, currentSDKVersion, updateResponse,
                            out path, out updatePackagePath, out packageName);

						if (!isUpdated)
						{
							log.Warn("Update available for package " + siriusPackageName + " but download of package failed.");
						}
						else
						{
							// Recursively scan for the presence of security catalogs under the update folder
							log.Debug("Recursively checking for Security catalog files in " + updatePackagePath + ".");
							var catalogs = DiscoverSignedCatalogFiles(updatePackagePath, true);
							if (catalogs != null)
							{
								// Catalogs have been found, continue on to register them
								if (IsWindows10Plus && policy?.policy?.ProtectService == true)
								{
									if (!RegisterCatalogsUnderFolder(updatePackagePath, true, false))
									{
										log.Error("Security catalog files found for package " + siriusPackageName
																     + ", but unable to register from " + updatePackagePath + ".");
                                        // Registration failure returns null so that the caller
                                        // does not use a package whose catalogs could not be
                                        // registered.
                                        return null;
									}
								}
								else
								{
									log.Info("Security catalog files found for package " + siriusPackageName + ", but Service Protection is disabled.");
								}
							}
						}
                    }
					return updatePackagePath;
				}
                else
                {
                    log.Info(String.Format("Update check for {0}:{1} did not succeed (Faulted:{2}, Cancelled:{3})", plugin.Name, siriusPackageName, result.IsFaulted, result.IsCanceled), result.Exception);
                    return null;
                }
            }
            catch (Exception exception)
            {
                log.Error("Update check for " + plugin.Name + ":" + siriusPackageName + " did not succeed)", exception);
                return null;
            }
        }

        public string ClientFileVersion
        {
            // Read through from siriusCommunication on each access.
            get { return siriusCommunication.ClientFileVersion; }
        }

        // Mono has no System.DirectoryServices.AccountManagement: off Windows there is no domain lookup.
        public ActiveDirectoryInfo ActiveDirectoryInfo => IsWindows ? ActiveDirectoryInfoFromDomain : _adInfo;

        /// <summary>
        /// Looks up the last logged-on user and this machine in the domain and caches the result in
        /// _adInfo. Once _adInfo is non-null, later reads return the cached value without asking
        /// the domain again.
        /// </summary>
        private ActiveDirectoryInfo ActiveDirectoryInfoFromDomain
        {
            get
            {
                if (_adInfo == null)
                {
                    try
                    {
                        // With no last logon user, neither the user lookup nor the machine lookup
                        // runs. The property then returns null, and the next read tries again.
                        var userAccountName = WindowSession.GetLastLogonUser();

                        var machineName = Environment.MachineName ?? "";

                        if (!string.IsNullOrWhiteSpace(userAccountName))
                        {
                            log.Debug("Trying to get active directory info for user account " + userAccountName + " and machine name " + machineName);
                            using (var context =
                                new PrincipalContext(ContextType.Domain))
                            {
                                using (var userPrincipal = UserPrincipal.FindByIdentity(context, userAccountName))
                                {
                                    if (userPrincipal != null)
                                    {
                                        log.Debug("Get active directory info for user account: " + userAccountName);
                                        // _adInfo is created only when a principal is found, so a
                                        // result can hold just User, just Machine, or both.
                                        _adInfo = new ActiveDirectoryInfo();
                                        _adInfo.User = new ActiveDirectoryMember
                                        {
                                            DisplayName = userPrincipal.DisplayName,
                                            DistinguishedName = userPrincipal.DistinguishedName,
                                            SamAccountName = userPrincipal.SamAccountName
                                        };
                                    }
                                    else
                                    {
                                        log.Debug(userAccountName +
                                                  " is not a domain user account or the domain controller can not be contacted.");
                                    }
                                }

                                using (var computerPrincipal = ComputerPrincipal.FindByIdentity(context, machineName))
                                {
                                    if (computerPrincipal != null)
                                    {
                                        log.Debug("Get active directory info for machine: " + machineName);
                                        // Needed because the user lookup may have found nothing,
                                        // leaving _adInfo null at this point.
                                        if (_adInfo == null)
                                        {
                                            _adInfo = new ActiveDirectoryInfo();
                                        }

                                        _adInfo.Machine = new ActiveDirectoryMember
                                        {
                                            DisplayName = computerPrincipal.Name,
                                            DistinguishedName = computerPrincipal.DistinguishedName,
                                            SamAccountName = computerPrincipal.SamAccountName
                                        };
                                    }
                                    else
                                    {
                                        log.Debug(machineName +
                                                  " machine is not joined into a domain or the domain controller can not be contacted.");
                                    }
                                }
                            }
                        }                       
                    }
                    catch (Exception e)
                    {
                        // Any failure, such as no reachable domain controller, is logged at debug
                        // level. What has been cached so far is returned, possibly null, and a
                        // null cache is retried on the next read.
                        log.Debug("Active directory info is not available at this time: " + e.Message);
                    }
                }
                return _adInfo;
            }
        }

       

        public string UnloadedDir
        {
            get
            {
                // Resolves the policy handler through the factory on every read and returns its
                // UnloadedDir.
                return policyHandlerFactory.GetInstance(this, boomerang, pluginFactory,
                    siriusCommunication,
                    softwareUpdateControl, directoryInfoFactory)
                    .UnloadedDir;
            }
        }

        public IEventAggregator EventAggregator
        {
            // Each read calls the factory's Create.
            get => eventAggregatorFactory.Create();
        }

        /// <summary>
        /// Saves each of policy, account and group id only when it differs from the stored setting,
        /// and remembers whether any did. Comparison is by string equality, so null equals null.
        /// </summary>
        public async Task SetNebulaDetails(string policyId, string policyEtag, string accountId, string groupId)
        {
            bool hasCHnaged = false;
            if (policyId != this.PolicyId)
            {
                this.Settings.SaveSetting("PolicyId", policyId);
                hasCHnaged = true;
            }

            if (accountId != this.AccountId)
            {
                this.Settings.SaveSetting("AccountId", accountId);
                hasCHnaged = true;
            }

            if (groupId != this.GroupId)
            {
                this.Settings.SaveSetting("GroupId", groupId);
                hasCHnaged = true;
            }

            //Always save the policy etag; it may be the same as the saved one, but it will be different if the policy doc was added but not saved.
            await this.SetNebulaPolicyEtag(policyEtag);

            // Only changes to the three ids trigger the notification here; the etag is saved above
            // either way.
            if (hasCHnaged)
                this.ExtraDetailsChanged();
        }

        public string PolicyId => Settings.GetSetting("PolicyId");

        public string AccountId => Settings.GetSetting("AccountId");

        public string GroupId => Settings.GetSetting("GroupId");

        private void OnAuthTokenChanged(object sender, EventArgs e)
        {
            this.ExtraDetailsChanged();
        }

        /// <summary>
        /// Returns an empty string rather than null when no auth token is held.
        /// </summary>
        public string NebulaJWT => authStore.AuthToken == null ? "" : authStore.AuthToken.Token;

        /// <summary>
        /// Empty string when there is no policy or its ETag is null.
        /// </summary>
        public string PolicyEtag => policy?.ETag ?? string.Empty;

        public string EngineVersion => Version.GetSiriusFormat();

        public string MachineName => Machine.GetName();

        /// <summary>
        /// A new handler bound to this engine is created on every read.
        /// </summary>
        public IScanPhaseProgressHandler ScanPhaseProgressHandler => new ScanPhaseProgressEventHandler(this);

        /// <summary>
        /// These attributes let the catch below observe AccessViolationException, which the runtime
        /// otherwise does not deliver to managed catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        private void ExtraDetailsChanged()
        {
            log.Debug("Entering ExtraDetailsChanged");
            lock (extraDetailsSync)
            {
                foreach (var handlerInfo in extraDetailsHandlers)
                {
                    try
                    {
                        log.Debug("Start informing Details handler of change: " + handlerInfo.TypeName);
                        handlerInfo.Handler.ExtraDetailsChanged();
                        log.Debug("End informing Details handler of change: " + handlerInfo.TypeName);
                    }
                    catch (AccessViolationException accessViolation)
                    {
                        log.Info(
                            "AccessViolationException occured inside handler: " + handlerInfo.TypeName +
                            ". Closing down the engine to avoid memory corruption.", accessViolation);
                        // An access violation in any handler ends the whole process with exit code
                        // 1; the remaining handlers and plugins are not notified.
                        Environment.Exit(1);
                    }
                    catch (Exception e)
                    {
                        // Other handler failures are logged at debug level, and the loop moves on
                        // to the next handler.
                        log.Debug("Error informing Details handler of change: " + handlerInfo.TypeName, e);
                    }
                }

                if (PolicyHandler != null)
                {
                    // Walks HostPlugins from the last index down to zero.
                    for (var i = PolicyHandler.HostPlugins.Count - 1; i >= 0; i--)
                    {
                        var hostPlugin = PolicyHandler.HostPlugins[i];

                        if (hostPlugin.PipeServerExists)
                        {
                            log.Debug("Start informing Details handler of change. Plugin: " + hostPlugin.PluginName);

                            try
                            {
                                // Only services that are extra-details RPC clients are called. A
                                // plugin exposing none gets no call, and its start and end debug
                                // lines are still logged.
                                var services = hostPlugin.Services.OfType<Draberia.EA.Rpc.IExtraDetailsHandler.IExtraDetailsHandlerClient>();
                                foreach (var service in services)
                                {
                                    service.ExtraDetailsChanged(new Empty());
                                }
                            }
                            catch (Exception e)
                            {
                                log.Error("Could not send extra details change to " + hostPlugin.PluginName, e);
                            }

                            log.Debug("End informing Details handler of change. Plugin: " + hostPlugin.PluginName);
                        }
                    }
                }
            }

            log.Debug("Exiting ExtraDetailsChanged");
        }

        public void RegisterForNotification(IExtraDetailsHandler handler)
        {
            lock (extraDetailsSync)
            {
                // Duplicates are not checked: registering the same handler twice adds two entries,
                // and it is then notified twice per change.
                extraDetailsHandlers.Add(new HandlerWithTypename(handler));
            }
        }

        public void UnRegisterForNotification(IExtraDetailsHandler handler)
        {
            lock (extraDetailsSync)
            {
                // Matches by reference and removes only the first match. A handler registered
                // twice and unregistered once stays with one entry.
                HandlerWithTypename handlerInfo =
                    extraDetailsHandlers.FirstOrDefault(i => ReferenceEquals(i.Handler, handler));

                if (handlerInfo != null)
                {
                    extraDetailsHandlers.Remove(handlerInfo);
                }
            }
        }

        public IEnumerable<string> GetUriHosts()
        {
            // The uri host methods here forward straight to uriHostExclusions. Change notification
            // comes through UriHostExclusionsChanged below, not from these calls.
            return uriHostExclusions.GetUriHosts();
        }

        public void AddUriHosts(IEnumerable<string> uriHosts)
        {
            uriHostExclusions.AddUriHosts(uriHosts);
        }

        public void RemoveUriHosts(IEnumerable<string> uriHosts)
        {
            uriHostExclusions.RemoveUriHosts(uriHosts);
        }

        public void ClearUriHosts()
        {
            uriHostExclusions.ClearUriHosts();
        }

        public bool ContainsUriHost(string uriHost)
        {
            return uriHostExclusions.ContainsUriHost(uriHost);
        }

        /// <summary>
        /// Fans out a URI host exclusion change under uriHostExclusionsHandlerSync: registered
        /// handlers first, with their errors logged at debug level, then each host plugin's RPC
        /// clients, walked from last to first.
        /// </summary>
        private void UriHostExclusionsChanged(object sender, EventArgs eventArgs)
        {
            lock (uriHostExclusionsHandlerSync)
            {
                foreach (IUriHostExclusionsHandler handler in uriHostExclusionsHandlers)
                {
                    try
                    {
                        handler.UriHostExclusionsChanged();
                    }
                    catch (Exception e)
                    {
                        log.Debug("Error informing url info handler of change.", e);
                    }
                }

                if (PolicyHandler != null)
                {
                    for (var i = PolicyHandler.HostPlugins.Count - 1; i >= 0; i--)
                    {
                        var hostPlugin = PolicyHandler.HostPlugins[i];

                        try
                        {
                            if (hostPlugin.PipeServerExists)
                            {
                                var services = hostPlugin.Services.OfType<Draberia.EA.Rpc.IUriHostExclusionsHandler.IUriHostExclusionsHandlerClient>();
                                foreach (var service in services)
                                {
                                    service.UriHostExclusionsChanged(new Empty());
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An inner gRPC Unimplemented status means that plugin's server does
                            // not provide this call, so it is skipped without logging. Any other
                            // failure is logged as an error, and the loop continues.
                            var rpcException = e.InnerException as RpcException;

                            if (rpcException?.StatusCode == StatusCode.Unimplemented)
                            {
                                continue;
                            }

                            log.Error("Could not send uri host exclusions change to " + hostPlugin.PluginName, e);
                        }
                    }
                }
            }
        }

        public void RegisterForNotification(IUriHostExclusionsHandler handler)
        {
            lock (uriHostExclusionsHandlerSync)
            {
                // As with the extra-details list, the same handler can be added more than once.
                uriHostExclusionsHandlers.Add(handler);
            }
        }
	}
}
