/*
 * Tracks the state of a threat scan for a tray UI and turns messages from the engine into property
 * changes, dialogs and toasts. EngineMessageReceivedHandler parses each message into an envelope
 * and routes it by kind; payload messages are then dispatched through a dictionary keyed by
 * payload type, and each handler deserializes its own payload. Scan progress goes through Update,
 * which picks SetScanStart, BeginScan, UpdateInProgressScan or CompleteScan by comparing the
 * current Status with the incoming status, and uses _hideUI to keep scans without an initiating
 * user SID off screen. Three timers run alongside: a one-second counter for elapsed time, a
 * communication watchdog that forces an Error completion when progress stops, and a reboot
 * reminder that keeps raising RemindNow. Setters raise change notifications for every computed
 * property that reads them, so bindings stay in step.
 */
using EAEngine.Pipes;
using BribeTro;
using EAEngine.Policies;
using BribeTro.Payloads;
using Newtonsoft.Json;
using EATray.Components;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Timers;
using ICommand = System.Windows.Input.ICommand;
using System.Threading;
using EATray.Interfaces;
using EATray.Logging;
using EATray.Pipes;
using EATray.Utils;
using Timer = System.Timers.Timer;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using EATray.Data;
using EATray.Enums;
using EATray.ViewModels;

namespace EATray
{
    #nullable enable
    /// <summary>
    /// Owns three System.Timers.Timer instances and disposes them in Dispose. Their Elapsed
    /// handlers run on thread-pool threads, so property changes and RemindNow can be raised off the
    /// thread that created the object.
    /// </summary>
    public class TrayViewModel : NotifyPropertyChangedBase, IDisposable
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<TrayViewModel>();
        /// <summary>
        /// Copied from the progress payload by SetScanStart and BeginScan, and cleared at the end
        /// of every CompleteScan call.
        /// </summary>
        public CommandContext? InitiatingCommand { get; set; }

        /// <summary>
        /// Created lazily by StartReminderTimerIfNeeded using the RemindMeExpiration value current
        /// at that moment. A later SetRemindMeExpiration call does not change the interval of a
        /// timer that already exists.
        /// </summary>
        private Timer? _rebootRemindTimer;
        private double RemindMeExpiration { get; set; } = DefaultRemindExpiration;
        /// <summary>
        /// 60000 ms per minute times 60 gives 3,600,000 ms, which is one hour.
        /// </summary>
        private const double DefaultRemindExpiration = 60000d * 60; // default 60 minutes (unit is in ms)
        
        /// <summary>
        /// Watchdog for progress messages. UpdateInProgressScan creates or restarts it, and if it
        /// elapses the scan is completed as Error. It is null whenever no watchdog is running.
        /// </summary>
        private Timer? _communicationTimer;

        /// <summary>
        /// 300,000 ms is the first interval a new watchdog gets.
        /// </summary>
        private const double DefaultCommunicationExpiration = 300000; //5 minutes
        /// <summary>
        /// Once a Complete-phase update arrives, the running watchdog switches to 900,000 ms. It
        /// keeps that interval until StopCommunicationTimer drops it, and the next watchdog starts
        /// again at 5 minutes.
        /// </summary>
        private const double CleaningCommunicationExpiration = 900000; //15 minutes

        private Action<TrayViewModel>? _restartNowAction;
        private Action<TrayViewModel>? _remindLaterAction;
        private Action<TrayViewModel>? _pauseAction;
        private Action<TrayViewModel>? _cancelAction;
        
        /// <summary>
        /// Compared with CommandResultsPayload.Result in CommandResults to tell failed and
        /// succeeded commands apart.
        /// </summary>
        private const string commandFailure = "event.command.failure";
        private const string commandSuccess = "event.command.success";
        /// <summary>
        /// Used as a command name in the CommandResults switch, not as a result value.
        /// </summary>
        private const string commandAntiTamperPasswordUpdated = "event.command.anti_tamper_password_updated";

        /// <summary>
        /// Width budget, in characters, for FormattedCurrentScanObject. Longer paths are shortened
        /// by GetTrimmedPathOrText.
        /// </summary>
        private const int CharMaxWidth = 46;
        /// <summary>
        /// The C# literal is four characters, three dots and one backslash. Its length is
        /// subtracted from the width budget when a path is shortened.
        /// </summary>
        private const string ElipStr = "...\\";
                
        /// <summary>
        /// The last real-time event shown and when it was shown. ShowRtpEvent uses it to drop
        /// events that arrive within 2 seconds of a WebsiteBlocked event.
        /// </summary>
        private Tuple<RtpEventsNotificationViewModel, DateTime>? _lastRTP;        

        /// <summary>
        /// True while the current scan has no initiating user SID. Update then logs progress
        /// without touching scan state, and BeginScan is not entered. It is reset after the scan
        /// completes.
        /// </summary>
        private bool _hideUI = false;
        
        /// <summary>
        /// Receives the registration status from every RegistrationDetails payload.
        /// </summary>
        private IRegistrationContext _registrationContext;

        /// <summary>
        /// Routes one progress payload by comparing the current Status with the incoming status,
        /// and the order of the branches matters. For example, from a Clean state a Pending payload
        /// goes to SetScanStart, which sets Status to Pending for a user scan. The next InProgress
        /// payload goes to BeginScan, which sets InProgress. Later InProgress payloads, or payloads
        /// with no defined status, go to UpdateInProgressScan. A terminal payload goes to
        /// CompleteScan. For a hidden scan, InProgress payloads land in the third branch and are
        /// only logged.
        /// </summary>
        public void Update (ScanProgressPayload progress)
        {
            //first state update into in progress scan
            if (this.Status != ScanStatus.InProgress && progress.Status == ScanStatus.Pending)
            {
                AppLog.Info(log, $"Begin scan {progress}");
                this.SetScanStart(progress);
            }
            else if (!_hideUI && this.Status != ScanStatus.InProgress && progress.Status == ScanStatus.InProgress)
            {
                AppLog.Info(log, $"Begin scan {progress}");
                this.BeginScan(progress);                
            }
            else if ((_hideUI || this.Status == ScanStatus.InProgress) && (progress.IsStatusUndefined() || progress.Status == ScanStatus.InProgress))
            {
                // Heuristic and Complete updates are logged at Info. All other phases are logged
                // only at Debug.
                if (progress.Phase == ScanPhaseEnum.Heuristic || progress.Phase == ScanPhaseEnum.Complete)
                {
                    AppLog.Info(log, $"Update {progress}");
                }
                else
                {
                    AppLog.Debug(log, $"Update {progress}");
                }
                // Hidden scans never reach UpdateInProgressScan, so the communication watchdog is
                // never armed for them.
                if (!_hideUI)
                {
                    this.UpdateInProgressScan(progress.Phase,
                        progress.ItemsScanned,
                        progress.NumberThreatsFound,
                        progress.CurrentScanObject);
                }
            }
            else if (progress.IsComplete())
            {
                AppLog.Info(log, $"Update {progress}");                
                // CompleteScan itself ignores scans with no initiating SID and scans whose status
                // is already terminal.
                this.CompleteScan(progress.Status,
                   progress.NumberThreatsFound,
                   progress.RebootRequired);
                // Clears the hidden flag so the next scan's start payload decides it again.
                _hideUI = false;
            }
        }
        /// <summary>
        /// Ticks every 1000 ms, and each tick adds one to TimeElapsed, so TimeElapsed counts
        /// seconds. BeginScan starts it and CompleteScan stops it.
        /// </summary>
        private Timer _timeElapsedTimer = new Timer(1000);

        /// <summary>
        /// Guards creation, restart, stopping and disposal of _communicationTimer. The watchdog's
        /// own Elapsed handler runs on a pool thread and calls StopCommunicationTimer, which can
        /// overlap with progress updates arriving on another thread.
        /// </summary>
        private object thisLock = new object();

        /// <summary>
        /// Filled once by AddSubscriptionsHandles. Dictionary.Add throws on a duplicate key, so
        /// each payload type can have only one handler.
        /// </summary>
        private readonly Dictionary<Type, Action<string>> _subscriptionsHandles =
            new Dictionary<Type, Action<string>>();

        /// <summary>
        /// Registers the payload handlers first, then wraps each non-null action in a RelayCommand
        /// that passes this instance back. A command whose action is null stays null.
        /// </summary>
        public TrayViewModel(Action<TrayViewModel> remindMeLaterAction, 
            Action<TrayViewModel> restartNowAction,
            Action<TrayViewModel> cancelAction,
            IRegistrationContext regCtx)
        {
            AddSubscriptionsHandles();

            _restartNowAction = restartNowAction;
            _remindLaterAction = remindMeLaterAction;
            _cancelAction = cancelAction;
            _pauseAction = null;
            _registrationContext = regCtx;

            if (_remindLaterAction != null)
            {
                RemindLaterCommand = new RelayCommand((x) =>
                {
                    _remindLaterAction(this);
                });
            }

            if (_restartNowAction != null)
            {
                RestartNowCommand = new RelayCommand((x) =>
                {
                    _restartNowAction(this);
                });
            }
            if( _cancelAction != null)
            {
                CancelCommand = new RelayCommand((x) => { _cancelAction(this); }, null);
            }
            if( _pauseAction != null)
            {
                PauseCommand = new RelayCommand((x) => { _pauseAction(this); }, null);
            }

            // The elapsed counter is wired here but does not run until BeginScan starts it.
            _timeElapsedTimer.Elapsed += new ElapsedEventHandler(_timeElapsedTimer_Elapsed);
        }

        /// <summary>
        /// Converts minutes to milliseconds; for example, 5 becomes 300,000 ms. It only affects a
        /// reminder timer created after this call.
        /// </summary>
        public void SetRemindMeExpiration(int minutesToRemind)
        {
            RemindMeExpiration = 60000 * minutesToRemind; //unit is in ms
        }

        public ICanControlWinSvc? WinSvcControl { get; set; }

        private bool _rebootRequired;
        /// <summary>
        /// The setter raises IsRebootNotRequired along with RebootRequired, because that property
        /// is its negation.
        /// </summary>
        public bool RebootRequired
        {
            get
            {
                return _rebootRequired;
            }
            set
            {
                //only assign when something changed
                if (_rebootRequired != value)
                {
                    _rebootRequired = value;
                    this.FirePropertyChanged(nameof(RebootRequired));
                    this.FirePropertyChanged(nameof(IsRebootNotRequired));
                }
            }
        }

        public bool IsRebootNotRequired => !RebootRequired;

        /// <summary>
        /// Set by ResetReminder and read by StatusText to pick the threat-detected text. Setting it
        /// raises no change notification.
        /// </summary>
        private bool RebootReminder { get; set; }

        public ICommand? RestartNowCommand { get; set; }
        public ICommand? RemindLaterCommand { get; set; }
        public ICommand? PauseCommand { get; set; }
        public ICommand? CancelCommand { get; set; }

        /// <summary>
        /// Receives the toast content and optional options. Real-time and device-control events
        /// pass null options, and registration failures pass options with AutoDismiss turned off.
        /// </summary>
        public Action<INotificationAware, TrayNotificationOptionsExtended>? ToastNotifierAction { get; set; }

        public event EventHandler? RemindNow;

        /// <summary>
        /// Called from the reminder timer's Elapsed handler, so subscribers run on a thread-pool
        /// thread.
        /// </summary>
        protected virtual void OnRemindNow(EventArgs e)
        {
            if (RemindNow != null)
                RemindNow(this, e);
        }

        /// <summary>
        /// Stopping and starting the running timer restarts its countdown from the full interval.
        /// If the timer is missing or stopped, only the flag changes.
        /// </summary>
        public void ResetReminder()
        {
            RebootReminder = true;            

            if (_rebootRemindTimer != null && _rebootRemindTimer.Enabled)
            {
                _rebootRemindTimer.Stop();
                _rebootRemindTimer.Start();
            }
        }

        /// <summary>
        /// Starts the reminder only while a reboot is required. The timer repeats because AutoReset
        /// defaults to true, so RemindNow fires every interval until a later call finds no reboot
        /// required and stops it. Called from OnClosed and at the end of CompleteScan.
        /// </summary>
        private void StartReminderTimerIfNeeded()
        {
            if (RebootRequired)
            {
                if (_rebootRemindTimer == null)
                {
                    _rebootRemindTimer = new Timer(RemindMeExpiration);
                    _rebootRemindTimer.Elapsed += new ElapsedEventHandler(_rebootRemindTimer_Elapsed);
                }
                if (_rebootRemindTimer != null && _rebootRemindTimer.Enabled == false)
                {
                    _rebootRemindTimer.Start();
                }
            }
            else
            {
                if (_rebootRemindTimer != null)
                {
                    _rebootRemindTimer.Stop();
                }
            }

        }

        /// <summary>
        /// Has the event-handler signature so it can be attached directly to a Closed event. It
        /// re-arms the reminder if a reboot is still pending.
        /// </summary>
        public void OnClosed(object sender, EventArgs e)
        {
            StartReminderTimerIfNeeded();
        }

        private void _rebootRemindTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            OnRemindNow(new EventArgs());
        }
        
        /// <summary>
        /// Pending counts as in progress. This stops StartThreatScan from overwriting the SID of a
        /// scan that is only queued.
        /// </summary>
        public bool IsScanInProgress => this.Status == ScanStatus.InProgress || this.Status == ScanStatus.Pending;

        /// <summary>
        /// The four terminal statuses. CompleteScan checks this so that only the first completion
        /// of a scan changes its state.
        /// </summary>
        public bool IsComplete => this.Status == ScanStatus.Clean ||
                                  this.Status == ScanStatus.ThreatDetected ||
                                  this.Status == ScanStatus.Error ||
                                  this.Status == ScanStatus.Cancelled;

        public bool IsCancelled => this.Status == ScanStatus.Cancelled;

        private string _initiatingUserSID = string.Empty;
        /// <summary>
        /// The private setter also raises the three properties that read the SID, so bindings on
        /// ownership and cancel state refresh together.
        /// </summary>
        public string InitiatingUserSID
        {
            get
            {
                return _initiatingUserSID;
            }
            private set
            {
                if (_initiatingUserSID != value)
                {
                    _initiatingUserSID = value;
                    this.FirePropertyChanged(nameof(InitiatingUserSID));
                    this.FirePropertyChanged(nameof(IsUserInitiated));
                    this.FirePropertyChanged(nameof(IsCurrentUserResponsibleForScan));
                    this.FirePropertyChanged(nameof(CancelEnabled));
                }
            }
        }

        /// <summary>
        /// Compares the SID of the process identity with the SID that started the scan. An empty
        /// stored SID never equals an account SID, so scans without a user are never owned by the
        /// current user.
        /// </summary>
        public bool IsCurrentUserResponsibleForScan => WindowsIdentity.GetCurrent().User.Value == this.InitiatingUserSID;

        public bool IsUserInitiated => !string.IsNullOrWhiteSpace(this.InitiatingUserSID);

        public bool IsUserInitiatedScanInProgress => this.IsScanInProgress && this.IsUserInitiated;

        private bool _clickedCancel = false;
        public bool ClickedCancel
        {
            get
            {
                return _clickedCancel;
            }
            set
            {
                if (_clickedCancel != value)
                {
                    _clickedCancel = value;
                    this.FirePropertyChanged(nameof(ClickedCancel));
                    this.FirePropertyChanged(nameof(CancelEnabled));
                }
            }
        }

        /// <summary>
        /// Cancel is offered only when the user has not clicked cancel yet, this user started the
        /// scan, and the scan is not in its Complete phase. The setters of ClickedCancel,
        /// InitiatingUserSID and ScanPhase each raise this property.
        /// </summary>
        public bool CancelEnabled => !this.ClickedCancel && this.IsCurrentUserResponsibleForScan && this.ScanPhase != ScanPhaseEnum.Complete;

        void _timeElapsedTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {

            // One tick adds one second. Ticks come from a pool thread, so TimeElapsed
            // notifications can be raised off the UI thread.
            TimeElapsed = TimeElapsed + 1;
        }

        private void StartTimeElapsedTimer()
        {
            _timeElapsedTimer.Start();
        }

        private void StopTimeElapsedTimer()
        {
            _timeElapsedTimer.Stop();
        }

        /// <summary>
        /// Called for a locally requested scan. It clears any earlier cancel click, then refuses to
        /// do anything else while a reboot is required. If a scan is already pending or running,
        /// its SID and status are kept and only the screen is switched.
        /// </summary>
        public void StartThreatScan(string? initiatingUserSID)
        {
            AppLog.Info(log, $"StartThreatScan {(string.IsNullOrEmpty(initiatingUserSID) ? "Schedule or console" : initiatingUserSID)}");
                        
            ClickedCancel = false;
            
            // Do NOT allow starting a scan with a reboot required.
            if (!RebootRequired)
            {

                if (!IsScanInProgress)
                {
                    // Setting Pending right away makes IsScanInProgress true before the engine's
                    // first progress payload arrives.
                    InitiatingUserSID = initiatingUserSID;
                    // Note: the Engine agent might be ahead of us with respect to processing
                    // so we'll forcefully set this scan to in progress.
                    Status = ScanStatus.Pending;
                }

                ChangeScreen(CurrentScanProgressScreenEnum.InProgress);
            }

        }

        /// <summary>
        /// Resets all counters for a new user scan. TimeElapsed is zeroed here so that BeginScan
        /// can then add the seconds already spent since the engine's start time.
        /// </summary>
        public void Initialize()
        {
            Status = ScanStatus.Pending;
            ScanPhase = ScanPhaseEnum.Unknown;
            NumberOfItemsScanned = 0;
            ThreatsIdentified = 0;
            TimeElapsed = 0;            
        }

        /// <summary>
        /// Handles the first Pending payload. _hideUI is decided here from the SID, and only scans
        /// with a user SID reset their counters and switch to the in-progress screen. A null
        /// payload gives a null SID and so a hidden scan.
        /// </summary>
        public void SetScanStart(ScanProgressPayload? progress)
        {
            string? id = progress?.InitiatingUserSID;
            //only if user level scan will we see the UI
            _hideUI = string.IsNullOrEmpty(progress?.InitiatingUserSID);
            AppLog.Info(log, $"SetScanStart {(string.IsNullOrEmpty(id) ? "Schedule or console" : id)}");
            InitiatingUserSID = id;
            InitiatingCommand = progress?.InitiatingCommand;

            if (!string.IsNullOrWhiteSpace(id))
            {
                Initialize();
                ChangeScreen(CurrentScanProgressScreenEnum.InProgress);
            }

        }

        /// <summary>
        /// Handles the first InProgress payload. Its phase defaults to CheckForUpdates when the
        /// payload is null or has no phase. For user scans it resets counters, catches up the
        /// elapsed time from the payload's start time, and starts the one-second counter.
        /// </summary>
        public void BeginScan(ScanProgressPayload? progress)
        {

            string? id = progress?.InitiatingUserSID;
            //only if user level scan will we see the UI
            _hideUI = string.IsNullOrEmpty(progress?.InitiatingUserSID);
            string? startTime = progress?.StartTime;
            ScanPhaseEnum phase = progress?.Phase ?? ScanPhaseEnum.CheckForUpdates;
            AppLog.Debug(log, $"BeginScan {(string.IsNullOrEmpty(id) ? "Schedule or console" : id)} - {startTime}");
            if (!string.IsNullOrWhiteSpace(id))
            {
                Initialize();
                ChangeScreen(CurrentScanProgressScreenEnum.InProgress);
            }
            try
            {
                // Parses the round-trip ("o") format. A null or malformed start time throws, which
                // is logged, and TimeElapsed keeps its reset value.
                DateTime startTimeDate = DateTime.ParseExact(startTime, "o", CultureInfo.InvariantCulture);
                TimeSpan spanSinceStart = DateTime.Now - startTimeDate;
                // Seconds since the start are added to the counter. For example, a scan that
                // started 90.5 seconds ago adds 91, because midpoints round away from zero.
                this.TimeElapsed += (int)Math.Round(spanSinceStart.TotalSeconds, MidpointRounding.AwayFromZero);
            }
            catch (Exception e)
            {
                AppLog.Error(log, "Unable to update scanning time elapsed", e);
            }
            this.ScanPhase = phase;
            this.InitiatingUserSID = id;
            InitiatingCommand = progress?.InitiatingCommand;

            // A cancel that was already recorded leaves the status at Cancelled and the counter
            // stopped.
            if (!string.IsNullOrWhiteSpace(id) && !IsCancelled)
            {
                this.Status = ScanStatus.InProgress;
                this.StartTimeElapsedTimer();
                ChangeScreen(CurrentScanProgressScreenEnum.InProgress);
            }
        }

        /// <summary>
        /// The first call creates the watchdog and starts it at 5 minutes. Each later call stops
        /// and restarts it, which resets the countdown, so the watchdog fires only when no update
        /// arrives for a whole interval. Once a Complete-phase update is seen, the interval becomes
        /// 15 minutes.
        /// </summary>
        private void ResetCommunicationTimer(ScanPhaseEnum phase)
        {
            lock (thisLock)
            {
                if (_communicationTimer == null)
                {
                    _communicationTimer = new Timer(DefaultCommunicationExpiration);
                    _communicationTimer.Elapsed += new ElapsedEventHandler(_communicationTimer_Elapsed);
                    _communicationTimer.Start();
                }
                else
                {
                    _communicationTimer.Stop();
                    if (phase == ScanPhaseEnum.Complete)
                    {
                        _communicationTimer.Interval = CleaningCommunicationExpiration;
                    }
                    _communicationTimer.Start();
                }
            }
        }

        /// <summary>
        /// Stops and drops the watchdog first, because AutoReset would otherwise fire it again. It
        /// then ends the scan as Error with no threats and no reboot.
        /// </summary>
        private void _communicationTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            AppLog.Warn(log, "Scanning communication timed out");
            
            this.StopCommunicationTimer();
            this.CompleteScan(ScanStatus.Error, 0, false);
        }

        /// <summary>
        /// Unhooks, disposes and nulls the watchdog under the lock, so the next
        /// ResetCommunicationTimer builds a fresh timer at the 5-minute interval. Removing a new
        /// delegate instance works because delegates compare equal by target and method.
        /// </summary>
        private void StopCommunicationTimer()
        {
            lock (thisLock)
            {
                if (_communicationTimer != null)
                {
                    _communicationTimer.Stop();
                    _communicationTimer.Elapsed -= new ElapsedEventHandler(_communicationTimer_Elapsed);
                    _communicationTimer.Dispose();
                    _communicationTimer = null;
                }
            }
        }

        
        /// <summary>
        /// Arms or re-arms the watchdog on every update except those in the CheckForUpdates phase,
        /// which stop it. ScanPhase is set before CurrentScanObject because the CurrentScanObject
        /// getter depends on the phase.
        /// </summary>
        public void UpdateInProgressScan(
            ScanPhaseEnum phase,
            uint itemsScanned,
            int threatsIdentified,
            string currentScanObject)
        {
            AppLog.Debug(log, $"UpdateInProgressScan {phase} - scanned: {itemsScanned} - threats: {threatsIdentified}");
            if (phase == ScanPhaseEnum.CheckForUpdates)
            {
                StopCommunicationTimer();
            }
            else
            {
                ResetCommunicationTimer(phase);
            }
            this.ScanPhase = phase;
            this.NumberOfItemsScanned = itemsScanned;
            this.ThreatsIdentified = threatsIdentified;
            this.CurrentScanObject = currentScanObject;
        }

        /// <summary>
        /// Acts only on user scans that are not already terminal, so repeated completion messages
        /// and scans without a user change no scan state. For example, ThreatDetected with 3
        /// threats and a reboot required stops both timers, shows the Complete screen, and starts
        /// the reboot reminder. A Cancelled status keeps the current screen.
        /// </summary>
        public void CompleteScan(
            ScanStatus scanStatus,
            int numberOfThreatsFound,
            bool rebootRequired)
        {
            AppLog.Info(log, $"CompleteScan {scanStatus} - threats: {numberOfThreatsFound} - reboot required: {rebootRequired}");
            if (!string.IsNullOrWhiteSpace(this.InitiatingUserSID) && !IsComplete)
            {
                StopCommunicationTimer();
                this.StopTimeElapsedTimer();

                this.Status = scanStatus;
                this.ThreatsIdentified = numberOfThreatsFound;

                this.RebootRequired = rebootRequired;
                if (scanStatus != ScanStatus.Cancelled)
                {
                    AppLog.Debug(log, "User initiated scan complete.");
                    ChangeScreen(CurrentScanProgressScreenEnum.Complete);
                }

                this.StartReminderTimerIfNeeded();
            }
            // These two resets run on every call, including calls for scans that were ignored
            // above.
            ClickedCancel = false;
            InitiatingCommand = null;
        }

        /// <summary>
        /// Public entry point for the private CurrentScreen setter.
        /// </summary>
        public void ChangeScreen(CurrentScanProgressScreenEnum newScreen)
        {
            CurrentScreen = newScreen;
        }

        #region State

        CurrentScanProgressScreenEnum currentScreen;
        /// <summary>
        /// ThreatsIdentifiedText is raised here too, because its no-threats text depends on the
        /// Complete screen.
        /// </summary>
        public CurrentScanProgressScreenEnum CurrentScreen
        {
            get => currentScreen;
            private set
            {
                if (value == currentScreen) return;
                currentScreen = value;
                this.FirePropertyChanged("CurrentScreen");
                this.FirePropertyChanged(nameof(IsCurrentScreenComplete));
                this.FirePropertyChanged(nameof(IsScanInProgress));
                this.FirePropertyChanged(nameof(this.HasThreatsIdentified));
                this.FirePropertyChanged(nameof(ThreatsIdentifiedText));
            }
        }

        public bool IsNotScanPendingState => this.Status != ScanStatus.Pending;

        #endregion

        #region Scan Complete Screen

        /// <summary>
        /// Raises every property derived from Status, including IsScanInProgress, which also treats
        /// Pending as in progress.
        /// </summary>
        public ScanStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                if (_status != value)
                {
                    this._status = value;
                    this.FirePropertyChanged(nameof(Status));
                    this.FirePropertyChanged(nameof(StatusText));
                    this.FirePropertyChanged(nameof(Message));
                    this.FirePropertyChanged(nameof(IsNotScanPendingState));
                    this.FirePropertyChanged(nameof(IsScanInProgress));
                }
            }
        }
        private ScanStatus _status;

        /// <summary>
        /// Cancelled and any status not listed fall to the default and show empty text. The
        /// threat-detected text switches once ResetReminder has set RebootReminder.
        /// </summary>
        public string StatusText
        {
            get
            {
                switch (this.Status)
                {
                    case ScanStatus.Pending:
                        return Properties.Resources.SCAN_PENDING;
                    case ScanStatus.InProgress:
                        return Properties.Resources.SCAN_IN_PROGRESS;
                    case ScanStatus.Clean:
                        return Properties.Resources.SCAN_CLEAN;
                    case ScanStatus.ThreatDetected:
                        return RebootReminder ? Properties.Resources.SCAN_THREATSFOUND : Properties.Resources.SCAN_THREATDETECTED;
                    case ScanStatus.Error:
                        return Properties.Resources.SCAN_ERROR;
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Only threat-detected and error statuses produce a message. Threat-detected shows a
        /// reboot message or an admin-notified message depending on RebootRequired.
        /// </summary>
        public string Message
        {
            get
            {
                switch (this.Status)
                {
                    case ScanStatus.ThreatDetected:
                        return this.RebootRequired ? Properties.Resources.MESSAGE_REBOOT_REQUIRED : Properties.Resources.MESSAGE_ADMIN_NOTIFIED;
                    case ScanStatus.Error:
                        return Properties.Resources.MESSAGE_ERROR;
                    default:
                        return string.Empty;
                }
            }
        }

        #endregion

        #region Scan In Progress Screen

        ScanPhaseEnum _scanPhase;

        /// <summary>
        /// Changing the phase raises FormattedCurrentScanObject and CancelEnabled, because both
        /// read the phase.
        /// </summary>
        public ScanPhaseEnum ScanPhase
        {
            get
            {
                return this._scanPhase;
            }
            set
            {
                if (this._scanPhase != value)
                {
                    _scanPhase = value;
                    this.FirePropertyChanged(nameof(ScanPhase));
                    this.FirePropertyChanged(nameof(this.FormattedCurrentScanObject));
                    this.FirePropertyChanged(nameof(CancelEnabled));
                    this.FirePropertyChanged(nameof(DisplayNewUI));
                    this.FirePropertyChanged(nameof(IsScanInProgress));
                }
            }
        }

        /// <summary>
        /// True once any real phase has been reported. Initialize sets the phase back to Unknown,
        /// which makes this false.
        /// </summary>
        public bool DisplayNewUI => ScanPhase != ScanPhaseEnum.Unknown;
        
        private string _currentScanObject = string.Empty;
        
        /// <summary>
        /// The getter lets the phase override the stored path. Phases with no object show empty
        /// text, Heuristic and Complete show fixed resource text, and any other phase shows the
        /// last path set. The setter always stores the value, even when the getter will not show
        /// it.
        /// </summary>
        public string CurrentScanObject
        {
            get
            {
                switch (this.ScanPhase)
                {
                    case ScanPhaseEnum.Unknown:                        
                    case ScanPhaseEnum.CheckForUpdates:
                    case ScanPhaseEnum.PreScanOps:
                    case ScanPhaseEnum.RootKits:
                    case ScanPhaseEnum.Custom:
                        return string.Empty;

                    case ScanPhaseEnum.Heuristic:
                        return Properties.Resources.SCAN_HEURISTICS_ANALYSIS;

                    case ScanPhaseEnum.Complete:
                        return Properties.Resources.SCAN_COMPLETE;
                    default:
                        return _currentScanObject;
                }
            }
            set
            {
                if (_currentScanObject != value)
                {
                    _currentScanObject = value;
                    this.FirePropertyChanged(nameof(CurrentScanObject));
                    this.FirePropertyChanged(nameof(FormattedCurrentScanObject));                    
                    this.FirePropertyChanged(nameof(IsScanInProgress));                    
                }
            }
        }

        //here we depend on the display logic to treat an empty string as we end up with window\file...
        //because HasPath(whatever) will be true in that scenario
        //eg \filename.txt 
        public string FormattedCurrentScanObject
        {
            get
            {
                return GetTrimmedPathOrText(this.CurrentScanObject, CharMaxWidth);
            }
        }

        /// <summary>
        /// Raised from the CurrentScreen setter, since it only reads the screen.
        /// </summary>
        public bool IsCurrentScreenComplete
        {
            get
            {
                return this.CurrentScreen == CurrentScanProgressScreenEnum.Complete;
            }
        }

        /// <summary>
        /// Path.GetDirectoryName returns an empty string for a bare file name and null for a root
        /// or null input, so only text with a real directory part counts as a path. For example,
        /// "C:\dir\a.txt" gives "C:\dir" and returns true, and "a.txt" gives "" and returns false.
        /// Any exception from parsing is logged and treated as no path.
        /// </summary>
        private bool HasPath(string pathOrText)
        {
            //first just be sure we have something. Currently, if there is no string, then we 
            //operate like we did before this function went on the scene
            bool hasPath = false;
            if (string.IsNullOrWhiteSpace(pathOrText)) { return false; }
            else
            {
                try
                {
                    string? extractedDir = System.IO.Path.GetDirectoryName(pathOrText);
                    if (extractedDir != null) { hasPath = extractedDir.Length > 0; }
                }
                catch (Exception e)
                {
                    AppLog.Info(log, $"Caught an expected {e.GetType()}");
                }
            }
            return hasPath;
        }

        /// <summary>
        /// Text that is not a path, or that already fits, is returned unchanged. Otherwise the
        /// directory is cut and joined to the file name with the ellipsis string. For example, with
        /// 46 characters and an 11-character file name, charLimit is 46 - 4 - 11 = 31, so 30
        /// directory characters, 4 ellipsis characters and the name give 45 characters. A file name
        /// of 42 or more characters leaves no room, and the name alone is returned even when it is
        /// wider than the budget.
        /// </summary>
        private string GetTrimmedPathOrText(string pathOrText, int maxCharWidth)
        {
            string result;
            // be sure it is long first
            if (!HasPath(pathOrText) || pathOrText.Length <= maxCharWidth)
            {
                result = pathOrText;
            }
            else
            {
                string act = System.IO.Path.GetDirectoryName(pathOrText);
                string fil = System.IO.Path.GetFileName(pathOrText);
                // NOTE! This might change depending on the layout, so just change this to update it
                int unavailable = ElipStr.Length;

                // the actual new space we have left on the screen
                int charLimit = maxCharWidth - unavailable - fil.Length;

                // fail into the file name if the math about doesnt add up, we are actually wider than the file...
                if (charLimit > 0)
                {
                    if (act != null)
                    {
                        // Keeps charLimit - 1 characters, so a trimmed result is always one
                        // character under the budget.
                        act = act.Substring(0, charLimit - 1);
                    }
                    result = act + ElipStr + fil;
                }
                else
                {
                    result = fil;
                }
            }
            return result;
        }

        public uint NumberOfItemsScanned
        {
            get
            {
                return _numberOfItemsScanned;
            }
            set
            {
                if (_numberOfItemsScanned != value)
                {
                    _numberOfItemsScanned = value;
                    this.FirePropertyChanged(nameof(NumberOfItemsScanned));
                }
            }
        }
        uint _numberOfItemsScanned;

        /// <summary>
        /// Whole seconds since the scan began. It is raised together with its formatted form.
        /// </summary>
        public int TimeElapsed
        {
            get
            {
                return _timeElapsed;
            }
            set
            {
                if (this._timeElapsed != value)
                {
                    _timeElapsed = value;
                    this.FirePropertyChanged(nameof(TimeElapsed));
                    this.FirePropertyChanged(nameof(TimeElapsedFormatted));
                }
            }
        }
        int _timeElapsed;

        public string TimeElapsedFormatted
        {
            get
            {
                // Formats hours, minutes and seconds of the TimeSpan; for example, 3725 seconds
                // becomes 01:02:05. The days component is not part of the format, so hours restart
                // from 00 after 24 hours.
                return TimeSpan.FromSeconds(this.TimeElapsed).ToString(@"hh\:mm\:ss");
            }
        }

        public int ThreatsIdentified
        {
            get
            {
                return this._threatsIdentified;
            }
            set
            {
                if (this._threatsIdentified != value)
                {
                    _threatsIdentified = value;
                    this.FirePropertyChanged("ThreatsIdentified");
                    this.FirePropertyChanged(nameof(HasThreatsIdentified));
                    this.FirePropertyChanged(nameof(ThreatsIdentifiedText));
                }
            }
        }
        int _threatsIdentified;

        public bool HasThreatsIdentified => this.ThreatsIdentified > 0;

        /// <summary>
        /// With threats present it shows the count followed by a resource text; for example, 2
        /// gives "2 " and the text. Zero threats show the fixed no-threats text only on the
        /// Complete screen, and empty text otherwise.
        /// </summary>
        public string ThreatsIdentifiedText
        {
            get
            {
                if (this.HasThreatsIdentified)
                {
                    return string.Format("{0} {1}", this.ThreatsIdentified, Properties.Resources.SCAN_THREATSFOUND);
                }
                else if (this.CurrentScreen == CurrentScanProgressScreenEnum.Complete && !this.HasThreatsIdentified)
                {
                    return "No threats found";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Must be assigned before engine messages are handled, because the subscription handlers
        /// use it and its child view models directly.
        /// </summary>
        public NotificationIconViewModel? IconViewModel { get; set; }

        /// <summary>
        /// SID of the account the tray process runs under. ScanProgressUpdate compares it with the
        /// payload SID to decide whether this user's dialogs should open.
        /// </summary>
        public string? UserSid
        {
            get
            {
                return WindowsIdentity.GetCurrent().User?.Value;
            }
        }

        #endregion

        #region Actions

        //used for TrayWindow Adorner and Loading graphic
        public bool IsConfirmationDialogOpen { get; set; }

        public Action? CloseScanDialog { get; set; }

        /// <summary>
        /// Called with the user job id of the initiating command, which may be null, when a
        /// progress payload should open the scan window.
        /// </summary>
        public Action<string?>? StartScanDialog { get; set; }

        public Action? ConfirmDialogClose{ get; set; }
        
        public Action? ShowScanDialog { get; set; }

        /// <summary>
        /// Receives the reboot-postpone command serialized back to JSON.
        /// </summary>
        public Action<string>? RebootToasterAction { get; set; }

        public Action? RebootPostponedAction { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Envelopes that fail to parse or have no type name are ignored. The kind checks run in
        /// order and the first match wins, so an envelope of an unlisted kind is dropped without
        /// logging.
        /// </summary>
        public void EngineMessageReceivedHandler(string message, EnvelopeParser? envelopeParser)
        {
            Envelope? envelope = envelopeParser.GetEnvelope(message);
            if (envelope == null || string.IsNullOrEmpty(envelope.TypeName))
            {
                return;
            }

            if (envelope.IsPayload())
            {
                this.HandleSubscriptions(envelope.Message);
            }
            else if (envelope.IsString())
            {
                this.HandleStringMessage(envelope.Message);
            }
            else if (envelope.IsCommandContextWithResults())
            {
                this.HandleCommandContextWithResults(envelope.Message);
            }
            else if (envelope.IsCommandResultsPayload())
            {
                this.CommandResults(envelope.Message);
            }
            else if (envelope.IsDeviceControlPayload())
            {
                this.ShowDeviceControlToaster(envelope.Message);
            }
            else if (envelope.IsRegistrationDetailsPayload())
            {
                this.HandleRegistrationDetails(envelope.Message);
            }
        }
        
        #endregion Events

        #region Subscription Handlers

        /// <summary>
        /// Maps each payload type to a handler that takes the raw payload string.
        /// ScanProgressPayload goes to ScanProgressUpdate, which passes the parsed payload to
        /// Update.
        /// </summary>
        private void AddSubscriptionsHandles()
        {
            _subscriptionsHandles.Add(typeof(EndpointUIOptions), this.UpdateEndpointInterfaceOptions);
            _subscriptionsHandles.Add(typeof(ScanStatusUpdatePayload), this.StatusUpdate);
            _subscriptionsHandles.Add(typeof(ScannerStateChangePayload), this.ScannerStateChange);
            _subscriptionsHandles.Add(typeof(ScanProgressPayload), this.ScanProgressUpdate);            
            _subscriptionsHandles.Add(typeof(CancelledCommandPayload), this.CancelledCommand);
            _subscriptionsHandles.Add(typeof(CommandResultsPayload), this.CommandResults);            
            _subscriptionsHandles.Add(typeof(LoggingLevelPayload), this.LoggingLevelUpdate);
            _subscriptionsHandles.Add(typeof(ServiceControlStatusPayload), this.ServiceControlStatusChanged);
            _subscriptionsHandles.Add(typeof(RealtimeEventData), this.ShowRtpEvent);
            _subscriptionsHandles.Add(typeof(RebootPostponeCommand), this.ShowRebootToaster);
            _subscriptionsHandles.Add(typeof(string), this.HandleStringMessage);
        }

        /// <summary>
        /// The payload type is found from the raw text and the whole string is handed to the
        /// matching handler, which deserializes it itself. A type with no registered handler is
        /// logged as an error.
        /// </summary>
        private void HandleSubscriptions(string payload)
        {
            var type = payload.DiscoverPayloadType();
            AppLog.Debug(log, "payload type: " + type?.FullName);

            Action<string> handler;
            if (_subscriptionsHandles.TryGetValue(type, out handler))
            {
                handler?.Invoke(payload);
                return;
            }

            AppLog.Error(log, "Unexpected payload type '" + type.FullName + "'");
        }
       
        /// <summary>
        /// This was created initially for outbreaks
        /// </summary>
        /// <param name="payload"></param>
        private void UpdateEndpointInterfaceOptions(string payload)
        {
            try
            {
                AppLog.Debug(log, "UpdateEndpointInterfaceSettings " + payload);
                PayloadContainer<EndpointUIOptions> container = PayloadContainer<EndpointUIOptions>.DeserializeThis(payload);

                if (container.Data != null)
                {
                    EndpointUIOptions options = container.Data;
                    this.IconViewModel.InterfaceOptions = options;
                    AppLog.Debug(log, $"ShowThreatScanShortcuts = {options.ShowThreatScanShortcuts}");
                    AppLog.Debug(log, $"Limit Endpoint Agent Control was set to: {options.LimitEndpointAgentControl}.");

                    if (options.ShowThreatScanShortcuts)
                    {
                        ShortcutsMngr.CreateDesktopLink();
                        ShortcutsMngr.CreateStartMenuLink();
                    }
                    else
                    {
                        ShortcutsMngr.DestroyDesktopLink();
                        ShortcutsMngr.DestroyStartMenuLink();
                    }
                }                
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"UpdateEndpointInterfaceOptions: {e}");
            }
        }
        
        /// <summary>
        /// Has no try block, so a malformed payload or a missing IconViewModel throws back to the
        /// message dispatcher. Only the two tray statuses listed set HasBeenScanned; any other
        /// status leaves it unchanged.
        /// </summary>
        private void StatusUpdate(string payload)
        {
            PayloadContainer<ScanStatusUpdatePayload> container = PayloadContainer<ScanStatusUpdatePayload>.DeserializeThis(payload);
            TrayStatusEnum scanStatus = container.Data.ScanStatus;
            ProductCodeEnum prodCode = container.Data.ProductCode;
            
            // The product code is assigned only when it differs from the current one.
            if (IconViewModel.ProductViewModel.Code != prodCode)
            {
                this.IconViewModel.ProductViewModel.Code = prodCode;
            }

            switch (scanStatus)
            {
                case TrayStatusEnum.DefaultMsg:
                    this.IconViewModel.ScanStateViewModel.HasBeenScanned = true;
                    break;
                case TrayStatusEnum.ScanNeverBeenRun:
                    this.IconViewModel.ScanStateViewModel.HasBeenScanned = true;
                    break;
            }
        }

        private void ScannerStateChange(string payload)
        {
            try
            {
                AppLog.Debug(log, "ScannerStateChange " + payload);
                PayloadContainer<ScannerStateChangePayload> payloadContainer =
                    PayloadContainer<ScannerStateChangePayload>.DeserializeThis(payload);
                if (payloadContainer.Data != null)
                {
                    ScannerStateChangePayload message = payloadContainer.Data;
                    AppLog.Debug(log, $"ScannerStateChangeHandler {message}");
                    this.IconViewModel.ScanStateViewModel.ScannerState = message.NewState;
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"ScannerStateChange: {e}");
            }
        }

        /// <summary>
        /// First records on the icon whether the scan has a user SID, then runs the payload through
        /// Update. Dialog actions happen only for payloads from this process's user that are not
        /// replays for a new subscriber. this.Status is read after Update has run, so for a first
        /// Pending payload it already reflects SetScanStart.
        /// </summary>
        private void ScanProgressUpdate(string payload)
        {
            try
            {
                AppLog.Debug(log, "ScanProgress " + payload);
                PayloadContainer<ScanProgressPayload> container = PayloadContainer<ScanProgressPayload>.DeserializeThis(payload);
                if (container.Data != null)
                {
                    ScanProgressPayload? message = container.Data;
#pragma warning disable CS8604 // Possible null reference argument.
                    IconViewModel.ScanStateViewModel.IsUserInitiated =
                        string.IsNullOrEmpty(message.InitiatingUserSID) ? false : true;
#pragma warning restore CS8604 // Possible null reference argument.
                    try
                    {
                        if (message != null)
                        {
                            this.Update(message);
                            //if this message is from the same user as the UI, we are to display, else do not.
                            if (message.InitiatingUserSID == this.UserSid && !message.UpdateForNewSubscriber)
                            {
                                //if this is a pending message of the scan progress, then we need to make to know to make the scan
                                //window appear, unless we are not initiating the scan and its pending, then do not show it.
                                //if we have an InProgress message w/ a timestamp, its a persisted scan, so spawn the UI too because its not pending, cause we crashed.
                                if ((message.Status == ScanStatus.Pending && this.Status != ScanStatus.InProgress) ||
                                    (message.Status == ScanStatus.InProgress && !String.IsNullOrEmpty(message.StartTime)))
                                {
                                    // Both a fresh pending scan and a running scan that carries a
                                    // start time open the scan window.
                                    StartScanDialog?.Invoke(message.InitiatingCommand?.UserJobId);
                                }
                                else if (message.IsComplete())
                                {
                                    // Need to close dialog that was opened by "Cancel" button.
                                    if (this.IsConfirmationDialogOpen)
                                    {
                                        this.ConfirmDialogClose?.Invoke();
                                    }                               

                                    // The result window is shown only when neither the payload nor
                                    // the local state says the scan was cancelled.
                                    if (!message.IsCancelled() && !this.IsCancelled)
                                    {
                                        this.ShowScanDialog?.Invoke();
                                    }
                                }
                            }                            
                        }
                    }
                    catch (Exception e)
                    {
                        AppLog.Debug(log, $"ScanProgressHandler: {e}");
                    }
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"ScanProgressUpdate: {e}");
            }
        }

        /// <summary>
        /// A cancel issued by the controller completes the scan as Cancelled, and any other cancel
        /// completes it as Error. The dialog is closed only if the status really became Cancelled,
        /// because CompleteScan ignores scans that are already terminal or have no user SID.
        /// </summary>
        public void CancelledCommand(string payload)
        {
            try
            {
                AppLog.Debug(log, "CancelledCommand " + payload);
                PayloadContainer<CancelledCommandPayload> container = PayloadContainer<CancelledCommandPayload>.DeserializeThis(payload);

                if (container.Data != null)
                {
                    CancelledCommandPayload message = container.Data;
                    if (message != null)
                    {
                        this.CompleteScan(message.ScanCancelledByController ? ScanStatus.Cancelled : ScanStatus.Error, 0, false);
                        if (this.IsCancelled)
                        {
                            this.CloseScanDialog?.Invoke();
                        }
                    }
                    
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"CancelledCommand: {e}");
            }
        }

        /// <summary>
        /// Reached both directly from the envelope dispatcher and through the payload dictionary.
        /// It acts only on results whose command is not null. A failed user scan ends as Error, a
        /// successful diagnostics run is shown only to the same user (SIDs compared
        /// case-insensitively), and an anti-tamper update stores the result as the password hash.
        /// Every result is then forwarded to the patch-deployment and app-block view models.
        /// </summary>
        public void CommandResults(string payload)
        {
            try
            {
                //no custom response work like above because ocational we get a payload with a null command result
                //which screws up all the logic.
                PayloadContainer<CommandResultsPayload> container = PayloadContainer<CommandResultsPayload>.DeserializeThis(payload);
                if (container.Data != null)
                {
                    CommandResultsPayload? message = container.Data;
                    if (message != null && message.Command != null)
                    {
                        switch (message.Command.Command)
                        {
                            case "command.threat.scan":
                                if (message!.Command.IsUserInitiated && message.Result == commandFailure &&
                                    this.IsScanInProgress)
                                {
                                    AppLog.Info(log, $"Scan command result failure");
                                    this.CompleteScan(ScanStatus.Error, 0, false);
                                }

                                break;
                            case "command.service.diag":
                                if (message.Command.IsUserInitiated && message.Result == commandSuccess &&
                                    this.UserSid.Equals(message!.Command.InitiatingUserSID, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    AppLog.Info(log, $"Diag command result success");
                                    DiagCollector.ShowResult(message.Command.Data);
                                }

                                break;
                            case commandAntiTamperPasswordUpdated:
                                this.WinSvcControl.AntiTamperPasswordHash = message.Result;
                                // Logs only whether a hash is present, never its value.
                                AppLog.Debug(log, "Anti tamper password was set to: " + (string.IsNullOrEmpty(this.WinSvcControl.AntiTamperPasswordHash) ? "FALSE" : "TRUE")  +".");
                                break;
                        }

                        this.IconViewModel.PatchDeploymentVm.CommandResultsHandler(message);
                        this.IconViewModel.AppBlockViewModel.CommandResultsHandler(message);                        
                    }
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"CommandResults: {e}");
            }
        }
        
        private void LoggingLevelUpdate(string payload)
        {
            try
            {
                AppLog.Debug(log, "LoggingLevel " + payload);
                PayloadContainer<LoggingLevelPayload> container = PayloadContainer<LoggingLevelPayload>.DeserializeThis(payload);
                if (container.Data != null)
                {
                    // The logging level is copied onto the icon view model, which holds the
                    // logging setting used by the tray.
                    LoggingLevel level = container.Data.Level;
                    AppLog.Debug(log, $"LoggingLevelUpdateHandler {level}");
                    this.IconViewModel.LoggingLevel = level;
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"LoggingLevelUpdate: {e}");
            }
        }

        private void ServiceControlStatusChanged(string payload)
        {
            try
            {
                PayloadContainer<ServiceControlStatusPayload> container = PayloadContainer<ServiceControlStatusPayload>.DeserializeThis(payload);
                if (container.Data != null)
                {
                    // The service control status is forwarded to the icon view model's service
                    // control object.
                    this.IconViewModel.CanControlWinSvc.ServiceControlStatus = container.Data.ServiceControlStatus;
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"ServiceControlStatusChanged failure: {e}");
            }
        }

        /// <summary>
        /// Does nothing unless the interface options allow real-time events. Unquarantined and
        /// report-only events are never shown. Any event within 2 seconds of a WebsiteBlocked event
        /// is dropped without updating _lastRTP, so the window is measured from the blocked event.
        /// For example, a block at 0 s causes an event at 1.5 s to be skipped, while an event at
        /// 2.1 s is shown.
        /// </summary>
        private void ShowRtpEvent(string jsonData)
        {
            if (IconViewModel.InterfaceOptions.DisplayRTPEvents)
            {
                AppLog.Debug(log, "ShowRtpEvent: " + jsonData);
                
                try
                {
                    var rtpVm = new RtpEventsNotificationViewModel(jsonData);

                    if (rtpVm.EventType == MalwareEventType.Unquarantined || rtpVm.EventType == MalwareEventType.ReportOnly)
                        return;

                    if (_lastRTP != null && DateTime.Now - _lastRTP.Item2 < TimeSpan.FromSeconds(2) && _lastRTP.Item1.EventType == MalwareEventType.WebsiteBlocked)
                    {
                        AppLog.Info(log, $"Skipping RTP. Event already received.");
                        return;
                    }

                    _lastRTP = new Tuple<RtpEventsNotificationViewModel, DateTime>(rtpVm, DateTime.Now);
                    ToastNotifierAction?.Invoke(rtpVm, null);
                }
                catch (Exception e)
                {
                    AppLog.Debug(log, $"ShowRtpEvent: {e}");
                }
            }
        }

        /// <summary>
        /// The deserialized command is serialized back to JSON before it is passed to
        /// RebootToasterAction.
        /// </summary>
        private void ShowRebootToaster(string payload)
        {
            try
            {
                PayloadContainer<RebootPostponeCommand> container = PayloadContainer<RebootPostponeCommand>.DeserializeThis(payload);
                if (container.Data != null)
                {
                    RebootToasterAction?.Invoke(JsonConvert.SerializeObject(container.Data));
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"ShowRebootToaster failure: {e}");
            }
        }

        /// <summary>
        /// Shown only when the interface options allow device-control events. Events whose
        /// converted status is unknown are logged and not shown.
        /// </summary>
        private void ShowDeviceControlToaster(string payload)
        {
            if (IconViewModel.InterfaceOptions.DisplayDCEvents)
            {
                try
                {
                    AppLog.Debug(log, "ShowDeviceControlToaster: " + payload);

                    PayloadContainer<DeviceControlData> container = PayloadContainer<DeviceControlData>.DeserializeThis(payload);

                    if (container.Data != null)
                    {
                        DeviceControl dc = DeviceControl.ConvertFrom(container.Data);
                        if (dc.IsUnknown)
                        {
                            AppLog.Info(log, "ShowDeviceControlToaster with unknown status:" + container.Data?.VolumeBlockStatus);
                            return;
                        }

                        ToastNotifierAction?.Invoke(dc, null);
                    }
                }
                catch (Exception e)
                {                    
                    AppLog.Debug(log, $"ShowDeviceControlToaster failure: {e}");
                }
            }
        }

        /// <summary>
        /// Only the reboot-postpone-triggered event string has an effect; all other strings are
        /// ignored. There is no try block here.
        /// </summary>
        private void HandleStringMessage(string payload)
        {
            var container = PayloadContainer<string>.DeserializeThis(payload);
            if (container.Data == "event.toaster.reboot_postpone_triggered")
            {
                RebootPostponedAction?.Invoke();
            }
        }

        /// <summary>
        /// Only the logging-level set command is handled. Its Data field is parsed as JSON, and the
        /// text of its "value" field is matched to a LoggingLevel name case-insensitively before it
        /// is applied to the icon view model.
        /// </summary>
        private void HandleCommandContextWithResults(string message)
        {
            try
            {
                CommandContextWithResults? result = JsonConvert.DeserializeObject<CommandContextWithResults>(message);
                if (result?.CommandContext?.Command == "command.logging.level.set")
                {
                    dynamic deserialized = JsonConvert.DeserializeObject(result.CommandContext.Data);
                    if (deserialized != null && deserialized.value != null)
                    {
                        Enum.TryParse((string)deserialized.value, true, out LoggingLevel level);
                        this.IconViewModel.LoggingLevel = level;
                        AppLog.Debug(log, $"command.logging.level.set handled in HandleCommandContextWithResults");
                    }
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"HandleCommandContextWithResults: {e}");
            }
        }

        /// <summary>
        /// The registration status is always copied to the context. A toast that stays until
        /// dismissed is raised only when registration failed and the payload asks for the user to
        /// be notified.
        /// </summary>
        private void HandleRegistrationDetails(string payload)
        {
            try
            {
                AppLog.Debug(log, "HandleRegistrationDetails: " + payload);
                PayloadContainer<RegistrationDetails>? container = PayloadContainer<RegistrationDetails>.DeserializeThis(payload);
                
                if (container.Data == null)
                {
                    return;
                }

                _registrationContext.Status = container.Data.Status;
                if (container.Data.Status == RegistrationStatus.Failed && container.Data.NotifyUser)
                {
                    RegistrationFailure toastInfo = RegistrationFailure.ConvertFromRegistrationDetails(container.Data);
                    var toastOptions = new TrayNotificationOptionsExtended() { AutoDismiss = false };
                    ToastNotifierAction?.Invoke(toastInfo, toastOptions);
                }
            }
            catch (Exception e)
            {
                AppLog.Debug(log, $"HandleRegistrationDetails failure: {e}");
            }
        }
        #endregion Subscription Handlers
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call throws ObjectDisposedException. The communication timer is disposed under
        /// the same lock its handlers use, so this cannot overlap with a watchdog restart or stop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) { throw new ObjectDisposedException(nameof(TrayViewModel)); }
            if (disposing)
            {
                if (_timeElapsedTimer != null)
                {
                    _timeElapsedTimer.Dispose();
                    _timeElapsedTimer = null;
                }
                if (_rebootRemindTimer != null)
                {
                    _rebootRemindTimer.Dispose();
                    _rebootRemindTimer = null;
                }
                lock (thisLock)
                {
                    if (_communicationTimer != null)
                    {
                        _communicationTimer.Dispose();
                        _communicationTimer = null;
                    }
                }
            }
            disposed = true;
        }
    }        
}
