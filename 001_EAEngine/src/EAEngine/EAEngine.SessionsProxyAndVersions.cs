/*
 * Supports a background agent engine. It reacts to Windows session changes by notifying modules
 * and posting agent info when a different user logs on. It applies and removes service and plugin
 * protection through ELAM, which requires Windows 10 build 16299 or later. It builds web proxies
 * from settings, tests connectivity, and collects version reports from the engine, user agent
 * module, in-process plugins, pipe-hosted plugins and service monitor. Much of this shares the
 * loaded policy, PolicyHandler.HostPlugins (walked from the end), the cached platform check, and
 * the engine's cancellation token.
 */
using EAControllerDomain;
using EAEngine.Boomerang;
using EAEngine.Collectors;
using EAEngine.Conditions;
using EAEngine.Configuration;
using EAEngine.ELAM;
using EAEngine.Exclusions;
using EAEngine.Http;
using EAEngine.Info;
using EAEngine.InfoSenders;
using EAEngine.Native;
using EAEngine.Native.Advapi32;
using EAEngine.Native.User32;
using EAEngine.Native.WindowsKernel;
using EAEngine.Policies;
using EAEngine.Rpc;
using EAEngine.Scheduler;
using EAEngine.UserModules;
using EAEngine.Utils;
using log4net;
using BribeTro;
using BribeTro.Payloads;
using BribeTro.PubSubEvents;
using NebulaCommunication;
using NebulaCommunication.Auth;
using NebulaCommunication.Handlers;
using NebulaExclusions.Host;
using EACommon.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EAControllerDomain.AgentTask;
using SystemWrapper.IO;
using System.Security;
using KeyValueMessage = Draberia.EA.Rpc.KeyValueMessage;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using BoolValue = Google.Protobuf.WellKnownTypes.BoolValue;
using StringValue = Google.Protobuf.WellKnownTypes.StringValue;
using BCrypt.Net;
using EACommon;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Data;

namespace EAEngine
{
    internal partial class EAEngine : MarshalByRefObject, IEAEngineInternal, BribeTro.IManageELAM
    {
        public void UnRegisterForNotification(IUriHostExclusionsHandler handler)
        {
            // Takes the same lock that other users of uriHostExclusionsHandlers use, so this
            // removal cannot interleave with their changes to the collection.
            lock (uriHostExclusionsHandlerSync)
            {
                uriHostExclusionsHandlers.Remove(handler);
            }
        }
        /// <summary>
        /// Turns a SID string into an NT account name. Every failure path returns the fixed
        /// "Unknown user" string rather than null or an exception, including a malformed SID that
        /// makes the SecurityIdentifier constructor throw.
        /// </summary>
        private string GetUserNameFromSID(string userSid)
        {
            var userName = "Unknown user";
            try
            {
                var accountSidSecurityIdentifier = new SecurityIdentifier(userSid);
                // SIDs that are not account SIDs stop here, before any name lookup is tried.
                if (!accountSidSecurityIdentifier.IsAccountSid())
                {
                    log.Debug($"GetUserNameFromSID - ({userSid}) is not a valid Account SID");
                    return userName;
                }
                if (!accountSidSecurityIdentifier.IsValidTargetType(typeof(NTAccount)))
                {
                    log.Debug($"GetUserNameFromSID - ({userSid}) is not a valid NT account");
                    return userName;
                }
                log.Debug($"GetUserNameFromSID - Translate : ({userSid}) to NTAccount UserName.");
                // Translate throws IdentityNotMappedException when a SID has no mapping; the catch
                // below logs that case at Info level and returns the fallback name.
                var ntAccount = (NTAccount)accountSidSecurityIdentifier.Translate(typeof(NTAccount));
                if (ntAccount == null)
                {
                    log.Debug("GetUserNameFromSID - Translate to NTAccount failed.");
                    return userName;
                }
                log.Debug($"GetUserNameFromSID - NT Account UserName : {ntAccount?.Value}");
                return ntAccount.Value;
            }
            catch (Exception e)
            {
                log.Info($"GetUserNameFromSID - Failed", e);
                return userName;
            }
        }
        /// <summary>
        /// Closes every loaded module in parallel with PLINQ. ForAll does not return until all
        /// Close calls finish, and exceptions from Close come back to the caller as an
        /// AggregateException. It does nothing while the manager or its module map is still null.
        /// </summary>
        private void StopModules()
        {
            if (ModulesManager != null)
            {
                if (ModulesManager.Modules != null)
                {
                    ModulesManager.Modules.AsParallel().ForAll(m => { m.Value.Close(); });
                }
            }
        }
        /// <summary>
        /// Handles commands delivered through boomerang. Any exception from handling is logged and
        /// swallowed, so the caller never sees a failure.
        /// </summary>
        public void FireBoomerangCommand(CommandContext commandContext)
        {
            try
            {
                HandleCommandContext(commandContext);
            }
            catch (Exception ex)
            {
                log.Error("FireBoomerangCommand", ex);
            }
        }
        public void FireServiceControlStatusUpdate(ServiceControlStatusEnum status)
        {
            try
            {
                // The tray state is updated before the event is published, so it holds the new
                // status even if building or publishing the event throws.
                _trayState.ServiceControlStatus = status;
                var payload = new PayloadContainer<ServiceControlStatusPayload>()
                {
                    Data = new ServiceControlStatusPayload { ServiceControlStatus = status }
                };
                aggregator.Publish<ServiceControlStatusPayload>("event.service_control.status_changed", payload);
            }
            catch (Exception ex)
            {
                log.Debug("Error trying to ServiceControlStatus update event notification", ex);
            }
        }
        public void ProcessExclusionsEtag(string exclusionEtag)
        {
            exclusionProcessor.ProcessExclusionsEtag(exclusionEtag);
        }
        /// <summary>
        /// Both properties expose the same hostExclusions object, one through the registrar
        /// interface and one through the engine's exclusions interface.
        /// </summary>
        public NebulaExclusions.Host.IRegisterExclusionSubscriptions ExclusionsRegistrar => hostExclusions;
        public global::EAEngine.Exclusions.IHostExclusions HostExclusions => hostExclusions;
        /// <summary>
        /// The key is the machine id followed directly by the account token. If the settings store
        /// returns null for "AccountToken", an empty string is used, so the key is just the machine
        /// id.
        /// </summary>
        private string BuildEncryptionKey()
        {
            var engine = (IEAEngineSettingsStore)this;
            var nebulaMachineId = NebulaMachineId;
            var accessToken = engine?.Get(null, "AccountToken") ?? String.Empty;
            var encKey = nebulaMachineId+accessToken;
            return encKey;
        }
        /// <summary>
        /// Because the method is async void, nothing can await it or catch its errors, so the try
        /// block handles all failures here. Tokens go to the auth store only when registration
        /// returns a non-null result.
        /// </summary>
        public async void RefreshMachineRegistration()
        {
            try
            {
                log.Info("RefreshMachineRegistration -- RegisterMachine(retry:false)");
                var tokens = await RegisterMachine(false, false);
                if (tokens == null)
                {
                    log.Warn("Could not refresh machine registration. Reason: Null tokens returned from register machine");
                    return;
                }
                authStore.SetTokens(tokens);
                return;
            }
            catch (Exception ex)
            {
                log.Error("Could not refresh machine registration.", ex);
            }
        }
        /// <summary>
        /// Sends a GET to each URI in turn, blocking on the result, then logs and prints each
        /// outcome. A failed URI sets the result to false but does not stop the loop. Only
        /// exceptions count as failure, so a 404 or 500 response still counts as success.
        /// </summary>
        private bool TestConnectivity(IEnumerable<Uri> uris)
        {
            var cf = new ClientFactory(null, null, null);
            var allSuccess = true;
            foreach (var uri in uris)
            {
                // Passing false for disposeHandler keeps the factory's handler alive after each
                // client is disposed.
                using (var client = new HttpClient(cf.GetBaseHandler(), false))
                {
                    try
                    {
                        var task = client.GetAsync(uri.ToString(), cancelSource.Token);
                        var resp = task.Result;
                        var msg = string.Format("*** EAEngine *** Test connection to \"{0}\" succeeded with ", uri) + string.Format("status code {0} - {1}", (int)resp.StatusCode, resp.StatusCode);
                        log.Info(msg);
                        Console.WriteLine(msg);
                        continue;
                    }

                    catch (AggregateException ex)
                    {
                        var buff = new StringBuilder();
                        buff.AppendLine(string.Format("*** EAEngine *** Test connection to \"{0}\" failed: ", uri));
                        foreach (var innerException in ex.InnerExceptions)
                        {
                            if (innerException.InnerException != null)
                            {
                                buff.AppendLine("\tERROR: " + innerException.InnerException.Message);
                            }
                        }
                        log.Error(buff.ToString().Trim());
                        Console.WriteLine(buff.ToString().Trim());
                        allSuccess = false;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        var msg = string.Format("Test connection to \"{0}\" failed: {1}", uri, ex);
                        log.Error(msg);
                        Console.WriteLine(msg);
                        allSuccess = false;
                        continue;
                    }
                }
            }
            return allSuccess;
        }
        public System.Guid RegisterPropertyChangedForNotification(BribeTro.IExtraPropertySettingsHandler handler)
        {
            // The returned Guid is the cookie that UnregisterPropertyChangedForNotification needs
            // to remove this handler.
            return extraPropSettingsRegistration.Register(handler);
        }
        public void UnregisterPropertyChangedForNotification(System.Guid guidCookie)
        {
            extraPropSettingsRegistration.Unregister(guidCookie);
        }
        /// <summary>
        /// Stores the value locally first. It then sends the same key and value over RPC to every
        /// hosted plugin whose pipe server exists, through each of that plugin's extra-property
        /// services.
        /// </summary>
        public void SetExtraPropertyValue(string key, string data)
        {
            extraPropSettingsRegistration.SetExtraPropertyValue(key, data);
            if (PolicyHandler != null)
            {
                // count down because plugins can die
                for (int i = PolicyHandler.HostPlugins.Count - 1; i >= 0; --i)
                {
                    var plugin = PolicyHandler.HostPlugins[i];
                    if (plugin.PipeServerExists)
                    {
                        foreach (var pluginService in plugin.Services.OfType<Draberia.EA.Rpc.IExtraPropertySettingsHandler.IExtraPropertySettingsHandlerClient>())
                        {
                            pluginService.SetPropertyValue(new KeyValueMessage { Key = key, Value = data });
                        }
                    }
                }
            }
        }
        public global::EAEngine.Collectors.IDiagnosticsCollector GetDiagnosticsCollector()
        {
            // Builds a new collector on every call. Each instance shares the engine's web client
            // factory, boomerang, plugin factory, exclusions and cancellation token.
            return new global::EAEngine.Collectors.DiagnosticCollector(this, webClientFactory, boomerang, pluginFactory, hostExclusions, cancelSource.Token);
        }
        public global::EAEngine.Native.User32.IUser32 GetUser32()
        {
            return _user32;
        }
        /// <summary>
        /// Checks in order: a "ForceUninstall" setting equal to "true" in any case returns null;
        /// otherwise the in-memory policy's password; otherwise the password from the policy loaded
        /// from disk, which is null if that load returns null.
        /// </summary>
        public string GetUninstallPassword()
        {
            if (bool.TrueString.Equals(Settings.GetSetting("ForceUninstall"), StringComparison.OrdinalIgnoreCase))
            {
                log.Info("Uninstall password will be ignored. Force uninstall was set by the policy.");
                return null;
            }
            if (policy != null)
            {
                log.Info("Uninstall password returned from the current loaded policy.");
                return policy?.UninstallPassword;
            }
            log.Info("Uninstall password returned from the disk loaded policy.");
            var loadedPolicy = LoadEAPolicy();
            return loadedPolicy?.UninstallPassword;
        }
        /// <summary>
        /// If the token cannot be read, the engine issues a service stop command attributed to
        /// "ENGINE" with the error message, then returns null. Callers must therefore handle a null
        /// token.
        /// </summary>
        public string GetAccountToken()
        {
            try
            {
                return _accountTokenManager.GetAccountToken();
            }
            catch (Exception ex)
            {
                log.Fatal("Unable to proceed without the account token", ex);
                var commandContext = new CommandContext() { Command = "command.service.stop", InitiatingUserSID = "ENGINE", ErrorMessage = ex.Message };
                HandleCommandContext(commandContext);
            }
            return null;
        }
        public void SetAccountToken(string newToken)
        {
            log.Info("Save new account token");
            _accountTokenManager.SaveAccountToken(newToken);
        }
        public void OnSessionChanged(int sessionId)
        {
            // Forwards only the session id to the modules manager. The overload below calls this
            // for connect and logon events.
            ModulesManager.SessionChanged(sessionId);
        }
        /// <summary>
        /// Handling is serialized under _sessionChangeLock. Only console connect, remote connect
        /// and logon notify modules and check the user. _adInfo is cleared for every reason,
        /// including unhandled ones, so the cached directory info is dropped after any session
        /// event.
        /// </summary>
        public void OnSessionChanged(object sender, SessionChangeDetails sessionDetails)
        {
            log.Info($"SessionChanged {sessionDetails.SessionId} Reason:{sessionDetails.Reason}");
            lock (_sessionChangeLock)
            {
                switch (sessionDetails.Reason)
                {
                    case SessionChangeReason.ConsoleConnect:
                    case SessionChangeReason.RemoteConnect:
                    case SessionChangeReason.SessionLogon:
                        OnSessionChanged(sessionDetails.SessionId);
                        CheckNewLogon(sessionDetails);
                        break;
                    default:
                        log.Debug($"{sessionDetails.Reason} is not a handled change reason");
                        break;
                }
                _adInfo = null;
            }
        }
        /// <summary>
        /// Compares the new session's user with the "LastUser" setting, ignoring case. Only a
        /// non-empty user that differs is saved, and it triggers a non-forced agent info post. The
        /// post blocks on the collector's task through Result, and failures are logged as warnings.
        /// </summary>
        private void CheckNewLogon(SessionChangeDetails sessionDetails)
        {
            try
            {
                var lastUser = Settings.GetStringSetting("LastUser");
                var newUser = WindowSession.GetUsernameBySessionId((uint)sessionDetails.SessionId);
                log.Info("Session changed, new user: " + newUser);
                if (string.IsNullOrEmpty(newUser))
                {
                    log.Debug("New user is empty");
                    return;
                }
                if (string.Compare(lastUser, newUser, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    log.Debug($"Last user: {lastUser} and new user: {newUser} are the same, agent info will not post");
                    return;
                }
                log.Debug("Save new user");
                Settings.SaveStringSetting("LastUser", newUser);
                _agentInfoSender.SetAgentInfo(_agentInfoCollector.Collect("CheckNewLogon", 6526).Result, false, "CheckNewLogon", 6526);
            }
            catch (Exception ex)
            {
                log.Warn("Unable to generate Agent Info", ex);
            }
        }
        /// <summary>
        /// Converts minutes to milliseconds before saving the startup options; for example, 5
        /// minutes becomes 300000 ms.
        /// </summary>
        public void SetServicesPipeTimeout(int minutes)
        {
            using (var handler = new RegistryHandler())
            {
                var helper = new StartupOptionsHelper(handler);
                helper.SetOptions(new StartupOptions { ToggleOn = true, Timeout = minutes * 60 * 1000});
            }
        }
        /// <summary>
        /// Queried fresh on every read: it opens the service by EaServiceName and reads its
        /// anti-malware protection flag. It is false without any query when the platform check
        /// fails.
        /// </summary>
        public bool IsProtectedService
        {
            get
            {
                bool isProtected;
                if (IsWindows10Plus)
                {
                    using (var protectionManager = _serviceProtectionManagerFactory.Create(_advApi32, _serviceControllerWrapper))
                    {
                        protectionManager.Open(EaServiceName);
                        isProtected = protectionManager.IsServiceAntiMalwareProtected;
                    }

                    return isProtected;
                }

                return false;
            }
        }

        /// <summary>
        /// The account token is passed as the target data folder argument. It is null if
        /// GetAccountToken failed, after that method has already issued a stop command.
        /// </summary>
        private ISchedulerHost CreateSchedulerHost()
        {
            var targetDataFolder = string.Empty;
            targetDataFolder = GetAccountToken();
            var misfireThreshold = Settings.GetIntegerSetting("ScheduleMisfireThreshold");
            return EASchedulerHostFactory.CreateSchedulerHost(DataFolder, targetDataFolder, systemIOWraps, this, boomerang, sqlIBM, misfireThreshold, cancelSource.Token);
        }
        /// <summary>
        /// Removes ELAM service protection before an update is applied, on supported systems only.
        /// AfterUpdateApplied is the matching step that restores it.
        /// </summary>
        void IManageELAM.BeforeUpdateApplied()
        {
            if (IsWindows10Plus)
            {
                var elamManager = new ElamProtectionManager(_serviceProtectionManagerFactory, _securityCatalogManagerFactory, _serviceControllerWrapper, _winKernel32, _advApi32, _catalogFiles, systemIOWraps.FileWrap);

                elamManager.RemoveServiceProtection();
            }
        }
        /// <summary>
        /// Runs only once the engine is ready to process commands. A restart follows only when
        /// AddServiceProtection returns true.
        /// </summary>
        void IManageELAM.AfterUpdateApplied()
        {
            if (ReadyToProcessCommands)
            {
                if (AddServiceProtection())
                {
                    RestartService("Service restart required so that protection is allowed to be disabled in the future");
                }
            }
        }
        /// <summary>
        /// Clears earlier ELAM failure alerts first, so the alert list reflects only this attempt.
        /// Returns true when plugins reported WarnOnELAMFailure and the manager's
        /// AddServiceProtection succeeds; otherwise it returns the policy-based protection result.
        /// A COMException adds the alert and returns false. On unsupported platforms it still sets
        /// plugin protection, then returns false.
        /// </summary>
        private bool AddServiceProtection()
        {
            try
            {
                PluginAlerts.RemoveAll(item => item.Equals(ELAM_FAILURE_ALERT_MSG, StringComparison.InvariantCultureIgnoreCase));
                var protectPlugins = SetPluginsServiceProtection(policy?.policy?.ProtectService);

                if (IsWindows10Plus)
                {
                    var elamManager = new ElamProtectionManager(_serviceProtectionManagerFactory, _securityCatalogManagerFactory, _serviceControllerWrapper, _winKernel32, _advApi32, _catalogFiles, systemIOWraps.FileWrap);

                    if (protectPlugins && elamManager.AddServiceProtection()) return true;
                    return elamManager.AddServiceProtectionByPolicy(policy);
                }
            }
            catch (COMException ex)
            {
                log.Error("Service protection setup failed.", ex);
                PluginAlerts.Add(ELAM_FAILURE_ALERT_MSG);
            }

            return false;
        }
        /// <summary>
        /// A null argument falls back to the platform check. In-process plugins are handled first,
        /// with IProtectService2 preferred over IProtectService. Hosted plugins are then handled
        /// over RPC. The result is true if any plugin reported WarnOnELAMFailure.
        /// </summary>
        internal bool SetPluginsServiceProtection(bool? enableProtection)
        {
            var enable = enableProtection ?? IsWindows10Plus;
            bool warnOnELAM = false;

            var plugins = pluginFactory.GetPlugins().Select(s => s.Value.Plugin);
            foreach (var plugin in plugins)
            {
                var ptp2 = (plugin as BribeTro.IProtectService2);
                if (ptp2 != null)
                {
                    var result = ptp2.SetProtection(enable);
                    if (result == ProtectionResult.WarnOnELAMFailure)
                    {
                        warnOnELAM = true;
                    }
                }
                else
                {
                    var ptp = (plugin as BribeTro.IProtectService);
                    if (ptp != null)
                    {
                        if (enable)
                        {
                            ptp.EnableProtection();
                        }
                        else
                        {
                            ptp.DisableProtection();
                        }
                    }
                }
            }

            if (PolicyHandler != null)
            {
                // count down because plugins can die
                for (int i = PolicyHandler.HostPlugins.Count - 1; i >= 0; --i)
                {
                    var plugin = PolicyHandler.HostPlugins[i];
                    try
                    {
                        foreach (var pluginService in plugin.Services.OfType<Draberia.EA.Rpc.IProtectService2.IProtectService2Client>())
                        {
                            var result = pluginService.SetProtection(new BoolValue { Value = enable });
                            // The RPC reply is parsed into ProtectionResult ignoring case. An
                            // unrecognised name throws, and the catch below skips that plugin's
                            // remaining services.
                            var pioResult = (ProtectionResult)System.Enum.Parse(typeof(ProtectionResult), result.Value, true);
                            if (pioResult == ProtectionResult.WarnOnELAMFailure)
                            {
                                warnOnELAM = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Debug($"Unable to set protection from plugin {plugin.PluginName}", ex);
                    }
                }
            }

            return warnOnELAM;
        }
        /// <summary>
        /// Requires a supported platform and a policy with ProtectService set to true; a null
        /// policy counts as disabled. Once installation starts it returns true regardless of each
        /// catalog's outcome.
        /// </summary>
        public bool RegisterCatalogsUnderFolder(string folderPath, bool recurse, bool force)
        {
            if (!IsWindows10Plus || !(policy?.policy?.ProtectService ?? false))
            {
                log.Debug("ELAM is not enabled by policy");
                return false;
            }

            var catalogFilePaths = DiscoverSignedCatalogFiles(folderPath, recurse);

            if (catalogFilePaths == null)
            {
                log.Debug("No catalog files found");
                return false;
            }

            var elamManager = new ElamProtectionManager(_serviceProtectionManagerFactory, _securityCatalogManagerFactory, _serviceControllerWrapper, _winKernel32, _advApi32, _catalogFiles, systemIOWraps.FileWrap);
            foreach (var catalogFile in catalogFilePaths)
            {
                log.Debug("Reinstalling " + catalogFile + " if needed");
                // With force set, the flag is passed through to the manager for every catalog
                // found.
                elamManager.InstallCatalogIfDifferent(catalogFile, force);
            }

            return true;
        }


        /// <summary>
        /// Null settings return null without touching boomerang. Settings that do not produce a
        /// proxy are logged and also return null. The stored password is decrypted to a
        /// SecureString, and a missing password gives a credential with an empty password.
        /// boomerang.IsProxySet becomes true only when a proxy is built.
        /// </summary>
        public System.Net.IWebProxy GetWebProxyFromSettings(SettingsProxy proxy)
        {
            IWebProxy webProxy = null;

            if (proxy != null)
            {
                webProxy = GetWebProxy(proxy);
                if (webProxy == null)
                {
                    log.Error(string.Format("Proxy settings are supplied but are invalid. Server: \"{0}\" Port: {1}", proxy.Server, proxy.Port));
                    return null;
                }

                if (!string.IsNullOrEmpty(proxy.Password))
                {
                    var passwordDecrypted = Encryptor.DecryptToSecureString(proxy.Password);
                    webProxy.Credentials = new NetworkCredential(proxy.UserName, passwordDecrypted);
                }
                else
                {
                    webProxy.Credentials = new NetworkCredential(proxy.UserName, "");
                }
                boomerang.IsProxySet = true;
            }
            return webProxy;
        }
        public void RefreshWebProxyFromSettings()
        {
            log.Info("Refreshing web proxy from appconfig");
            // Runs under appSettingsConfigLock. The client factory's proxy is replaced only when a
            // valid one is built; otherwise the existing proxy stays in place.
            lock (appSettingsConfigLock)
            {
                var proxy = GetWebProxyFromSettings(ProxySettings);
                if (proxy != null)
                {
                    clientFactory.WebProxy = proxy;
                    return;
                }
                log.Info("Empty proxy settings");
            }
        }
        /// <summary>
        /// Computed once, then cached in _isWindows10Plus. It is true only on Windows at version
        /// 10.0 or later with build 16299 or later, which makes it the ELAM-capability check used
        /// throughout this class.
        /// </summary>
        private bool IsWindows10Plus
        {
            get
            {
                if (!_isWindows10Plus.HasValue)
                {
                    // Version.CompareTo(10.0) also returns at least 0 for any later major version,
                    // so those count as 10+ and go through the build check. Off Windows the
                    // version is the kernel's, so only Windows counts.
                    bool osIs10Plus = IsWindows && (Environment.OSVersion.Version.CompareTo(new Version(10, 0)) >= 0);
                    if (osIs10Plus)
                    {
                        // For example, build 15063 gives 15063 < 16299, which is false and logs
                        // the incompatibility message below.
                        _isWindows10Plus = Environment.OSVersion.Version.Build >= 16299;
                        if (_isWindows10Plus == false)
                        {
                            log.Info("ELAM is not compatible with SSL/TLS in Windows 10 before version 10.0.16299.0");
                        }
                    }
                    else
                    {
                        _isWindows10Plus = osIs10Plus;
                    }
                    log.Info(string.Format("isWin10Plus is {0}  Version: {1}", _isWindows10Plus, Environment.OSVersion.VersionString));
                }
                return _isWindows10Plus.Value;
            }
        }

        /// <summary>
        /// The Engine and Service entries always come first. The helpers then add the user agent,
        /// in-process plugins and their SDKs, hosted plugins and their SDKs, and the service
        /// monitor. Each helper catches its own errors, so a failing source drops only its own
        /// entries.
        /// </summary>
        public IEnumerable<DataContract.VersionInfo> GetVersionInfos()
        {
            var versions = new List<DataContract.VersionInfo>
            {
                new DataContract.VersionInfo()
                {
                    Name = "Engine", Version = Version.ToString()
                },
                new DataContract.VersionInfo()
                {
                    Name = "Service", Version = ServiceVersion.ToString()
                }
            };
            AddUserAgentVersion(versions);
            AddPluginVersions(versions);
            NewAddPluginVersions(versions);
            AddServiceMonitorVersion(versions);

            return versions;
        }

        private void AddUserAgentVersion(List<DataContract.VersionInfo> versions)
        {
            try
            {
                // Matches the exact UserAgentModule type, not subclasses. If no module matches, an
                // entry with a null version is still added. ToString(4) throws when the version
                // has fewer than four parts; the catch then skips the entry.
                var userAgentModule = ModulesManager.Modules.Values.Where(w => w.GetType() == typeof(UserAgentModule))
                    .Select(s => s.Version.ToString(4)).FirstOrDefault();

                versions.Add(new DataContract.VersionInfo() { Name = "User Agent", Version = userAgentModule });
            }
            catch (Exception ex)
            {
                log.Warn("Could not get user agent version", ex);
            }
        }

        private void AddServiceMonitorVersion(List<DataContract.VersionInfo> versions)
        {
            try
            {
                // If the monitor manager or its module is null, the resulting exception is caught
                // and no service monitor entry is added.
                versions.Add(new DataContract.VersionInfo()
                {
                    Name = "endpoint_service_monitor",
                    Version = ServiceMonitorManager.Module.Version.ToString()
                });
            }
            catch (Exception e)
            {
                log.Warn("Could not get endpoint service monitor version", e);
            }
        }

        /// <summary>
        /// The loop sits inside the try block, so an exception keeps the entries already added but
        /// skips all remaining plugins.
        /// </summary>
        private void AddPluginVersions(List<DataContract.VersionInfo> versions)
        {
            try
            {
                foreach (var plugin in PluginFactory.GetPlugins())
                {
                    versions.Add(new DataContract.VersionInfo()
                    {
                        Name = plugin.Key,
                        Version = plugin.Value.Plugin.PluginVersion.ToString()
                    });

                    if (plugin.Value.Plugin.SDKVersions != null)
                    {
                        foreach (var sdk in plugin.Value.Plugin.SDKVersions)
                        {
                            versions.Add(new DataContract.VersionInfo()
                            {
                                Name = sdk.Key,
                                Version = sdk.Value
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("Could not get plugin versions", ex);
            }
        }

        /// <summary>
        /// Each hosted plugin with a running pipe server costs three RPC calls: name, version and
        /// SDK list. Any exception stops the remaining plugins, because the loop is inside the try
        /// block.
        /// </summary>
        private void NewAddPluginVersions(List<DataContract.VersionInfo> versions)
        {
            try
            {
                if (PolicyHandler == null || PolicyHandler.HostPlugins == null)
                {
                    return;
                }

                // count down because plugins can die
                for (int i = PolicyHandler.HostPlugins.Count - 1; i >= 0; --i)
                {
                    var plugin = PolicyHandler.HostPlugins[i];
                    if (plugin.PipeServerExists)
                    {
                        versions.Add(new DataContract.VersionInfo() { Name = plugin.PluginClient.GetName(new Empty()).Value, Version = plugin.PluginClient.GetPluginVersion(new Empty()).Value });

                        var sdkList = plugin.PluginClient.GetSDKVersions(new Empty());
                        if (sdkList != null && sdkList.Versions.Any())
                        {
                            foreach (var sdk in sdkList.Versions)
                            {
                                versions.Add(new DataContract.VersionInfo() { Name = sdk.Key, Version = sdk.Value });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("Could not get hosted plugin versions", ex);
            }
        }

        /// <summary>
        /// Blocks until the HEAD response headers arrive. result.Headers holds only response
        /// headers, so content headers such as Content-Length are not in the returned dictionary.
        /// Failures come back as an AggregateException from Result.
        /// </summary>
        public System.Net.HttpStatusCode HttpHeadRequest(string url, out Dictionary<string, List<string>> headers)
        {
            System.Net.HttpStatusCode statusCode;
            using (var client = new HttpClient(clientFactory.GetBaseHandler(false), false))
            {
                var result = client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url), HttpCompletionOption.ResponseHeadersRead).Result;
                statusCode = result.StatusCode;
                headers = result.Headers.ToDictionary(k => k.Key, v => v.Value.ToList());
            }
            return statusCode;
        }

        public void UpdateAgentInfo(bool force, string caller = "UNKNOWN")
        {
            // Blocks on the collector's task before sending. The force flag and caller name are
            // passed through unchanged.
            _agentInfoSender.SetAgentInfo(_agentInfoCollector.Collect("UpdateAgentInfo", 6978).Result, force, caller, 6978);
        }

        /// <summary>
        /// Wraps each in-process plugin's Command call in its own Task that appends to a shared
        /// list, with the command context also passed as JSON. The wait is capped at ten minutes
        /// (600000 ms), and the method returns whatever completions are in the list at that point.
        /// </summary>
        public IEnumerable<CommandCompletion> UpdatePluginParts(CommandContext commandContext)
        {
            var completions = new List<CommandCompletion>();
            var updateTasks = pluginFactory.GetPlugins().Select(plugin =>
            {
                return new Task(() =>
                {
                    completions.Add(plugin.Value.Plugin.Command(commandContext, Newtonsoft.Json.JsonConvert.SerializeObject(commandContext)));
                });
            }).ToList();

            updateTasks.WaitAll((int)TimeSpan.FromMinutes(10).TotalMilliseconds);
            return completions;
        }

        public IAppSettingsConfiguration GetAppSettingConfig()
        {
            return _appSettings;
        }

        public OperatingSystem OSVersion => Environment.OSVersion;
    }
}
