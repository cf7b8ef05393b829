/*
 * Runs the engine's life cycle and the policy work it drives. Initialize climbs an ordered ladder
 * of levels under a lock. The levels go from settings and machine identity, to the event, licence
 * and gRPC servers, to the web clients and registration, and last to the scheduler, modules,
 * exclusions and the first policy. Stop takes those parts down one step at a time and logs any
 * step that fails. RefreshPolicy gets the machine policy from the management server, or falls back
 * to files on disk or to built-in policies, and passes it to the scheduler, modules and plug-ins.
 * Results and events are put into the web client store for the communicator to post, and update
 * checks download newer engine or service packages and hand them to the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BribeTro;
using BribeTro.PubSubEvents;
using EACommon.Utils;
using EAControllerDomain;
using EAControllerDomain.AgentTask;
using EAEngine.Boomerang;
using EACommon.Security;
using EAEngine.Collectors;
using EAEngine.Commands;
using EAEngine.Communication;
using EAEngine.Configuration;
using EAEngine.Engine;
using EAEngine.Factory;
using BribeTro.Utils;
using EASettingsKeys = EAEngine.Configuration.EASettingsKeys;
using EAEngine.DataContract;
using EAEngine.ELAM;
using EAEngine.Exclusions;
using EAEngine.Http;
using EAEngine.Http.Registration;
using EAEngine.Info;
using EAEngine.InfoSenders;
using EAEngine.Monitor;
using EAEngine.Native;
using EAEngine.Native.Advapi32;
using EAEngine.Native.User32;
using EAEngine.Native.WindowsKernel;
using EAEngine.Pipes;
using EAEngine.Policies;
using EAEngine.Scheduler;
using EAEngine.SiriusIntegration;
using Sirius;
using EAEngine.SoftwareUpdates;
using EAEngine.SystemIO;
using EAEngine.UserModules;
using EAEngine.Utils;
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using NebulaCommunication;
using NebulaCommunication.Auth;
using NebulaCommunication.Contract;
using NebulaCommunication.Handlers;
using Newtonsoft.Json;

namespace EAEngine
{
    /// <summary>
    /// The engine's life cycle (construction, start, stop) and the state the other partials share.
    /// </summary>
    internal partial class EAEngine
    {
        // Pseudo-URLs a plugin can hand to FetchFromNebula/HandleApiUrl instead of a server path.
        internal const string CommandApiUrlPrefix = ":command:";
        internal const string ScheduleApiUrlPrefix = ":schedule:";
        internal const string IsScheduledApiUrlPrefix = ":isscheduled:";
        // The management server's default host, the one EAWebClientFactory falls back to.
        private const string DraberiaNebulaUri = "machines.platform.example";
        private const string ELAM_FAILURE_ALERT_MSG = "Service protection could not be applied.";
        private const string EaServiceName = "IxleRel";
        private const string CommandSuccess = "event.command.success";
        private const string CommandFailure = "event.command.failure";
        // GAC copies that shadow the engine folder's copy (see RenameProblematicGacAssemblies).
        private static readonly string[] ProblematicGacAssemblies = { "EACommon" };
        // The results, events and command-status posts go to these paths of the management server.
        internal const string ResultsApiUrl = "/api/v1/machine/results";
        internal const string EventsApiUrl = "/api/v1/machine/events";
        /// <summary>
        /// ScheduleEngineJobs and ScheduleOrRemove use these three as schedule ids, so each id
        /// names one engine job whether it is being added or removed.
        /// </summary>
        private const string EngineCheckSiriusJob = "EngineCheckSirius";
        private const string EngineRefreshPolicyJob = "EngineRefreshPolicy";
        private const string EngineRegFailWarnJob = "EngineRegFailWarn";

        // The engine of this AppDomain (IsNewPlugin reads Engine.PluginFolder).
        private static EAEngine Engine;

        /// <summary>
        /// Null when Configure is called without a host; DataFolder and RootFolder then fall back
        /// to the folders Configure stored.
        /// </summary>
        private IEAHost host;
        private string configuredDataFolder;
        private string configuredRootFolder;
        /// <summary>
        /// The highest level Initialize has finished. Initialize compares it with the requested
        /// level using the enum's order, and Stop resets it to None.
        /// </summary>
        private InitializationType initialized = InitializationType.None;
        private readonly object initializeLock = new object();

        /// <summary>
        /// Stop cancels this source. InitializeMinimal replaces it with a fresh one when it finds
        /// it cancelled, so a restarted engine hands out live tokens, while objects built earlier
        /// still hold tokens of the old source.
        /// </summary>
        private CancellationTokenSource cancelSource = new CancellationTokenSource();
        private IAppSettingsConfiguration _appSettings;
        private IManageTheAccountToken _accountTokenManager;
        private IEASafeSettings engineSettings;
        /// <summary>
        /// Its key is set once in InitializeMinimal, while the Encryptor property builds a new AES
        /// instance with a freshly built key on every read.
        /// </summary>
        private AESEncryption settingsEncryptor;
        private ISystemIOWraps systemIOWraps;
        private AuthTokenStore authStore;
        private IClientFactory clientFactory;
        private EAWebClientStoreFactory webClientStoreFactory;
        private EAWebClientFactory webClientFactory;
        private NebulaCommunicator nebulaCommunicator;
        private BoomerangHandler boomerang;
        private ISchedulerHost schedulerHost;
        private SQLInteropBitnessManager sqlIBM;
        private IEventAggregatorFactory eventAggregatorFactory;
        private EventAggregatorHelper aggregator;
        private TrayState _trayState;
        private LicensePipe licensePipe;
        private GrpcDotNetNamedPipes.NamedPipeServer rpcServer;
        private EAPolicy policy;
        private IRestartSupervisor restartSupervisor;
        private PluginFactory pluginFactory;
        private IPolicyHandlerFactory policyHandlerFactory;
        private ISiriusWrapper siriusCommunication;
        private ISoftwareUpdateControl softwareUpdateControl;
        private IDirectoryInfoFactory directoryInfoFactory;
        private ModulesManager modulesManager;
        private ServiceMonitorManager serviceMonitorManager;
        private HostExclusions hostExclusions;
        private ExclusionsProcessor exclusionProcessor;
        private UriHostExclusions uriHostExclusions;
        private readonly List<HandlerWithTypename> extraDetailsHandlers = new List<HandlerWithTypename>();
        private readonly object extraDetailsSync = new object();
        private readonly List<IUriHostExclusionsHandler> uriHostExclusionsHandlers = new List<IUriHostExclusionsHandler>();
        private readonly object uriHostExclusionsHandlerSync = new object();
        private readonly ExtraPropertySettingsRegistration extraPropSettingsRegistration = new ExtraPropertySettingsRegistration();
        private IAgentInfoSender _agentInfoSender;
        private IAgentInfoCollector _agentInfoCollector;
        private ActiveDirectoryInfo _adInfo;
        private AadJoinedInfo _azureAdInfo = new AadJoinedInfo();
        private List<string> _pluginAlerts;
        private IMachine machine;
        private IWindowSession windowSession;
        private IUser32 _user32;
        private readonly object _sessionChangeLock = new object();
        private IFileVersionInfoFactory _fileVersionInfoFactory;
        private readonly string _defaultHttpUserAgent;
        private bool? _isWindows10Plus;
        private IServiceProtectionManagerFactory _serviceProtectionManagerFactory;
        private ISecurityCatalogManagerFactory _securityCatalogManagerFactory;
        private IServiceControllerWrapper _serviceControllerWrapper;
        private IWinKernel32 _winKernel32;
        private IAdvapi32 _advApi32;
        private ICatalogFiles _catalogFiles;
        private bool IsUninstallCalled;
        /// <summary>
        /// The reboot request last handed to the user; RebootNow clears it, and PostponeReboot
        /// reads it before its delay starts.
        /// </summary>
        private RebootPostponeCommand CurrentRebootCommand;
        /// <summary>
        /// True only while RefreshPolicy holds refreshPolicyLock; IsRefreshingPolicy exposes it.
        /// </summary>
        private bool isRefreshingPolicy;
        /// <summary>
        /// One slot only: RefreshPolicy takes it with a zero timeout, so a second caller returns at
        /// once with RetryLater instead of queueing behind the running refresh.
        /// </summary>
        private readonly SemaphoreSlim refreshPolicyLock = new SemaphoreSlim(1, 1);
        private readonly List<PipeSubscription> pipeSubscriptions = new List<PipeSubscription>();
        /// <summary>
        /// Set when creating, upgrading or starting the scheduler throws; the rest of the start-up
        /// continues without the scheduler.
        /// </summary>
        private bool scheduleInitializationFailure;

        public EAEngine()
        {
            // IsELAMInABadState reads this static, so the engine constructed last in the AppDomain
            // is the one it sees.
            Engine = this;
            // The user agent is the engine name plus the engine assembly's version in the format
            // the Sirius code gives it.
            _defaultHttpUserAgent = "EAEngine/" + Version.GetSiriusFormat();
            // The two can differ: a 32-bit process on 64-bit Windows reports X86 here and X64 as
            // the OS architecture.
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture;
            ProcessorArchitecture = RuntimeInformation.OSArchitecture;
        }

        /// <summary>
        /// The engine lives as long as the host's proxy holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Under .NET remoting a null lease means the object's lifetime never runs out while it
            // is held remotely.
            return null;
        }

        #region Life cycle

        public ITaskWaitable InitializeAsync(IEAHost host)
        {
            this.host = host;
            log.Info("InitializeAsync");
            // Returns at once, because the whole ladder up to Complete runs on a thread-pool
            // thread; the caller waits through the returned waitable.
            return new TaskWaitable(Task.Run(() => Initialize(InitializationType.Complete)));
        }

        public void Configure(ISettingsParser settings, string dataFolder, string rootFolder)
        {
            // Without a host, Configure stops at the Minimal level.
            Configure(null, settings, dataFolder, rootFolder);
        }

        /// <summary>
        /// Sets the engine up without the service: the folders come from the caller and only the
        /// settings, account data and machine identity are opened.
        /// </summary>
        public void Configure(IEAHost host, ISettingsParser settings, string dataFolder, string rootFolder)
        {
            this.host = host;
            configuredDataFolder = dataFolder;
            configuredRootFolder = rootFolder;
            // The restart supervisor is built with the host, so it is only created when a host is
            // given; with a null host the engine stops at Minimal.
            Initialize(host == null ? InitializationType.Minimal : InitializationType.MinimalWithRestart);
        }

        /// <summary>
        /// Brings the engine up to the given level; levels already reached are not repeated.
        /// </summary>
        private void Initialize(InitializationType level)
        {
            // The lock serialises InitializeAsync and Configure, so two callers never run the same
            // level twice.
            lock (initializeLock)
            {
                try
                {
                    // For example, after Configure without a host has reached Minimal, a later
                    // Complete request skips this step and runs MinimalWithRestart, Basic, Web and
                    // Complete in that order.
                    if (initialized < InitializationType.Minimal && level >= InitializationType.Minimal)
                    {
                        InitializeMinimal();
                        initialized = InitializationType.Minimal;
                    }
                    if (initialized < InitializationType.MinimalWithRestart && level >= InitializationType.MinimalWithRestart)
                    {
                        // The supervisor reads Settings, so it can only be built once
                        // InitializeMinimal has created the settings.
                        restartSupervisor = new RestartSupervisor(this, host, Settings, new Rebooter(this));
                        initialized = InitializationType.MinimalWithRestart;
                    }
                    if (initialized < InitializationType.Basic && level >= InitializationType.Basic)
                    {
                        InitializeBasic();
                        initialized = InitializationType.Basic;
                    }
                    if (initialized < InitializationType.Web && level >= InitializationType.Web)
                    {
                        InitializeWeb();
                        initialized = InitializationType.Web;
                    }
                    if (initialized < InitializationType.Complete && level >= InitializationType.Complete)
                    {
                        InitializeComplete();
                        initialized = InitializationType.Complete;
                        log.Info("Engine initialized");
                    }
                }
                catch (Exception ex)
                {
                    // initialized still holds the last level that finished, so a later call
                    // resumes at the level that failed; the exception goes on to the caller.
                    log.Error($"Engine initialization stopped at {initialized}", ex);
                    throw;
                }
            }
        }

        // Logging, folders, settings, account data and the machine's identity.
        private void InitializeMinimal()
        {
            // After a Stop the old source is already cancelled; without a new one, every token
            // handed out below would start out cancelled.
            if (cancelSource.IsCancellationRequested)
            {
                cancelSource = new CancellationTokenSource();
            }
            // OnShutdown removes this handler again.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // log4net is configured only once per process, so a restart in the same AppDomain
            // keeps the existing configuration.
            if (!LogManager.GetRepository().Configured)
            {
                // The service's log4net.config, so the engine logs where the service does.
                var logConfig = new FileInfo(Path.Combine(RootFolder ?? string.Empty, "log4net.config"));
                if (logConfig.Exists)
                {
                    // ConfigureAndWatch also reloads the configuration whenever the file changes.
                    XmlConfigurator.ConfigureAndWatch(logConfig);
                }
                else
                {
                    // Without the file, log4net reads its section from the application's
                    // configuration file.
                    XmlConfigurator.Configure();
                }
            }
            log.Info($"Engine {Version} starting in {RootFolder}, data in {DataFolder}");
            // The settings store, policy files and web queue all live under this folder.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(DataFolder);

            if (IsWindows)
            {
                RenameProblematicGacAssemblies(true);
                KillExistingPluginHostInstances("start");
            }

            systemIOWraps = new SystemIOWraps();
            _fileVersionInfoFactory = new FileVersionInfoFactory();
            directoryInfoFactory = new DirectoryInfoFactory();
            // The account data (account token, server addresses, proxy) come from the service's
            // configuration file the first time and are kept in the registry from then on.
            AppSettingsConfiguration.Instance.ImportAppConfigSettings();
            _appSettings = AppSettingsConfiguration.Instance;
            _accountTokenManager = new AccountTokenManager(_appSettings);

            // The settings key is built from the machine's server id and the account token; both
            // live in the app settings, so the key is known before the settings are read.
            settingsEncryptor = new AESEncryption();
            // KeyBytes forces the key text to 32 characters, the length AES-256 expects.
            settingsEncryptor.Key = KeyBytes(BuildEncryptionKey());
            var store = new SettingsStore(systemIOWraps.DirectoryWrap, systemIOWraps.FileWrap,
                Path.Combine(DataFolder, "eaSettings.dat"), settingsEncryptor, true);
            // Both wrappers share the same store, so settings written through either one land in
            // the same encrypted eaSettings.dat.
            engineSettings = new EASafeSettings(new EASettings(store), store);

            // The auth tokens are kept in that same encrypted store; the handler is attached only
            // after Init has loaded them.
            authStore = new AuthTokenStore(true, new AuthTokenSettingsStore(store));
            authStore.Init();
            authStore.TokensChanged += OnAuthTokenChanged;

            machine = new MachineImplementationFactory().CreateInstance(this, new NetApi());
            windowSession = new WindowSession();
            _catalogFiles = new CatalogFiles();
            _winKernel32 = new WinKernel32();
            _advApi32 = new Advapi32();
            _serviceControllerWrapper = new ServiceControllerWrapper();
            _securityCatalogManagerFactory = new SecurityCatalogManagerFactory();
            _serviceProtectionManagerFactory = new ServiceProtectionManagerFactory();
            // The SQLite interop DLLs it swaps exist only on Windows.
            sqlIBM = IsWindows ? new SQLInteropBitnessManager(systemIOWraps, _fileVersionInfoFactory, Path.GetDirectoryName(typeof(EAEngine).Assembly.Location)) : null;
            // A missing setting reads as null and is taken as false.
            UnregisterOnStop = Settings.GetBooleanSetting(EASettingsKeys.UnregisterOnStop) ?? false;
        }

        // Event aggregator, tray state, the licence pipe and the gRPC server for the plug-in hosts.
        private void InitializeBasic()
        {
            eventAggregatorFactory = new EventAggregatorFactory();
            aggregator = new EventAggregatorHelper(this);
            _trayState = new TrayState(this);
            // The pipe gets the engine token, so cancelling it in Stop reaches the pipe as well as
            // the explicit Stop call.
            licensePipe = new LicensePipe(cancelSource.Token);
            licensePipe.Start();
            rpcServer = Rpc.EngineRpcServer.Start(this);
            log.Info("gRPC server listening on pipe " + Rpc.EngineRpcServer.PipeName);
        }

        // Web clients, the queue of posts and the machine's registration.
        private void InitializeWeb()
        {
            // The client factory gets a callback that registers the machine again, keeping the
            // stored server id and allowing retries.
            clientFactory = new ClientFactory(authStore, () => RegisterMachine(true, false), null);
            // The proxy is read before any web client is built, so the first requests already go
            // through it.
            RefreshWebProxyFromSettings();
            webClientStoreFactory = new EAWebClientStoreFactory(systemIOWraps.FileWrap, DataFolder);
            // The factory starts out with the current registration status and server ids;
            // RegisterMachine updates both on the factory after every attempt.
            webClientFactory = new EAWebClientFactory(clientFactory, webClientStoreFactory, Settings, RegistrationStatus)
            {
                MachineId = MachineId,
                NebMachineId = NebulaMachineId
            };
            nebulaCommunicator = new NebulaCommunicator(webClientStoreFactory.GetWebClientStore(), webClientFactory);
            // IsNetworkAvailable is read once here and passed as a plain bool value.
            nebulaCommunicator.Start(IsNetworkAvailable);

            // Blocks until registration ends. On failure the tokens that authStore.Init loaded
            // from the settings stay in place.
            var tokens = RegisterMachine(true, false).Result;
            if (tokens != null)
            {
                authStore.SetTokens(tokens);
            }
        }

        // Scheduler, command routing, policy and plug-ins, user modules, exclusions, agent info.
        private void InitializeComplete()
        {
            var token = cancelSource.Token;
            siriusCommunication = new SiriusWrapper(this, _appSettings, clientFactory);
            softwareUpdateControl = new SoftwareUpdateControl();
            boomerang = new BoomerangHandler(this, webClientFactory, token);

            // A scheduler failure is only recorded. schedulerHost may then stay null, and the
            // later uses of it check for that.
            try
            {
                schedulerHost = CreateSchedulerHost();
                // Moves the schedules kept in the settings into the new scheduler host.
                new ScheduleStore(Settings).UpgradeScheduleStore(schedulerHost);
            }
            catch (Exception ex)
            {
                scheduleInitializationFailure = true;
                log.Error("The scheduler could not be started", ex);
            }

            boomerang.SetEngineSubscriptions();

            pluginFactory = new PluginFactory(this);
            policyHandlerFactory = new PolicyHandlerFactory();

            modulesManager = new ModulesManager(this);
            modulesManager.LoadModule(new UserAgentModule());
            // The runtime module gets the cancellation source itself, not just a token from it.
            modulesManager.LoadModule(new RuntimeModule(cancelSource));
            serviceMonitorManager = new ServiceMonitorManager(this, systemIOWraps);
            serviceMonitorManager.Initialize(siriusCommunication, softwareUpdateControl, schedulerHost, new Compression.CompressionFactory(), token);
            serviceMonitorManager.LoadModule(new ServiceMonitorModule());

            var io = new IOWrapperImpl();
            // BuildEncryptionKey is passed as a delegate, so the exclusions encryptor builds the
            // key each time it needs it.
            hostExclusions = new HostExclusions(this, new ExclusionEncryptor(BuildEncryptionKey, io, Encryptor), io, DataFolder);
            exclusionProcessor = new ExclusionsProcessor(this, webClientFactory, hostExclusions, token);
            uriHostExclusions = new UriHostExclusions();
            uriHostExclusions.UriHostExclusionsChanged += UriHostExclusionsChanged;

            _agentInfoCollector = new AgentInfoCollector(this);
            _agentInfoSender = new AgentInfoSender(this);

            // Set before the first policy is applied; Stop sets it back to false before anything
            // else.
            ReadyToProcessCommands = true;
            // Blocks on the first policy. RefreshPolicy catches its own failures and always
            // returns a result.
            var policyResult = RefreshPolicy().Result;
            log.Info($"Policy {policy?.ETag} applied (from disk: {policyResult?.LoadedFromDisk}, server failed: {policyResult?.FailedFromNebula})");

            // Due schedules fire once the policy's plug-ins are there to take their commands.
            try
            {
                // Null when creating the scheduler failed above.
                schedulerHost?.Start();
            }
            catch (Exception ex)
            {
                scheduleInitializationFailure = true;
                log.Error("The scheduler could not be started", ex);
            }

            // The numbers are one minute and one day in milliseconds.
            _agentInfoSender.Start(60000, 24 * 60 * 60 * 1000);
            // Start-up waits for boomerang; if Stop cancels the token first, this wait throws.
            boomerang.Startup().Wait(token);
        }

        public ITaskWaitable StopAsync()
        {
            log.Info("StopAsync");
            // Returns at once, while Stop runs on a thread-pool thread.
            return new TaskWaitable(Task.Run(() => Stop()));
        }

        /// <summary>
        /// Undoes the start: the command sources first, then plug-ins, scheduler and web.
        /// </summary>
        private void Stop()
        {
            // Commands are refused before the token is cancelled, so no new work starts while the
            // parts below are being taken down.
            ReadyToProcessCommands = false;
            cancelSource.Cancel();
            // Wait with a timeout returns false when time runs out instead of throwing, so a slow
            // part delays Stop by at most 10 s here and 30 s for the plug-ins.
            Try("boomerang", () => boomerang?.Shutdown().Wait(10000));
            Try("agent info", () => _agentInfoSender?.Stop());
            Try("modules", StopModules);
            Try("licence pipe", () => licensePipe?.Stop());
            Try("gRPC server", () => rpcServer?.Kill());
            Try("plugins", () => pluginFactory?.UnloadPlugins().Wait(30000));
            Try("scheduler", () => schedulerHost?.Shutdown());
            Try("unregister", () =>
            {
                // Runs only when the UnregisterOnStop setting was on and the web clients were
                // built.
                if (UnregisterOnStop && webClientFactory != null)
                {
                    webClientFactory.GetAuthenticatedClient().UnRegister().Wait(10000);
                }
            });
            Try("web queue", () => nebulaCommunicator?.Stop());
            Try("aggregator", () => eventAggregatorFactory?.Create().RevokeAllSubscriptions());
            // The next Initialize starts again from Minimal, and InitializeMinimal then replaces
            // the cancelled source.
            initialized = InitializationType.None;
            log.Info("Engine stopped");
        }

        public void OnShutdown()
        {
            log.Info("OnShutdown");
            // Stop only runs when some level was reached, so a host that never started the engine,
            // or that already stopped it, does not tear anything down twice.
            if (initialized != InitializationType.None)
            {
                Stop();
            }
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Each failure is logged at Info and swallowed, so one failing step in Stop or
        /// RefreshPolicy does not skip the steps after it.
        /// </summary>
        private static void Try(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                log.Info($"{what} failed", ex);
            }
        }

        /// <summary>
        /// ELAM is in a bad state while the engine holds an ELAM failure alert: the key is the
        /// alert's position among the plugin alerts, -1 when there is none.
        /// </summary>
        internal static KeyValuePair<int, string> IsELAMInABadState()
        {
            // Example: with alerts ["x", "Service protection could not be applied."], the match
            // ignores case and returns key 1 with that text. With no match the key is -1 and the
            // value is null.
            var alerts = Engine?.PluginAlerts ?? new List<string>();
            var index = alerts.FindIndex(a => a.Equals(ELAM_FAILURE_ALERT_MSG, StringComparison.InvariantCultureIgnoreCase));
            return new KeyValuePair<int, string>(index, index > -1 ? alerts[index] : null);
        }

        public bool StartServiceMonitor()
        {
            // False before InitializeComplete has created the service monitor manager.
            return serviceMonitorManager?.StartServiceMonitor() ?? false;
        }

        /// <summary>
        /// The support tool uninstalls the agent through its own process, "mbstcmd".
        /// </summary>
        public bool IsSupportToolUninstalling()
        {
            try
            {
                // GetProcessesByName matches the process name without its extension.
                return System.Diagnostics.Process.GetProcessesByName("mbstcmd").Any();
            }
            catch (Exception ex)
            {
                log.Debug("Could not look for the support tool", ex);
                return false;
            }
        }

        #endregion

        #region Folders, identity, settings

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// The host's folders win; Configure's folders are used only without a host.
        /// </summary>
        public string DataFolder => host?.DataFolder ?? configuredDataFolder;

        public string RootFolder => host?.RootFolder ?? configuredRootFolder;

        public string PluginFolder => Path.Combine(RootFolder, "Plugins");

        /// <summary>
        /// A new instance on every read, with the key rebuilt each time, so a changed machine id or
        /// account token shows up in the next encryption.
        /// </summary>
        public IEncryption Encryptor => new AESEncryption { Key = KeyBytes(BuildEncryptionKey()) };

        public IEncryption IPCEncryptor => new IPCEncryption();

        // AES-256 takes 32 bytes: the key text is cut or padded with '0' to 32 characters.
        private static byte[] KeyBytes(string key)
        {
            // Example: "abc" becomes "abc" followed by 29 '0' characters, and a 40-character key
            // keeps its first 32. The length counts characters, so the result is 32 bytes only
            // when every character is ASCII.
            key = key ?? string.Empty;
            key = key.Length > 32 ? key.Substring(0, 32) : key.PadRight(32, '0');
            return Encoding.UTF8.GetBytes(key);
        }

        public IMachine Machine => machine;

        public IWindowSession WindowSession => windowSession;

        public string MachineId
        {
            get
            {
                // Generated on first use and saved in the settings, so later reads return the same
                // id.
                var id = Settings.GetMachineID();
                if (string.IsNullOrEmpty(id))
                {
                    id = new MachineId(this).GetMachineID();
                    Settings.SaveMachineID(id);
                }
                return id;
            }
        }

        public string NebulaMachineId => _appSettings?.Get(AppSettingsConfiguration.NebulaMachineId) ?? string.Empty;

        public SettingsProxy ProxySettings
        {
            get
            {
                // This lock is shared with the other code that touches the app settings.
                lock (appSettingsConfigLock)
                {
                    var server = _appSettings.Get(AppSettingsConfiguration.ProxyServer);
                    if (string.IsNullOrWhiteSpace(server))
                    {
                        return null;
                    }
                    // A missing or non-numeric port parses to 0, which GetWebProxy then rejects.
                    int.TryParse(_appSettings.Get(AppSettingsConfiguration.ProxyPort), out var port);
                    return new SettingsProxy
                    {
                        Server = server,
                        Port = port,
                        UserName = _appSettings.Get(AppSettingsConfiguration.ProxyUser),
                        Password = _appSettings.Get(AppSettingsConfiguration.ProxyPassword)
                    };
                }
            }
        }

        /// <summary>
        /// A proxy from its settings; null when the server or port is not usable.
        /// </summary>
        private IWebProxy GetWebProxy(SettingsProxy proxy)
        {
            // Example: port 0 or 70000 gives null, and port 8080 with a server name gives a proxy.
            if (string.IsNullOrWhiteSpace(proxy?.Server) || proxy.Port <= 0 || proxy.Port > 65535)
            {
                return null;
            }
            try
            {
                // BypassProxyOnLocal sends requests to local addresses directly.
                return new WebProxy(proxy.Server, proxy.Port) { BypassProxyOnLocal = true };
            }
            catch (Exception ex)
            {
                log.Info("Invalid proxy settings", ex);
                return null;
            }
        }

        public IEASafeSettings Settings => engineSettings;

        public ISafeAppConfigShared SafeAppConfigShared => engineSettings;

        /// <summary>
        /// The as-cast gives null when the settings object does not offer deferrable settings.
        /// </summary>
        public ISafeDeferrableSettingsShared SafeDeferrableSettingsShared => engineSettings as ISafeDeferrableSettingsShared;

        public IAppSettingsConfiguration ConfigurationFileSettings => _appSettings;

        public bool UnregisterOnStop { get; set; }

        public Level LogLevel
        {
            // The root logger's level is the effective default for every logger that sets none of
            // its own.
            get => ((Hierarchy)LogManager.GetRepository()).Root.Level;
            set
            {
                var hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.Root.Level = value;
                // The log file's threshold is the engine's level too (plug-in hosts are started with it).
                foreach (var appender in hierarchy.GetAppenders().OfType<log4net.Appender.RollingFileAppender>())
                {
                    appender.Threshold = value;
                }
                // Raising the change event makes log4net pick up the new levels. The mapped level
                // is then broadcast through FireLoggingLevelUpdate.
                hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
                FireLoggingLevelUpdate(LoggingLevelMapper.FromLog4netLevel(value));
            }
        }

        /// <summary>
        /// The version of the engine assembly, not of the service that hosts it.
        /// </summary>
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// 0.0 when there is no host.
        /// </summary>
        public Version ServiceVersion => host?.HostVersion ?? new Version(0, 0);

        public string EnginePackageName => "epa.win.engine";

        public string ServicePackageName => "epa.win.service";

        public bool IsNetworkAvailable
        {
            get
            {
                try
                {
                    // When the check itself throws, the network is assumed to be up, so posts are
                    // still attempted.
                    return NetworkInterface.GetIsNetworkAvailable();
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        public string GetNebulaUri()
        {
            var uri = _appSettings?.Get(AppSettingsConfiguration.NebulaUri);
            return string.IsNullOrWhiteSpace(uri) ? "https://" + DraberiaNebulaUri : uri;
        }

        /// <summary>
        /// True exactly when GetNebulaUri falls back to the default host.
        /// </summary>
        public bool UsingNebulaUriFallback => string.IsNullOrWhiteSpace(_appSettings?.Get(AppSettingsConfiguration.NebulaUri));

        public IWebClientStore WebClientStore => webClientStoreFactory?.GetWebClientStore();

        public IModulesManager ModulesManager => modulesManager;

        public ServiceMonitorManager ServiceMonitorManager => serviceMonitorManager;

        public IPluginFactory PluginFactory => pluginFactory;

        /// <summary>
        /// The factory is asked again on every read with the engine's current parts. The result is
        /// null before InitializeComplete has created the factory.
        /// </summary>
        public IPolicyHandler PolicyHandler => policyHandlerFactory?.GetInstance(this, boomerang, pluginFactory, siriusCommunication, softwareUpdateControl, directoryInfoFactory);

        public ServicePolicy EnginePolicy
        {
            get => policy?.policy;
            set
            {
                // Without a loaded policy the value is dropped.
                if (policy != null)
                {
                    policy.policy = value;
                }
            }
        }

        public EAPolicy EAPolicy => policy;

        public bool ReadyToProcessCommands { get; set; }

        public RegistrationStatus RegistrationStatus { get; set; }

        /// <summary>
        /// False when there is no restart supervisor (the Minimal level).
        /// </summary>
        public bool IsRebootPending => restartSupervisor?.RebootPending ?? false;

        public bool IsRefreshingPolicy => isRefreshingPolicy;

        public IList<PipeSubscription> PipeSubscriptions => pipeSubscriptions;

        public TrayState TrayState => _trayState;

        public bool ScheduleInitializationFailure => scheduleInitializationFailure;

        /// <summary>
        /// Both are 0 when there is no scheduler.
        /// </summary>
        public int SchedulerThreadPoolSize => schedulerHost?.ThreadPoolSize ?? 0;

        public int SchedulerActiveJobsCount => schedulerHost?.ActiveJobsCount ?? 0;

        public GrpcVerifier GrpcVerifier => new GrpcVerifier(new FileVerifier());

        #endregion

        #region Account and registration

        /// <summary>
        /// Registers the machine with the management server and keeps the server's id for it.
        /// Returns the tokens, or null when the server refused or could not be reached.
        /// </summary>
        private async Task<APITokens> RegisterMachine(bool autoRetry, bool resetNebulaId)
        {
            // Clearing the stored id makes NebulaMachineId empty, so the request asks the server
            // for a new one.
            if (resetNebulaId)
            {
                _appSettings.Set(AppSettingsConfiguration.NebulaMachineId, string.Empty);
            }
            // Reading MachineId may generate a machine id and save it.
            var context = new MachineRegistrationContext
            {
                AccountToken = GetAccountToken(),
                MachineId = MachineId,
                MachineName = Machine.GetName(),
                NebulaId = NebulaMachineId,
                RequestedGroupId = Settings.GetSetting(EASettingsKeys.RequestedGroupId),
                AdObjectId = Settings.GetSetting(EASettingsKeys.ADGuid)
            };
            log.Info("Registering machine: " + context);
            var request = new RegistrationRequest
            {
                AccountToken = context.AccountToken,
                MachineId = context.MachineId,
                Name = context.MachineName,
                NebulaMachineId = context.NebulaId,
                RequestedGroupId = context.RequestedGroupId,
                AdObjectId = context.AdObjectId,
                OSInfo = Machine.GetOSInfo()
            };

            RegistrationResponse response = null;
            try
            {
                // An exception is logged and treated like a failed response.
                response = await webClientFactory.GetUnauthenticatedClient().SendRegistrationRequest(request, cancelSource.Token, autoRetry);
            }
            catch (Exception ex)
            {
                log.Error("Machine registration failed", ex);
            }

            // A response without tokens counts as a failure too. The factory and the listeners see
            // the Failed status, and RefreshPolicy then picks the registration-failure policy and
            // the hourly warning job.
            if (response == null || response.IsFailure || response.Tokens == null)
            {
                log.Warn($"Machine registration did not succeed ({response?.HttpStatusCode})");
                RegistrationStatus = RegistrationStatus.Failed;
                webClientFactory.RegistrationStatus = RegistrationStatus;
                FireUpdateRegistrationStatus();
                return null;
            }

            // Example: when the stored id is "a" and the server answers "b", "b" is stored, given
            // to the factory, and the settings are saved with a key built from it.
            if (!string.IsNullOrEmpty(response.ThisMachine?.NebulaMachineId) && response.ThisMachine.NebulaMachineId != NebulaMachineId)
            {
                _appSettings.Set(AppSettingsConfiguration.NebulaMachineId, response.ThisMachine.NebulaMachineId);
                webClientFactory.NebMachineId = response.ThisMachine.NebulaMachineId;
                // The settings key contains the machine's server id.
                SaveSettingsWithNewKey();
            }
            RegistrationStatus = RegistrationStatus.Succeeded;
            webClientFactory.RegistrationStatus = RegistrationStatus;
            // The status is also written to the app settings, so it outlives the process.
            _appSettings.Set(AppSettingsConfiguration.RegistrationStatus, RegistrationStatus.ToString());
            log.Info("Machine registered as " + NebulaMachineId);
            FireUpdateRegistrationStatus();
            return response.Tokens;
        }

        public bool RefreshAccountSettings()
        {
            try
            {
                RefreshWebProxyFromSettings();
                // Unlike start-up, this call passes autoRetry as false. It returns false when
                // registration fails and leaves the current tokens untouched.
                var tokens = RegisterMachine(false, false).Result;
                if (tokens == null)
                {
                    return false;
                }
                authStore.SetTokens(tokens);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Could not refresh the account settings", ex);
                return false;
            }
        }

        /// <summary>
        /// Forgets the machine's server id and tokens; the account token stays.
        /// </summary>
        public void CleanAccountData()
        {
            _appSettings.Set(AppSettingsConfiguration.NebulaMachineId, string.Empty);
            // Removes the tokens and their expiries, the policy etag and the account, group and
            // policy ids; the settings left over belong to the machine itself.
            foreach (var key in new[] { EASettingsKeys.Jwt, EASettingsKeys.JwtExpires, EASettingsKeys.JwtRefresh, EASettingsKeys.JwtRefreshExpires, EASettingsKeys.PolicyETag, EASettingsKeys.AccountId, EASettingsKeys.GroupId, EASettingsKeys.PolicyId })
            {
                Settings.RemoveSetting(key);
            }
        }

        public void CleanConfigAndSettings(bool removeJwt = false)
        {
            // The read-only flag is cleared before CleanConfig works on the configuration file.
            MakeConfigWriteable();
            ((AppSettingsConfiguration)_appSettings).CleanConfig(SettingsToKeep, true, true);
            CleanEaSettings();
            if (removeJwt)
            {
                CleanAccountData();
            }
        }

        /// <summary>
        /// Removes every engine setting except the ones kept across a reset.
        /// </summary>
        public void CleanEaSettings()
        {
            // The keys are copied with ToList before any removal, so the settings are not changed
            // while they are being enumerated.
            var keep = SettingsToKeep.Concat(AdditionalUpgradeSettingsToKeep).ToList();
            foreach (var key in Settings.AllSettingKeys.ToList().Where(k => !keep.Contains(k)))
            {
                Settings.RemoveSetting(key);
            }
        }

        /// <summary>
        /// Clears the read-only flag of the service's configuration file.
        /// </summary>
        public void MakeConfigWriteable()
        {
            var config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (!string.IsNullOrEmpty(config) && File.Exists(config))
            {
                var attr = File.GetAttributes(config);
                // Only the read-only bit is cleared; for example ReadOnly|Archive becomes Archive.
                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(config, attr & ~FileAttributes.ReadOnly);
                }
            }
        }

        #endregion

        #region Policy and schedules

        /// <summary>
        /// Fetches the machine policy and applies it: reboot settings, interface options, update
        /// pause, modules, then the plugins. When the server cannot be reached the policy saved on
        /// disk is used, then the backup, then the built-in basic policy (the registration-failure
        /// policy while the machine is not registered).
        /// </summary>
        public async Task<PolicyResult> RefreshPolicy()
        {
            var result = new PolicyResult();
            // A zero timeout never waits: if a refresh is running, this call returns at once with
            // RetryLater set.
            if (!await refreshPolicyLock.WaitAsync(0))
            {
                log.Info("A policy refresh is already running");
                result.RetryLater = true;
                return result;
            }
            isRefreshingPolicy = true;
            try
            {
                EAPolicy newPolicy = null;
                var policyType = PolicyType.LatestPolicy;
                string raw = null;
                try
                {
                    raw = await webClientFactory.GetAuthenticatedClient().GetPolicies(cancelSource.Token);
                    // An empty answer is treated like a failed fetch and sends the refresh down
                    // the fallback chain.
                    newPolicy = string.IsNullOrEmpty(raw) ? null : new EAPolicy(raw, this);
                }
                catch (Exception ex)
                {
                    log.Warn("Could not fetch the policy from the server", ex);
                }

                if (newPolicy == null)
                {
                    // The saved policy file keeps the LatestPolicy type; only the backup file and
                    // the built-in policies change it.
                    result.FailedFromNebula = true;
                    result.LoadedFromDisk = true;
                    newPolicy = LoadEAPolicy();
                    if (newPolicy == null)
                    {
                        policyType = PolicyType.BackupPolicy;
                        newPolicy = LoadBackupEAPolicy();
                    }
                    if (newPolicy == null)
                    {
                        // Nothing usable was on disk, so a built-in policy is used and RetryLater
                        // asks for another refresh later.
                        result.LoadedFromDisk = false;
                        result.RetryLater = true;
                        policyType = RegistrationStatus == RegistrationStatus.Failed ? PolicyType.RegistrationFailurePolicy : PolicyType.BasicPolicy;
                        newPolicy = new EAPolicy(policyType == PolicyType.BasicPolicy ? BasicPolicy.GetBasicPolicyJson() : RegistrationFailurePolicy.GetRegistrationFailurePolicyJson(), this);
                    }
                }
                else if (newPolicy.ETag != Settings.GetPolicyETag())
                {
                    SavePolicy(raw, newPolicy.ETag);
                }

                // From here on every step uses the policy just chosen, whichever source it came
                // from.
                policy = newPolicy;
                PolicyCacheHelper.SetCachePolicyValues(policyType, policy);
                ReplaceIRWithEP();
                DetermineEngineRebootSettings(policy);
                if (policy.policy?.StartupOptions?.ToggleOn == true && IsWindows)
                {
                    // The timeout is divided by 60000 before it is passed on; 180000 gives 3.
                    SetServicesPipeTimeout(policy.policy.StartupOptions.Timeout / 60000);
                }
                if (policy.policy?.EndpointInterfaceOptions != null)
                {
                    FireUpdateEndpointInterfaceOptions(policy.policy.EndpointInterfaceOptions);
                }
                if (!string.IsNullOrEmpty(policy.ReleaseChannel?.Windows))
                {
                    SetSiriusChannel(policy.ReleaseChannel.Windows, true);
                }
                softwareUpdateControl.ProcessPolicySettings(policy);
                modulesManager?.UpdatePolicy(policy.policy);
                // A failure in the service monitor's policy is logged and does not stop the
                // plug-ins from getting the policy.
                Try("service monitor policy", () => serviceMonitorManager?.UpdatePolicy(policy.policy));

                var applied = await PolicyHandler.ProcessMachinePolicy(policy, cancelSource.Token);
                result.RestartNecessary = applied.RestartNecessary;
                result.PluginUpdatesAvailable = applied.PluginUpdatesAvailable;
                // RetryLater is combined with OR, so a built-in policy's retry request survives a
                // successful plug-in pass.
                result.RetryLater |= applied.RetryLater;
                result.IsCanceled = applied.IsCanceled;
                boomerang?.NebulaPolicyRefreshEvent("event.policy.applied", 0, null, policy.ETag, policyType);

                // With RetryLater set, this adds the hourly policy-refresh job; without it, the
                // job is removed.
                ScheduleEngineJobs(result.RetryLater);
                // Schedules are asked for only when the server answered the policy request.
                if (!result.FailedFromNebula)
                {
                    await ProcessScheduleEtags(await webClientFactory.GetAuthenticatedClient().GetSchedules(cancelSource.Token));
                }
                return result;
            }
            catch (Exception ex)
            {
                log.Error("Policy refresh failed", ex);
                // Records when applying this etag failed, and asks for a retry.
                PolicyCacheHelper.SetLastFailedPolicyEtagDate(policy?.ETag, DateTime.Now);
                result.RetryLater = true;
                return result;
            }
            finally
            {
                isRefreshingPolicy = false;
                // Released in finally, so a failed refresh never blocks the next one.
                refreshPolicyLock.Release();
            }
        }

        private string PolicyFile => Path.Combine(DataFolder, "policy.dat");

        private string BackupPolicyFile => Path.Combine(DataFolder, "policy.bak.dat");

        /// <summary>
        /// Keeps the new policy (encrypted like the settings) and the one it replaces as backup.
        /// </summary>
        private void SavePolicy(string raw, string etag)
        {
            try
            {
                // The current policy file becomes the backup, together with its etag, before it is
                // overwritten.
                if (File.Exists(PolicyFile))
                {
                    File.Copy(PolicyFile, BackupPolicyFile, true);
                    Settings.SaveBackupPolicyETag(Settings.GetPolicyETag());
                }
                File.WriteAllText(PolicyFile, Encryptor.Encrypt(raw));
                // The etag is saved only after the file is written. If writing fails, the next
                // fetch of the same policy still sees a different etag and tries to save again.
                Settings.SavePolicyETag(etag);
            }
            catch (Exception ex)
            {
                log.Warn("Could not save the policy", ex);
            }
        }

        // The engine's own jobs follow the policy: update checks on its schedule; while the server
        // cannot give the policy, hourly policy refreshes; while the machine is not registered,
        // hourly warnings to the user.
        private void ScheduleEngineJobs(bool retryPolicyLater)
        {
            if (schedulerHost == null)
            {
                return;
            }
            try
            {
                // The update check runs on the policy's own schedule; with no schedule in the
                // policy, no check job is added here.
                if (!string.IsNullOrEmpty(policy?.policy?.SiriusUpdateSchedule))
                {
                    schedulerHost.ScheduleEngineJob<ScheduledEngineCheckSiriusJob>(EngineCheckSiriusJob, null, policy.policy.SiriusUpdateSchedule, MisfireInstructions.FireOnce);
                }
                ScheduleOrRemove<ScheduledEngineRefreshPolicyJob>(EngineRefreshPolicyJob, retryPolicyLater);
                ScheduleOrRemove<ScheduledRegFailWarnJob>(EngineRegFailWarnJob, RegistrationStatus == RegistrationStatus.Failed);
                // One threat scan per installation, right after its first policy.
                if (string.IsNullOrEmpty(_appSettings.Get(AppSettingsConfiguration.InitialScanDate)) && !schedulerHost.IsScheduled("EngineInitialScan"))
                {
                    var scan = new CommandContext { UuId = Guid.NewGuid().ToString(), Command = SchedulerPriorityQueue.ThreatScanCommandName };
                    // The rule fires a single time, about a minute after scheduling, and the
                    // command context travels to the job as JSON.
                    schedulerHost.ScheduleEngineJob<ScheduledInitialScanJob>("EngineInitialScan", JsonConvert.SerializeObject(scan), "FREQ=MINUTELY;COUNT=1", MisfireInstructions.FireOnce);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Could not schedule the engine jobs", ex);
            }
        }

        private void ScheduleOrRemove<T>(string scheduleId, bool wanted) where T : Quartz.IJob
        {
            if (wanted)
            {
                // Hourly, and a missed run fires once.
                schedulerHost.ScheduleEngineJob<T>(scheduleId, null, "FREQ=HOURLY;INTERVAL=1", MisfireInstructions.FireOnce);
            }
            else
            {
                // Removing by id also ends a job that a previous refresh added.
                schedulerHost.RemoveScheduledJob(scheduleId);
            }
        }

        public EAPolicy LoadEAPolicy()
        {
            return LoadPolicyFile(PolicyFile);
        }

        public EAPolicy LoadBackupEAPolicy()
        {
            return LoadPolicyFile(BackupPolicyFile);
        }

        private EAPolicy LoadPolicyFile(string file)
        {
            try
            {
                // Files are decrypted with the current key. A missing file gives null, and a file
                // that fails to decrypt or parse is logged and also gives null.
                return File.Exists(file) ? new EAPolicy(Encryptor.Decrypt(File.ReadAllText(file)), this) : null;
            }
            catch (Exception ex)
            {
                log.Info("Could not load the policy from " + file, ex);
                return null;
            }
        }

        private Task SetNebulaPolicyEtag(string policyEtag)
        {
            // A refresh starts only for a non-empty etag that differs from the saved one;
            // otherwise an already finished task is returned.
            if (!string.IsNullOrEmpty(policyEtag) && policyEtag != Settings.GetPolicyETag())
            {
                log.Info($"Policy etag changed to {policyEtag}");
                return RefreshPolicy();
            }
            return Task.CompletedTask;
        }

        public async Task ProcessScheduleEtags(IEnumerable<Schedule> scheduleEtags)
        {
            // Does nothing without a scheduler or without etags.
            if (schedulerHost == null || scheduleEtags == null)
            {
                return;
            }
            // The etags tell whether the schedules changed; the changed set is fetched from the server.
            if (await schedulerHost.ScheduledCommandsChangedAsync(scheduleEtags))
            {
                // Only when an etag differs are the full schedules fetched and scheduled.
                await schedulerHost.ScheduleCommandsAsync(await webClientFactory.GetAuthenticatedClient().GetSchedules(cancelSource.Token));
            }
        }

        public IEnumerable<Schedule> GetScheduledCommandEtags()
        {
            // Empty when there is no scheduler.
            return schedulerHost?.GetScheduledCommandEtags() ?? Enumerable.Empty<Schedule>();
        }

        public bool ScheduleUserJob(ScheduleUserJob userJob)
        {
            try
            {
                var commandContext = JsonConvert.DeserializeObject<CommandContext>(userJob.CommandContext);
                // Recover true lets a missed run fire once; false or null means a missed run is
                // skipped.
                schedulerHost.ScheduleUserJob<ScheduledUserJob>(userJob.Id, commandContext, userJob.RRule,
                    userJob.Recover == true ? MisfireInstructions.FireOnce : MisfireInstructions.DoNothing);
                return true;
            }
            catch (Exception ex)
            {
                // Bad JSON, a null job or a missing scheduler all end up here and give false.
                log.Error("Could not schedule the user job " + userJob?.Id, ex);
                return false;
            }
        }

        #endregion

        #region Results, events, plug-in notices

        /// <summary>
        /// Hands a result to the local subscribers (user modules, pipe clients) and queues it for
        /// the management server.
        /// </summary>
        public void PostResultsToNebulaAsync(CommandContext context, ResultType type, string jsonResults)
        {
            Try("module results", () => modulesManager?.HandleResult(context, type, jsonResults));
            // The pipe processor adds subscriptions while results go out. A command's results go to the
            // clients that sent it (their subscription is named after the command), once each.
            foreach (var subscription in pipeSubscriptions.ToArray().Where(s => s.Name == context?.Command))
            {
                Try("pipe results", () => subscription.HandleResult(context, type, jsonResults));
            }
            // The server receives the context, the result type and the data under snake_case keys.
            var body = JsonConvert.SerializeObject(new { command_context = context, result_type = type, data = jsonResults });
            PostToNebulaAsync(ResultsApiUrl, body);
        }

        public void PostResultsToNebulaGrpc(CommandContext context, Draberia.EA.Rpc.ResultType type, string jsonResults, string peer)
        {
            log.Debug("Results from " + peer);
            // The gRPC enum is converted through its number, so both enums must give each result
            // type the same value.
            PostResultsToNebulaAsync(context, (ResultType)(int)type, jsonResults);
        }

        /// <summary>
        /// Queues a post; the communicator sends it when the server can be reached.
        /// </summary>
        public void PostToNebulaAsync(string url, string jsonResults)
        {
            var store = WebClientStore;
            if (store == null)
            {
                // Posts made before InitializeWeb, or after the store is gone, are only logged and
                // lost.
                log.Warn("Post to " + url + " dropped: the web queue is not started");
                return;
            }
            var entry = store.CreateEntry();
            entry.ApiUrl = url;
            entry.Priority = RequestPriority.Normal;
            // SetData takes the body by reference.
            entry.SetData(ref jsonResults);
            store.Add(entry);
        }

        public void NebulaEvent(string eventName, CommandContext context)
        {
            // The timestamp is UTC in the round-trip "o" format, for example
            // 2024-01-02T03:04:05.0000000Z.
            var body = JsonConvert.SerializeObject(new NebulaEventResultData
            {
                EventName = eventName,
                Timestamp = DateTime.UtcNow.ToString("o")
            });
            PostResultsToNebulaAsync(context, ResultType.BOOMERANG_EVENT, body);
            // The event goes both into the results queue and to boomerang.
            boomerang?.NebulaEvent(eventName, context);
        }

        public void PluginUnloading(string name)
        {
            log.Info("Plugin unloading: " + name);
            // Boomerang drops the plug-in's subscriptions before the plug-in factory hears of the
            // unload.
            boomerang?.Unsubscribe(name);
            pluginFactory?.PluginUnloading(name);
        }

        public void PluginUnrecoverable(string productName, IEAPlugin plugin, string reason)
        {
            log.Warn($"Plugin {plugin?.Name} of {productName} cannot recover: {reason}");
            // The reason becomes a plugin alert; an ELAM failure message here is what
            // IsELAMInABadState looks for.
            PluginAlerts.Add(reason);
            // Recovery runs on the thread pool, so this method returns without waiting for it.
            Task.Run(() => PolicyHandler?.AttemptToRecoverPlugin(productName, cancelSource.Token));
        }

        #endregion

        #region Reboot

        public void DoReboot(RebootPostponeCommand rebootCommand)
        {
            CurrentRebootCommand = rebootCommand;
            // The reboot is not started here; listeners get a postpone request and answer with
            // RebootNow or PostponeReboot.
            FireRebootPostponeRequest(rebootCommand);
        }

        private void RebootNow()
        {
            log.Info("Reboot now");
            CurrentRebootCommand = null;
            // Restarts with a delay of 0 and the given message.
            Machine.Restart(0, "The endpoint agent restarts the computer.");
        }

        private void PostponeReboot(int minutes)
        {
            log.Info($"Reboot postponed for {minutes} minutes");
            FireRebootPostponed();
            // The command is read before the delay, so the later DoReboot repeats this request.
            var command = CurrentRebootCommand;
            // OnlyOnRanToCompletion skips the repeat when Stop cancels the token during the delay.
            Task.Delay(TimeSpan.FromMinutes(minutes), cancelSource.Token)
                .ContinueWith(t => DoReboot(command), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void InternalPostRebootRequiredEvent(RebootReasons reasons)
        {
            new Rebooter(this).PostRebootRequiredEventWithoutRebooting(this, reasons);
        }

        #endregion

        #region Updates (Sirius)

        public bool CheckSirius()
        {
            // Any result other than the retry failure counts as a success, including a pending
            // reboot.
            return CheckSiriusWithResult() != CheckSiriusResult.FailureRetryScheduleCheckSirius;
        }

        public bool RequestCheckSirius()
        {
            // Fire and forget: this always returns true, whatever the check later finds.
            Task.Run(() => CheckSirius());
            return true;
        }

        public bool RequestCheckSiriusForServiceMonitor()
        {
            Task.Run(() => CheckSiriusForServiceMonitor(false));
            return true;
        }

        public bool CheckSiriusForServiceMonitor(bool force)
        {
            // Blocks on the service monitor's check; false when there is no service monitor
            // manager.
            return serviceMonitorManager?.CheckSirius(force).Result ?? false;
        }

        /// <summary>
        /// Asks the update server for the service, engine and plug-in packages of the policy.
        /// </summary>
        public CheckSiriusResult CheckSiriusWithResult()
        {
            // The policy can pause updates; the check then reports no updates without asking the
            // server.
            if (softwareUpdateControl?.PauseUpdates == true)
            {
                log.Info("Updates are paused by policy");
                return CheckSiriusResult.NoUpdates;
            }
            try
            {
                var response = siriusCommunication.GetServiceAndEngineVersionInfo(cancelSource.Token).Result;
                // An engine or service update is handled first and ends the check; plug-in updates
                // wait for a later check.
                if (ProcessSiriusUpdateResponse(response))
                {
                    return CheckSiriusResult.EngineSvcUpdate;
                }
                ProcessSiriusModulesUpdateResponse(response);
                // Plug-ins are checked only when a policy is loaded and the policy handler says a
                // check is due. A needed restart outranks available plug-in updates.
                if (policy != null && PolicyHandler.UpdateCheckRequired(policy))
                {
                    var result = PolicyHandler.CheckForUpdates(policy, cancelSource.Token).Result;
                    if (result.RestartNecessary)
                    {
                        return CheckSiriusResult.RebootPending;
                    }
                    if (result.PluginUpdatesAvailable)
                    {
                        return CheckSiriusResult.ScheduleRefreshPolicy;
                    }
                }
                return CheckSiriusResult.NoUpdates;
            }
            catch (Exception ex)
            {
                log.Warn("Update check failed", ex);
                // Any exception, including one from the blocking .Result calls, is reported as a
                // failure to retry.
                return CheckSiriusResult.FailureRetryScheduleCheckSirius;
            }
        }

        /// <summary>
        /// Downloads a newer service or engine and hands it to the host; true when the host takes
        /// an update.
        /// </summary>
        public bool ProcessSiriusUpdateResponse(UpdateResponse updateResponse)
        {
            if (updateResponse?.Manifest?.Packages == null)
            {
                return false;
            }
            string engineLocation = null;
            string serviceLocation = null;
            // Both packages are tried, so one check can download the engine and the service
            // together.
            if (IsUpdateAvailable(EnginePackageName, Version, updateResponse, out var enginePackage)
                && TryDownloadAvailablePackage(EnginePackageName, enginePackage, "Engine", Version, updateResponse, out _, out engineLocation, out _))
            {
                log.Info("Engine update downloaded to " + engineLocation);
            }
            if (IsUpdateAvailable(ServicePackageName, ServiceVersion, updateResponse, out var servicePackage)
                && TryDownloadAvailablePackage(ServicePackageName, servicePackage, "Service", ServiceVersion, updateResponse, out _, out serviceLocation, out _))
            {
                log.Info("Service update downloaded to " + serviceLocation);
            }
            if (engineLocation == null && serviceLocation == null)
            {
                return false;
            }
            ((IManageELAM)this).BeforeUpdateApplied();
            // The combined call is used only when both were downloaded and the host supports it.
            // Otherwise a downloaded service update is handed over and the engine path is not.
            if (serviceLocation != null && engineLocation != null && host is IEAHostUpdateServiceAndEngine both)
            {
                both.UpdateServiceAndEngine(serviceLocation, engineLocation);
            }
            else if (serviceLocation != null)
            {
                host?.UpdateService(serviceLocation);
            }
            else
            {
                host?.UpdateEngine(engineLocation);
            }
            return true;
        }

        public bool isPackageOutOfDate(string packageName, Version currentVersion, UpdateResponse siriusResponse)
        {
            if (siriusResponse?.Manifest?.Packages == null || string.IsNullOrEmpty(packageName) || currentVersion == null)
            {
                return false;
            }
            // True when any entry with this name lists any version newer than the current one.
            return siriusResponse.Manifest.Packages.Any(p => p.Name == packageName && p.AvailablePackages != null
                && p.AvailablePackages.Any(a => VersionFormatter.IsSiriusVersionNewer(currentVersion, a.Semver)));
        }

        private bool IsUpdateAvailable(string packageName, Version currentVersion, UpdateResponse siriusResponse, out AvailablePackage package)
        {
            package = null;
            // Example: with the current version 1.0 and available 1.1 and 1.2 listed in that
            // order, the package is out of date.
            if (!isPackageOutOfDate(packageName, currentVersion, siriusResponse))
            {
                return false;
            }
            package = siriusResponse.Manifest.Packages
                .Where(p => p.Name == packageName && p.AvailablePackages != null
                            && p.AvailablePackages.Any(a => VersionFormatter.IsSiriusVersionNewer(currentVersion, a.Semver)))
                .Select(p => p.AvailablePackages.FirstOrDefault(a => VersionFormatter.IsSiriusVersionNewer(currentVersion, a.Semver))).FirstOrDefault();
            // The version picked is the first newer one in list order, not the highest; in the
            // example above that is 1.1.
            return package != null;
        }

        /// <summary>
        /// Downloads the package and unpacks it into Updates\&lt;folder&gt;\&lt;version&gt; of the data
        /// folder; a failed download is counted in the failed packages.
        /// </summary>
        private bool TryDownloadAvailablePackage(string packageName, AvailablePackage package, string packageDirectoryName, Version currentVersion,
            UpdateResponse siriusResponse, out string rootUpdateLocation, out string updateLocation, out string newVersion)
        {
            // Example: an engine package 1.2.3 goes to DataFolder\Updates\Engine\1.2.3.
            rootUpdateLocation = Path.Combine(DataFolder, "Updates", packageDirectoryName);
            updateLocation = null;
            newVersion = package?.Semver;
            if (package == null)
            {
                return false;
            }
            try
            {
                var file = siriusCommunication.Download(package, cancelSource.Token).Result;
                updateLocation = Path.Combine(rootUpdateLocation, newVersion);
                // An older folder with the same version is deleted first, so no files from an
                // earlier extraction remain.
                if (Directory.Exists(updateLocation))
                {
                    Directory.Delete(updateLocation, true);
                }
                Directory.CreateDirectory(updateLocation);
                Extract(file, updateLocation);
                log.Info($"New version {newVersion} of {packageName} extracted to {updateLocation}");
                return true;
            }
            catch (Exception ex)
            {
                log.Warn($"Download of {packageName} {newVersion} failed", ex);
                // The failure is recorded under FailedPackages, and the location goes back to
                // null, so the caller treats the package as not downloaded.
                AddFailedPackage(packageName, EASettingsKeys.FailedPackages);
                updateLocation = null;
                return false;
            }
        }

        /// <summary>
        /// The security catalogs (*.cat) under the folder that pass the signature check, each also
        /// kept in the engine's catalog list; null when there are none.
        /// </summary>
        private IEnumerable<string> DiscoverSignedCatalogFiles(string folder, bool recurse)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }
            var verifier = new FileVerifier();
            var catalogs = new List<string>();
            // With recurse set, catalogs in every subfolder are included.
            foreach (var file in Directory.GetFiles(folder, "*.cat", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                try
                {
                    // The verifier signals a failed check by throwing, and that catalog is
                    // skipped.
                    verifier.SOLSALIXVerify(file);
                    catalogs.Add(file);
                    _catalogFiles.AddCatalog(file);
                }
                catch (Exception ex)
                {
                    log.Info("Skipping unsigned catalog " + file, ex);
                }
            }
            // Null rather than an empty list when no catalog passed.
            return catalogs.Any() ? catalogs : null;
        }

        #endregion

        #region Uninstall

        private void UninstallServiceMonitor()
        {
            ServiceMonitorManager.Uninstall(this);
        }

        private void UninstallModules()
        {
            // A list copy of the modules is taken first; with no modules manager the loop has
            // nothing to do.
            foreach (var module in ModulesManager?.Modules?.Values.ToList() ?? new List<IEAModule>())
            {
                // Each module's uninstall goes through Try, so one failing module does not keep
                // the others installed.
                Try("module uninstall " + module.Name, module.Uninstall);
            }
        }

        #endregion
    }
}
