/*
 * Runs the tray side of the endpoint agent as a WPF application. The constructor installs
 * process-wide exception handlers and builds the view models and command helpers, wiring App
 * callbacks into them. OnStartup then does several things in order: it reads the command line,
 * creates the logger, and enforces one instance per session. After that it opens the named-pipe
 * connection to the engine and shows the main window. Messages from the engine are marshalled onto
 * the dispatcher and handed to the TrayViewModel. User actions such as scan, cancel, reboot,
 * postpone and stop service are built into CommandContext objects, serialized with Json.NET and
 * sent over the pipe on background tasks. A background poll exits the process once no IxleRel
 * process is left.
 */
using EATray.Interfaces;

namespace EATray
{
    using EATray.Components;
    using EATray.Enums;
    using EATray.Logging;
    using EATray.NotificationIcon;
    using EATray.Pipes;
    using EATray.Properties;
    using EATray.Utils;
    using EATray.ViewModels;
    using EACommon.Utils;
    using EAEngine.Policies;
    
    using BribeTro;

    using BribeTro.Payloads;
    using EAEngine.Pipes;
    using IxleRel.WPF.Themes;

    using Microsoft.Extensions.Logging;
    using Microsoft.Win32;
    using Newtonsoft.Json;

    using SolsaRix.UI.TrayNotification;

    using Serilog.Events;

    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Shell;

    public partial class App : Application, ICanExitApplication, ICanScan, IRegistrationContext
    {
        /// <summary>
        /// Static logger that stays null until GetLoggerSettings runs in OnStartup. The
        /// unhandled-exception handlers check it for null before logging.
        /// </summary>
        private static ILogger _log;

        /// <summary>
        /// Set in OnStartup when the command line carries "-shortcut threatscan". It makes this
        /// instance forward a scan request before the single-instance check.
        /// </summary>
        private bool shortcutThreatScan = false;

        /// <summary>
        /// The reboot toast currently shown. ShowRebootToaster creates it and RebootPostponed
        /// clears it, so a non-null value means later reboot messages update the open toast instead
        /// of creating another.
        /// </summary>
        private RebootNotificationViewModel rebootNotification;

        /// <summary>
        /// The single scan progress window, or null when none is open. ShowScanDialog reuses it,
        /// and ScanDialog_Closed and CloseScanDialog set it back to null.
        /// </summary>
        private ScanProgressDialog scanDialog;

        /// <summary>
        /// Non-null only while CancelScan is showing its modal prompt. The ConfirmDialogClose
        /// lambda given to Tray dereferences it.
        /// </summary>
        private ConfirmationDialog confirmDialog;

        private readonly NotificationIconViewModel iconViewModel;

        private readonly ProductViewModel productViewModel;

        private readonly ScanStateViewModel scanStateViewModel;

        private readonly ICanCollectDiag diagCollector;

        private readonly ICommandIssuer commandIssuer;

        private readonly ICanSetLoggingLevel loggingHelper;

        private ICanControlWinSvc controlWinSvc;

        private ICheckOperatingSystem checkOS;

        private IconWrapper iconWrapper;

        private PatchDeploymentViewModel _patchDeploymentVm;

        private AppBlockViewModel _appBlockViewModel;

        /// <summary>
        /// Process name polled by StartTaskForCheckingIxleRelExistence. The tray exits once no
        /// process with this name remains.
        /// </summary>
        private const string IxleRelProcessName = "IxleRel";

        /// <summary>
        /// Replaced by a new service on each ShowNotification call. SafeCloseTrayNotification
        /// closes whichever notification it currently holds.
        /// </summary>
        private ITrayNotificationService _trayNotificationService;

        private EndpointUIOptions DefaultInterfaceOptions { get; } = new EndpointUIOptions();

        private TrayViewModel Tray { get; set; }

        /// <summary>
        /// Read afresh from the current Windows identity on each access. It is stamped as
        /// InitiatingUserSID on every command and response this class sends.
        /// </summary>
        private static string UserSid => WindowsIdentity.GetCurrent().User.Value;

        /// <summary>
        /// Setting the status also updates the tray icon and tooltip. Failed shows the failure icon
        /// with the unregistered tooltip; Success, InProgress and every other value show the normal
        /// icon and tooltip.
        /// </summary>
        public RegistrationStatus Status
        {
            get
            {
                var result = _registrationStatus;
                return result;
            }

            set
            {
                _registrationStatus = value;

                switch (_registrationStatus)
                {
                    case RegistrationStatus.Success:
                    case RegistrationStatus.InProgress:
                    {
                        iconViewModel.TrayIcon = TrayIcon.SolsaRix;
                        iconViewModel.ToolTip = EATray.Properties.Resources.TOOTIP_SOLSARIX;
                        break;
                    }
                    case RegistrationStatus.Failed:
                    {
                        iconViewModel.TrayIcon = TrayIcon.Failure;
                        iconViewModel.ToolTip = EATray.Properties.Resources.TOOLTIP_TD_UNREGISTERED;
                        break;
                    }
                    default:
                    {
                        iconViewModel.TrayIcon = TrayIcon.SolsaRix;
                        iconViewModel.ToolTip = EATray.Properties.Resources.TOOTIP_SOLSARIX;
                        break;
                    }

                }
            }
        }
        private RegistrationStatus _registrationStatus;

        private string logModifier = string.Empty;

        /// <summary>
        /// Subscribes the global handlers before any other work, so failures during construction
        /// are already routed to them.
        /// </summary>
        public App()
        {
            // prevent unhandled exceptions from crashing the tray app
            Current.DispatcherUnhandledException += CurrentDispatcherUnhandledException;
            // A domain-level exception or an unobserved task exception ends the process through
            // the handlers at the end of this class.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;
            // Follows Windows theme changes. ExitApplication unsubscribes this handler.
            SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;

            // Setting this value will fix flickering pins on the TrayMenu, specifically for non elevated users.
            // Please be extra cautious before changing this value.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            // The view models and helpers are created first because the icon view model and the
            // TrayViewModel below take them as constructor arguments and properties.
            scanStateViewModel = new ScanStateViewModel();
            productViewModel = new ProductViewModel();
            commandIssuer = new CommandIssuer();
            diagCollector = new DiagCollector(
                commandIssuer, new MessageboxUserPrompt(), UserSid);
            controlWinSvc = new WinSvcControl(commandIssuer);
            checkOS = new CheckOperatingSystem();
            loggingHelper = new LoggingLevelHelper();
            // Patch deployment and app block toasts both go through ShowNotification, which allows
            // only one notification at a time.
            _patchDeploymentVm = new PatchDeploymentViewModel() {
                ToastNotifierAction = ShowNotification
            };
            _appBlockViewModel = new AppBlockViewModel() {
                ToastNotifierAction = ShowNotification
            };

            // App itself is passed in several roles, as ICanScan and IRegistrationContext among
            // them. The icon view model's menu actions therefore land back in StartScan,
            // FocusScanProgress, ExitApplication and Status.
            iconViewModel = new NotificationIconViewModel(
                productViewModel,
                scanStateViewModel,
                _patchDeploymentVm,   
                _appBlockViewModel,
                DefaultInterfaceOptions,
                this,
                this, // This is the ICanScan
                diagCollector,
                loggingHelper,
                controlWinSvc,
                checkOS,
                this); // This is the IRegistrationContext

            // The TrayViewModel gets callbacks into App so it can open and close dialogs, show
            // toasts and reach service control without holding any window. confirmDialog is still
            // null here, so IsConfirmationDialogOpen starts false, and CancelScan updates it
            // later.
            Tray = new TrayViewModel(RemindMeLater, RestartNow, CancelScan, this)
                {
                    IconViewModel = iconViewModel,
                    CloseScanDialog = CloseScanDialog,
                    StartScanDialog = StartScanDialog,
                    IsConfirmationDialogOpen = confirmDialog != null,
                    ConfirmDialogClose = () => { confirmDialog.Close(); },
                    ShowScanDialog = ShowScanDialog,
                    RebootToasterAction = ShowRebootToaster,
                    RebootPostponedAction = RebootPostponed,
                    ToastNotifierAction = ShowNotification,
                    WinSvcControl = controlWinSvc
                };

            // The RemindNow event brings the scan dialog back. The handler queues the show on the
            // dispatcher.
            Tray.RemindNow += ScanProgress_RemindNow;
        }

        /// <summary>
        /// Closes any current notification first, then builds the new one on the UI thread through
        /// a synchronous Invoke. A fresh TrayNotificationService is created from the options, and
        /// the view model is wrapped in a UserControl whose Tag carries the options for the Loaded
        /// handler. A null view model shows nothing, but the previous notification has already been
        /// closed by then. A null options value falls back to default options. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        private void ShowNotification(INotificationAware notificationAware, TrayNotificationOptionsExtended options = null)
        {
            SafeCloseTrayNotification();

            Dispatcher.Invoke(() => 
            {
                try
                {
                    if (notificationAware is null) return;
                    if (options is null) options = new TrayNotificationOptionsExtended();
                    _trayNotificationService = new TrayNotificationService(options);
                    // Gives the view model a way to close itself and the options it was shown
                    // with.
                    notificationAware.CloseAction = SafeCloseTrayNotification;
                    notificationAware.TrayNotificationOptionsExtended = options;
                    var uc = new UserControl { Content = notificationAware, DataContext = notificationAware, Tag = options };
                    // The view model can ask at any time whether its hosting control is still
                    // visible.
                    notificationAware.IsVisibleFunc = () => uc.Visibility is Visibility.Visible;
                    uc.Loaded += NotificationUserControl_Loaded;
                    uc.Unloaded += NotificationUserControl_Unloaded;
                    // Only fixed dimensions are set here. Manual fixes both, Width sizes the width
                    // to content so only the height is fixed, Height does the reverse, and
                    // WidthAndHeight leaves both to content.
                    switch (options.SizeToContent)
                    {
                        case SizeToContent.Manual:
                            uc.Width = options.Width;
                            uc.Height = options.Height;
                            break;
                        case SizeToContent.Width:
                            uc.Height = options.Height;
                            break;
                        case SizeToContent.Height:
                            uc.Width = options.Width;
                            break;
                        case SizeToContent.WidthAndHeight:
                            break;
                    }

                    _trayNotificationService.ShowNotification(uc);
                }
                catch (Exception ex)
                {
                    AppLog.Error(_log, ex);
                }            
            });
        }
        /// <summary>
        /// For content-sized notifications, copies the measured size of the control onto its
        /// enclosing Canvas. It then sets the host window's SizeToContent and repositions the
        /// window using the taskbar offset. Movable notifications also get a WindowChrome.
        /// </summary>
        private void NotificationUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var uc = (UserControl)sender; 
            var options = (TrayNotificationOptionsExtended)uc.Tag;
            // Manual sizing already set explicit width and height in ShowNotification, so no
            // resizing is needed.
            if (options.SizeToContent is SizeToContent.Manual) return;
            var parentContainer = (Canvas)uc.VisualUpwardSearch<Canvas>();
            parentContainer.Width = uc.ActualWidth;
            parentContainer.Height = uc.ActualHeight;
            var wnd = (Window)uc.VisualUpwardSearch<Window>();
            wnd.SizeToContent = options.SizeToContent;
            wnd.SetWindowLocation(options.WindowTaskbarOffset);
            if (options.IsNotificationMovable)
            {                  
                WindowChrome.SetWindowChrome(wnd, new WindowChrome());
            }            
        }
        /// <summary>
        /// Detaches both handlers so the control holds no subscriptions back to App after it leaves
        /// the visual tree.
        /// </summary>
        private void NotificationUserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var uc = (UserControl)sender;
            uc.Unloaded -= NotificationUserControl_Unloaded;
            uc.Loaded -= NotificationUserControl_Loaded;
        }

        /// <summary>
        /// Runs synchronously on the dispatcher. It does nothing when no service has been created
        /// yet and ignores any exception from closing.
        /// </summary>
        private void SafeCloseTrayNotification()
        {
            Dispatcher.Invoke(() => { try { _trayNotificationService?.CloseCurrentNotification("", ""); } catch { } });
        }

        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private static bool IsElevatedProcess()
        {
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The order matters here. Command-line parsing and logger creation come first, then the
        /// IxleRel watcher, the shortcut hand-off and the single-instance check. Only after those
        /// does base startup run, followed by the pipe, the shutdown monitor and the main window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            var currProcess = Process.GetCurrentProcess();

            StringBuilder sbLog = new StringBuilder();
            // The shortcut switch is read before the logger exists. Its trace is therefore
            // collected in sbLog and written out later.
            shortcutThreatScan = CheckArgsForShortcutSwitch(sbLog, e.Args);
            if (shortcutThreatScan)
            {
                logModifier = "-shortcut";
            }

            // Must run before anything else logs through _log, because the logger is created
            // inside this call.
            GetLoggerSettings(e.Args);
            GetTestSettings(e.Args);

            var version = Assembly.GetExecutingAssembly().GetName().Version;

            AppLog.Info(_log, $"**************  EATray Initializing! Version:{version} PID:{currProcess.Id} ***************");
            try
            {
                StartTaskForCheckingIxleRelExistence();

                // A shortcut-launched instance first asks for a threat scan through ShortcutsMngr.
                // If that call returns true, this process exits with code 0. Otherwise it falls
                // through to the normal single-instance check.
                if (shortcutThreatScan)
                {
                    AppLog.Debug(_log, sbLog.ToString());
                    AppLog.Info(_log, "Shortcut triggered app instance was launched");
                    if (ShortcutsMngr.SendNotifyThreatScanRequest())
                    {
                        AppLog.Info(_log, "Shortcut triggered app instance is shutting down.");
                        System.Environment.Exit(0);
                    }
                }

                AppLog.Info(_log, $"Checking to see if another instance of [{currProcess.ProcessName}] process is already running in this session id:{currProcess.SessionId}.");
                // The count includes this process. A result above one therefore means another tray
                // already runs in the same Windows session, while trays in other sessions (for
                // example session 1 and session 2) are not counted.
                var count = Process.GetProcessesByName(currProcess.ProcessName)
                    .Where(p => p.SessionId == currProcess.SessionId)
                    .Count();

                if (count > 1)
                {
                    AppLog.Info(_log, $"Another instance of [{currProcess.ProcessName}] already exists for this user in this session id:{currProcess.SessionId}, shutting down");
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                // Any failure during these checks also ends the process with code 0 instead of
                // continuing without them.
                AppLog.Error(_log, $"Error checking to see if another instance of [{currProcess.ProcessName}] process is already running in this session id:{currProcess.SessionId}", ex);
                Environment.Exit(0);
            }

            AppLog.Info(_log, $"This is the ONLY instance of [{currProcess.ProcessName}] process running in this session id: {currProcess.SessionId}");

            // Base startup runs only once this process is known to be the sole tray in its
            // session.
            base.OnStartup(e);

            try
            {
                iconWrapper = new IconWrapper(iconViewModel);

                // Starts the engine pipe and routes each incoming message to
                // EngineMessageReceivedHandler. The shutdown monitor's callback queues
                // ExitApplication on the dispatcher instead of running it on the monitor's own
                // thread.
                TrayPipeConnector.StartConnector();
                TrayPipeConnector.Instance.EngineMessageReceived += EngineMessageReceivedHandler;
                ShutdownMonitor.StartMonitor(() => Dispatcher.BeginInvoke((Action)(ExitApplication)));

                // The main window's threat-scan request runs StartScan, and failures are logged so
                // they do not reach the dispatcher handler. Closing is hooked so the first close
                // only hides the window from the taskbar.
                MainWindow = new MainWindow();
                MainWindow.Closing += MainWindow_Closing;

                ((MainWindow) MainWindow).actionThreatScanRequested = delegate
                {
                    try
                    {
                        AppLog.Info(_log, "Requesting ThreatScan Start...");
                        StartScan();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error(_log, ex);
                    }
                };

                MainWindow.Show();

                // If the pipe drops during a scan, the scan is marked as failed.
                TrayPipeConnector.Instance.Disconnected += TrayPipeDisconnected;

                AppLog.Debug(_log, $"Application SessionId: {currProcess.SessionId}");

                SetTheme();
            }
            catch (Exception ex)
            {
                AppLog.Error(_log, ex.ToString());
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Queues the message onto the dispatcher with BeginInvoke, so the Tray processes it on the
        /// UI thread with a new EnvelopeParser each time. The catch only covers queueing, not the
        /// Tray's handling.
        /// </summary>
        private void EngineMessageReceivedHandler(object sender, string message)
        {
            try
            {
                Dispatcher.BeginInvoke((Action) delegate { Tray.EngineMessageReceivedHandler(message, new EnvelopeParser()); });
            }
            catch (Exception ex)
            {
                AppLog.Error(_log, "Error in EngineMessageReceivedHandler", ex);
            }
        }

        /// <summary>
        /// Only a scan in progress is affected. It is completed with ScanStatus.Error and the
        /// scanner state is reset to None. Otherwise the loss is just logged.
        /// </summary>
        private void TrayPipeDisconnected()
        {
            AppLog.Info(_log, "Communication Lost. EAEngine Named Pipe server is unavailable. The service may be restarting or is not running.");

            if (Tray?.IsScanInProgress ?? false)
            {
                Tray.CompleteScan(ScanStatus.Error, 0, false);
                ResetCompletely();
            }
        }

        /// <summary>
        /// Defaults are Information level, 5 rolled files and 5MB, which is 5 × 1024 × 1024 =
        /// 5242880 bytes. Each decision is collected in sb and logged in one entry once the logger
        /// exists.
        /// </summary>
        private void GetLoggerSettings(string[] args)
        {
            var sb = new StringBuilder();

            var logLevel = LogEventLevel.Information;
            var logFileRollbackCount = 5;
            var logMaxFileSize = "5MB";
            var maxLogFileSizeBytes = 5242880;
            if (args.Length != 0) //are there any command line args?
            {
                sb.AppendLine("Evaluating logger specific command line args");
                var cmdLine = new CmdLineParser(args);
                if (cmdLine.Exists("-loglevel")) //was a logging level supplied?
                {
                    var customLogLevel = cmdLine.GetArgValue("-loglevel");
                    sb.AppendLine($"\tLog level supplied: {customLogLevel}");
                    logLevel = LogConfiguration.GetLogEventLevelFromString(customLogLevel, sb);
                }
                else
                {
                    sb.AppendLine("\tLog level not supplied, using default");
                }

                sb.AppendLine($"\tLog level set to {logLevel}");

                if (cmdLine.Exists("-logMaxSizeRollbackups"))
                {
                    var fileRollbackCount = cmdLine.GetArgValue("-logMaxSizeRollbackups");
                    sb.AppendLine($"\tMax size roll backups supplied: {fileRollbackCount}");
                    // A value that is not an integer leaves the count at 5.
                    if (!int.TryParse(fileRollbackCount, out var result))
                    {
                        sb.AppendLine("\tSupplied value is not a valid integer, using default");
                    }
                    else
                    {
                        logFileRollbackCount = result;
                    }
                }
                else
                {
                    sb.AppendLine("\tMax size roll backups not supplied, using default");
                }

                sb.AppendLine($"\tMax size roll backups set to {logFileRollbackCount}");

                if (cmdLine.Exists("-logMaxFileSize")) //was a custom log file supplied?
                {
                    var customLogFileSize = cmdLine.GetArgValue("-logMaxFileSize");

                    sb.AppendLine($"\tMax size roll backups supplied: {customLogFileSize}");

                    // The last two characters are taken as units and the rest as the number. For
                    // example, "10MB" splits into "10" and "MB" and gives 10 × 1048576 = 10485760
                    // bytes, while "512kb" gives units "KB" and 524288 bytes. A value shorter than
                    // two characters leaves both parts empty, so the parse below fails and the
                    // defaults stay.
                    var hasUnits = customLogFileSize.Length >= 2;
                    var logFileSize = hasUnits ? customLogFileSize.Substring(0, customLogFileSize.Length - 2) : string.Empty;
                    //get the size
                    var logFileUnits = hasUnits ? customLogFileSize.Substring(customLogFileSize.Length - 2, 2).ToUpper() : string.Empty;
                    //get the units
                    if (int.TryParse(logFileSize, out var result))
                    {
                        switch (logFileUnits)
                        {
                            //set the size and let the user know if we couldn't parse the value
                            case "KB":
                            {
                                result *= (1024);
                                break;
                            }

                            case "MB":
                            {
                                result *= (1024 * 1024);
                                break;
                            }

                            case "GB":
                            {
                                result *= (1024 * 1024 * 1024);
                                break;
                            }

                            // Unknown units, as in "10XB", restore the 5242880-byte default and
                            // the "5MB" label.
                            default:
                            {
                                sb.AppendLine ("\tUnable to parse units from supplied value, using default");
                                result = maxLogFileSizeBytes;
                                logFileSize = logMaxFileSize;
                                logFileUnits = string.Empty;
                                break;
                            }
                        }

                        // The text form is only used in the log message. The byte count is what
                        // goes to the logger factory.
                        logMaxFileSize = logFileSize + logFileUnits;
                        maxLogFileSizeBytes = result;
                    }
                    else //couldn't parse the size
                    {
                        sb.AppendLine ("\tUnable to parse size from supplied value, using default");
                    }
                }

                sb.AppendLine($"\tMax log file size set to {logMaxFileSize}");
            }
            else //if there are no command line args, do nothing
            {
                sb.AppendLine ("No command line arguments supplied");
            }

            // The factory is kept on AppLog.LoggerFactory so other classes can create loggers from
            // it, and App's own logger is created from it here.
            var factory = AppLog.LoggerFactory = LogConfiguration.CreateLoggerFactory(logLevel, logFileRollbackCount, maxLogFileSizeBytes);
            _log = factory.CreateLogger<App>();
            AppLog.Info(_log, $"Command line args have been evaluated and logger has been initialized {sb}");
        }

        /// <summary>
        /// Applies "-remindMeTimeout", in minutes, to the Tray. A non-integer value is logged and
        /// ignored, and zero or negative values are ignored without a message. Tray is already
        /// assigned by the constructor when OnStartup calls this.
        /// </summary>
        private void GetTestSettings(string[] args)
        {
            if (args.Length != 0) //are there any command line args?
            {
                var cmdLine = new CmdLineParser(args);

                if (cmdLine.Exists("-remindMeTimeout")) //was remind me timeout  supplied?
                {
                    var timeout = 0;
                    var remindMeTimeout = cmdLine.GetArgValue("-remindMeTimeout");
                    AppLog.Info(_log, "remindMeTimeout parameter supplied: " + remindMeTimeout);
                    var result = int.TryParse(remindMeTimeout, out timeout);

                    if (!result)
                    {
                        AppLog.Error(_log, "Supplied remind me timeout is not a valid integer, using default");
                        return;
                    }

                    if (timeout > 0)
                    {
                        if(Tray != null)
                        {
                            Tray.SetRemindMeExpiration(timeout);
                            AppLog.Info(_log, $"Remind me timeout set to {timeout} minutes");
                        }
                        else
                        {
                            AppLog.Error(_log, "Not able to set command line supplied remind me timeout");
                        }                        
                    }
                }
            }
        }

        //Identify if the app instance was launched from the Shortcut
        //Argument Validation
        private bool CheckArgsForShortcutSwitch(StringBuilder sbLog, string[] args)
        {
            if (args.Length != 0) //are there any command line args?
            {
                sbLog.AppendLine("CLI CheckArgsForShortcutSwitch");
                var cmdLine = new CmdLineParser(args);
                if (cmdLine.Exists("-shortcut"))
                {
                    var shortcutSwitchValue = cmdLine.GetArgValue("-shortcut");
                    sbLog.AppendLine($"CLI -shortcut with value: {shortcutSwitchValue}");
                    // Comparison ignores case and surrounding spaces, so " ThreatScan " also
                    // matches. Any other value, or a missing value, returns false.
                    if (shortcutSwitchValue.Trim().ToLower() == "threatscan")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Closing the main window runs MainWindow_Closing first. Depending on ShowInTaskbar, that
        /// handler may already cancel the pipe and monitor and clean up. The steps here still run
        /// afterwards, and CleanupScanProgress tolerates a Tray that is already null.
        /// </summary>
        public void ExitApplication()
        {
            AppLog.Debug(_log, "ExitApplication");

            MainWindow?.Close();

            SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;

            ShutdownMonitor.Instance.Cancel();
            TrayPipeConnector.Instance.Cancel();

            CleanupScanProgress();

            iconWrapper.Dispose();
        }

        /// <summary>
        /// The first close while the window shows in the taskbar is cancelled and only removes it
        /// from the taskbar. A close with ShowInTaskbar already false stops the monitor and pipe,
        /// cleans up the scan state and disposes the tray icon.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            AppLog.Debug(_log, $@"MainWindow_Closing Sender=" + sender.GetType().FullName + ")");

            if ((MainWindow != null) && MainWindow.ShowInTaskbar)
            {
                MainWindow.ShowInTaskbar = false;
                e.Cancel = true;
            }
            else
            {
                ShutdownMonitor.Instance.Cancel();
                TrayPipeConnector.Instance.Cancel();

                CleanupScanProgress();

                iconWrapper.Dispose();
            }
        }

        /// <summary>
        /// Puts the scanner back to the idle state after a scan ended with an error.
        /// </summary>
        private void ResetCompletely()
        {
            scanStateViewModel.ScannerState = PluginState.None;
        }

        /// <summary>
        /// Closes any scan dialog, then disposes the Tray and clears it. Later calls here find
        /// nothing to dispose.
        /// </summary>
        private void CleanupScanProgress()
        {
            CloseScanDialog();

            if (Tray != null)
            {
                Tray.Dispose();
                Tray = null;
            }
        }

        private void ScanProgress_RemindNow(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action) ShowScanDialog);
        }

        /// <summary>
        /// Remembers the user job id that last opened the dialog, so repeated start requests for
        /// the same job do not reopen it. Starting from null, a call with null does nothing. A call
        /// with "A" shows the dialog and stores "A", a second "A" does nothing, and "B" shows it
        /// again. An empty id shows the dialog without being stored, so each empty-id request shows
        /// it.
        /// </summary>
        private string LastUserJobIdThatStartScanDialog { get; set; }
        private void StartScanDialog(string initiatingUserJobId)
        {
            if (LastUserJobIdThatStartScanDialog != initiatingUserJobId)
            {
                ShowScanDialog();
                if (!string.IsNullOrEmpty(initiatingUserJobId)) LastUserJobIdThatStartScanDialog = initiatingUserJobId;
            }
        }

        /// <summary>
        /// Creates the window only when none exists. Otherwise it activates the existing window and
        /// restores it from minimized, so at most one scan dialog is ever open.
        /// </summary>
        private void ShowScanDialog()
        {
            if (scanDialog is null)
            {
                scanDialog = new ScanProgressDialog(Tray);
                scanDialog.Loaded += ScanDialog_Loaded;
                scanDialog.Closed += ScanDialog_Closed;
                // Topmost brings the new window in front when it appears, and the Loaded handler
                // turns it off so the dialog does not stay above other windows.
                scanDialog.Topmost = true;
                scanDialog.Show();
            }
            else
            {
                scanDialog.Activate();

                if (scanDialog.WindowState == WindowState.Minimized)
                {
                    scanDialog.WindowState = WindowState.Normal;
                }
            }
        }

        private void ScanDialog_Loaded(object sender, RoutedEventArgs e)
        {
            scanDialog.Topmost = false;
        }

        /// <summary>
        /// Detaches the handlers and clears the field so the next ShowScanDialog creates a new
        /// window.
        /// </summary>
        private void ScanDialog_Closed(object sender, EventArgs e)
        {
            scanDialog.Loaded -= ScanDialog_Loaded;
            scanDialog.Closed -= ScanDialog_Closed;
            scanDialog = null;
        }

        private void CloseScanDialog()
        {
            if (IsScanDialogOpen)
            {
                // Closing raises Closed, which already clears the field. It is cleared here as
                // well.
                scanDialog.Close();
                scanDialog = null;
            }
        }

        private bool IsScanDialogOpen => scanDialog is not null;

        /// <summary>
        /// Resets the Tray's reminder and hides the scan dialog. The RemindNow event shows the
        /// dialog again later.
        /// </summary>
        private void RemindMeLater(TrayViewModel progress)
        {
            AppLog.Info(_log, "Remind Later button pressed for user initiated threat detected");
            progress.ResetReminder();
            CloseScanDialog();
        }

        /// <summary>
        /// Sends "command.tray.reboot" with the JSON body {"reboot":true} and a new user job id.
        /// Serialization and sending run on a background task, and send errors are only logged.
        /// </summary>
        private void RestartNow(TrayViewModel progress)
        {
            CloseScanDialog();
            var command = new CommandContext
            {
                Command = "command.tray.reboot",
                InitiatingUserSID = UserSid,
                UserJobId = Guid.NewGuid().ToString()
            };

            var rebootCommand = new
            {
                reboot = true
            };

            AppLog.Info(_log, "Restart Now clicked by " + command.InitiatingUserSID);

            Task.Factory.StartNew(() =>
            {
                try
                {
                    command.Data = JsonConvert.SerializeObject(rebootCommand);
                    TrayPipeConnector.Instance.Send(command);
                }
                catch (Exception e)
                {
                    AppLog.Error(_log, "Error restarting now", e);
                }
            });
        }

        /// <summary>
        /// Shows a modal confirmation owned by the scan dialog. ClickedCancel stays true while the
        /// prompt is open and is reset if the user declines. A null dialog result counts as
        /// declining.
        /// </summary>
        private void CancelScan(TrayViewModel progress)
        {
            Tray.ClickedCancel = true;

            productViewModel.Message = EATray.Properties.Resources.PROMPT_CANCEL_SCAN;
            confirmDialog = new ConfirmationDialog(productViewModel)
            {
                Owner = scanDialog
            };
            Tray.IsConfirmationDialogOpen = true;
            var cancelClicked = confirmDialog.ShowDialog() ?? false;
            Tray.IsConfirmationDialogOpen = false;

            // On confirmation, the dialog is closed before the cancel command is sent. The scan
            // itself ends only when the engine acts on the command.
            if (cancelClicked)
            {
                CloseScanDialog();
                CancelThreatScan();
            }
            else
            {
                Tray.ClickedCancel = false;
            }

            confirmDialog = null;
        }

        /// <summary>
        /// Sends a "command.cancel" whose body is a CancelCommand wrapping the Tray's
        /// InitiatingCommand, with a new UuId and user job id. With no initiating command it only
        /// logs a warning, and other exceptions are logged at debug level.
        /// </summary>
        private void CancelThreatScan()
        {
            try
            {
                AppLog.Info(_log, "CancelThreatScan");
                if (Tray?.InitiatingCommand != null)
                {
                    var command = new CommandContext
                    {
                        UuId = Guid.NewGuid().ToString(),
                        Command = "command.cancel",
                        InitiatingUserSID = UserSid,
                        UserJobId = Guid.NewGuid().ToString()
                    };

                    var cancel = new CancelCommand
                    {
                        CommandToCancel = Tray?.InitiatingCommand
                    };

                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            command.Data = JsonConvert.SerializeObject(cancel);
                            TrayPipeConnector.Instance.Send(command);
                        }
                        catch (Exception e)
                        {
                            AppLog.Error(_log, "Error cancelling threat scan", e);
                        }
                    });
                }
                else
                {
                    AppLog.Warn(_log, "Error cancelling threat scan as there is no current scan command object");
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug(_log, $@"CancelThreatScan: {ex}");
            }
        }

        /// <summary>
        /// Starts a scan only when none is running and no reboot is pending. In every other case it
        /// just brings up the progress dialog. StartThreatScan must run first, because it sets the
        /// InitiatingCommand whose UserJobId StartScanDialog uses.
        /// </summary>
        public void StartScan()
        {
            if (!Tray.IsScanInProgress && !Tray.RebootRequired)
            {
                StartThreatScan();
                Tray.StartThreatScan(UserSid);
                StartScanDialog(Tray.InitiatingCommand?.UserJobId);
            }
            else
            {
                ShowScanDialog();
            }
        }

        /// <summary>
        /// Shows the progress dialog only while a scan is running. Otherwise it does nothing.
        /// </summary>
        public void FocusScanProgress()
        {
            if (Tray.IsScanInProgress)
            {
                ShowScanDialog();
            }
        }

        /// <summary>
        /// Marks the Tray as Pending and stores the new "command.threat.scan" command on it. It
        /// then serializes a ScanCommand of type ThreatScan with Remove set into that command on a
        /// background task and sends it.
        /// </summary>
        private void StartThreatScan()
        {
            try
            {
                AppLog.Info(_log, "Starting a user initiated threat scan from the tray");

                Tray.Status = ScanStatus.Pending;

                var command = new CommandContext
                {
                    Command = "command.threat.scan",
                    InitiatingUserSID = UserSid,
                    UserJobId = Guid.NewGuid().ToString()
                };

                Tray.InitiatingCommand = command;

                var scanCmd = new ScanCommand();
                scanCmd.Settings.Type = ScanSettings.ScanType.ThreatScan;
                scanCmd.Settings.Remove = true;

                // The task reads Tray.InitiatingCommand when it runs, not the local command, so it
                // sends whatever command the Tray holds at that moment.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Tray.InitiatingCommand.Data = JsonConvert.SerializeObject(scanCmd);
                        TrayPipeConnector.Instance.Send(Tray.InitiatingCommand);
                    }
                    catch (Exception e)
                    {
                        AppLog.Error(_log, "Error starting threat scan", e);
                    }
                });
            }
            catch (Exception ex)
            {
                AppLog.Debug(_log, $@"StartThreatScan: {ex}");
            }
        }

        /// <summary>
        /// Asks the service control helper for elevation confirmation. Only if that returns true is
        /// a "command.service.stop" with no Data sent on a background task.
        /// </summary>
        public void StopService()
        {
            AppLog.Info(_log, "Initiating service stop from system tray context menu.");
            if (controlWinSvc.RequestElevationConfirmation())
            {
                var command = new CommandContext
                {
                    Command = "command.service.stop",
                    UuId = Guid.NewGuid().ToString(),
                    InitiatingUserSID = UserSid,
                    UserJobId = Guid.NewGuid().ToString()
                };

                Task.Factory.StartNew(() => {
                    try
                    {
                        TrayPipeConnector.Instance.Send(command);
                    }
                    catch (Exception e)
                    {
                        AppLog.Error(_log, "Error stopping Draberia service.", e);
                    }
                });
            }
        }

        /// <summary>
        /// Runs on the dispatcher. It deserializes a RebootPostponeCommand from the engine's JSON.
        /// If a reboot toast is open and still referenced, that toast is updated in place.
        /// Otherwise a new one is created with Postpone and Restart as its button callbacks and
        /// shown without auto-dismiss. Parse and display errors are logged at debug level only.
        /// </summary>
        private void ShowRebootToaster(string jsonMessage)
        {
            Dispatcher.BeginInvoke((Action) delegate
            {
                AppLog.Debug(_log, $@"ShowRebootToaster: " + jsonMessage);

                try
                {
                    var rebootPostponeCommand = JsonConvert.DeserializeObject<RebootPostponeCommand>(jsonMessage);
                    AppLog.Debug(_log, $@"DisplayRebootToastNotifcation: " + rebootPostponeCommand?.Message);

                    if (RebootNotificationViewModel.IsOpen && rebootNotification != null)
                    {
                        AppLog.Debug(_log, $@"DisplayRebootToastNotification: Updating current reboot notification");
                        rebootNotification.UpdateNotification(rebootPostponeCommand);
                    }
                    else
                    {
                        AppLog.Debug(_log, $@"DisplayRebootToastNotification: Creating a new reboot notification");
                        rebootNotification =
                            new RebootNotificationViewModel(rebootPostponeCommand, Postpone, Restart);
                        this.ShowNotification(rebootNotification, new TrayNotificationOptionsExtended { AutoDismiss = false });
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Debug(_log, $@"ShowRebootToaster: {ex}");
                }
            });
        }

        /// <summary>
        /// Marks the current reboot toast closable and closes it on the dispatcher. The finally
        /// block always clears the field, so the next reboot message creates a new toast.
        /// </summary>
        private void RebootPostponed()
        {
            Dispatcher.BeginInvoke((Action) delegate
            {
                try
                {
                    AppLog.Debug(_log, $@"RebootPostponed - Close Toast Notifier");

                    if (rebootNotification != null)
                    {
                        rebootNotification.CanClose = true;
                    }

                    if (rebootNotification?.CanClose ?? false)
                    {
                        AppLog.Debug(_log, $@"CloseToastNotifier");
                        rebootNotification?.Close();
                    }
                    else
                    {
                        AppLog.Warn(_log, "Cannot CloseToastNotifier!");
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Debug(_log, $@"CloseToastNotifier: {ex}");
                }
                finally
                {
                    rebootNotification = null;
                }
            });
        }

        //reusable logic
        private void InitializeRebootPostponeResponse(
            CommandContext command, 
            RebootPostponeResponse response, 
            RebootPostponeCommand initiatingCommand)
        {
            // Fills a reboot response from the engine's initiating command. A null command gives
            // Guid.Empty as CommandId and null initiating and schedule ids. Every response gets a
            // new user job id. The outer command is only given its name; Data is filled by the
            // caller. Null command or response arguments are skipped.
            var initiatingCommandId = Guid.Empty;
            if (initiatingCommand != null)
            {
                initiatingCommandId = initiatingCommand.CommandId;
            }

            if (response != null)
            {
                response.InitiatingUserSID = UserSid;
                response.CommandId = initiatingCommandId;
                response.InitiatingUuId = initiatingCommand?.InitiatingUuId;
                response.UserJobId = Guid.NewGuid().ToString();
                response.InitiatingScheduleId = initiatingCommand?.InitiatingScheduleId;
            }

            if (command != null)
            {
                command.Command = "command.tray.postponerebootresponse";
            }
        }

        /// <summary>
        /// Does nothing when the toast does not allow postponing. Otherwise it sends a postpone
        /// response with RebootNow false and a delay taken from the selected remind-me interval.
        /// </summary>
        private void Postpone(RebootNotificationViewModel notification)
        {
            try
            {
                var relaunchEnabled = notification.AllowPostponeReboot;

                if (relaunchEnabled)
                {
                    var command = new CommandContext();
                    var response = new RebootPostponeResponse();
                    InitializeRebootPostponeResponse(
                        command, 
                        response, 
                        notification.InitiatingCommand);

                    // The selected interval is sent unchanged as RebootDelay.
                    var index = notification.RemindMeSelectedInterval;

                    response.RebootNow = false;
                    response.RebootDelay = index;
                    response.RebootMessage = "Postpone";

                    AppLog.Info(_log, $@"Postpone clicked: {index} by {response.InitiatingUserSID}");

                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            command.Data = JsonConvert.SerializeObject(response);
                            TrayPipeConnector.Instance.Send(command);
                        }
                        catch (Exception e)
                        {
                            AppLog.Error(_log, "Error postponing", e);
                        }
                    });
                }
                else
                {
                    // The finally block below still closes the toast on this early return.
                    return;
                }
            }
            catch (Exception ex)
            {
                AppLog.Debug(_log, $@"Postpone: {ex}");
            }
            finally
            {
                // Every path closes the toast, including failures and a disallowed postpone.
                notification.Close();
            }
        }

        /// <summary>
        /// Sends the same kind of response as Postpone but with RebootNow true and a delay of 0.
        /// The toast is closed in every case.
        /// </summary>
        private void Restart(RebootNotificationViewModel notification)
        {
            try
            {
                var command = new CommandContext();

                var response = new RebootPostponeResponse();
                InitializeRebootPostponeResponse(command, response, notification.InitiatingCommand);

                response.RebootNow = true;
                response.RebootDelay = 0;
                response.RebootMessage = "Restart Now";

                AppLog.Info(_log, $@"Restart clicked by " + response.InitiatingUserSID);

                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        command.Data = JsonConvert.SerializeObject(response);

                        TrayPipeConnector.Instance.Send(command);
                    }
                    catch (Exception e)
                    {
                        AppLog.Error(_log, "Error restarting now", e);
                    }
                });
            }
            catch (Exception ex)
            {
                AppLog.Debug(_log, $@"Restart: {ex}");
            }
            finally
            {
                notification.Close();
            }
        }

        /// <summary>
        /// A background loop checks for an IxleRel process every 30 seconds while one exists. When
        /// none is found, including on the very first check, the continuation runs on the UI
        /// synchronization context and exits with code 0. The continuation runs however the loop
        /// task ends.
        /// </summary>
        private void StartTaskForCheckingIxleRelExistence()
        {
            var uiSyncContext = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Factory.StartNew(
                () =>
                {
                    var ixleRelProc = Process.GetProcessesByName(IxleRelProcessName).FirstOrDefault();
                    while (ixleRelProc != null)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(30));
                        ixleRelProc = Process.GetProcessesByName(IxleRelProcessName).FirstOrDefault();
                    }
                })
            .ContinueWith(t =>
            {
                AppLog.Info(_log, "IxleRel process not found. Endpoint Agent Tray will exit.");
                Environment.Exit(0);
            }, uiSyncContext);

        }

        /// <summary>
        /// Only General preference changes refresh the icon theme and the application theme.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category is UserPreferenceCategory.General)
            {
                iconViewModel.Theme = ThemeProvider.WindowsMode;
                SetTheme();
            }
        }

        private void SetTheme()
        {
            var mode = ThemeProvider.AppMode;
            // Swaps the theme by replacing the source of the first merged resource dictionary, so
            // that dictionary must be the theme. For example, an AppMode of Dark loads
            // Themes/DarkTheme.xaml.
            Current.Resources.MergedDictionaries[0].Source = new Uri($"pack://application:,,,/EATray;component/Themes/{mode}Theme.xaml", UriKind.Absolute);
        }

        /// <summary>
        /// Handles the UnobservedTaskException event of the TaskScheduler.
        /// Place for logging task exceptions that were never observed.
        /// If this happens, the application is terminated afterwards.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Threading.Tasks.UnobservedTaskExceptionEventArgs"/> instance containing the event data.</param>
        void TaskSchedulerUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                var errorBuilder = new StringBuilder();

                errorBuilder.AppendLine($"Message --- {e.Exception.Message}");
                errorBuilder.AppendLine($"Source --- {e.Exception.Source}");
                errorBuilder.AppendLine($"StackTrace --- {e.Exception.StackTrace}");
                errorBuilder.AppendLine($"TargetSite --- {e.Exception.TargetSite}");

                var tmp = _log;
                // Returning early when no logger exists still reaches Environment.Exit through the
                // finally block.
                if (tmp is null) return;
                AppLog.Error(tmp, errorBuilder.ToString());
            }
            finally
            {
                // Exit code -1 marks an abnormal end in all three handlers.
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Handles the UnhandledException event of the CurrentDomain control.
        /// Place for logging unhandled exceptions that were uncaught by prior
        /// exception filters.
        /// If this happens, the application is guaranteed to terminate afterwards.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="UnhandledExceptionEventArgs"/> instance containing the event data.</param>
        void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var expression = (Exception)e.ExceptionObject;
                var tmp = _log;
                // Without a logger nothing is recorded, but the finally block still ends the
                // process.
                if (tmp is null) return;
                tmp.LogError(expression, "Unhandled exception encountered. Exiting...");
            }
            finally
            {
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Handles the DispatcherUnhandledException event of the CurrentDispatcher control.
        /// Place for logging unhandled exceptions that were uncaught by prior exception
        /// filters. If <see cref="System.Windows.Threading.DispatcherUnhandledExceptionEventArgs.Handled"/>
        /// is set to true, termination of the application aborts.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Threading.DispatcherUnhandledExceptionEventArgs"/> instance containing the event data.</param>
        void CurrentDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                var errorBuilder = new StringBuilder();

                errorBuilder.AppendLine($"Message --- {e.Exception.Message}");
                errorBuilder.AppendLine($"Source --- {e.Exception.Source}");
                errorBuilder.AppendLine($"StackTrace --- {e.Exception.StackTrace}");
                errorBuilder.AppendLine($"TargetSite --- {e.Exception.TargetSite}");

                var tmp = _log;
                if (tmp is null) return;
                AppLog.Error(tmp, errorBuilder.ToString());
            }
            finally
            {
                // Handled is set before exiting, so WPF does not also treat the exception as
                // unhandled.
                e.Handled = true;
                Environment.Exit(-1);
            }
        }
    }
}
