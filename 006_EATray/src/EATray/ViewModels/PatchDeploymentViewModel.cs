/*
 * Tracks patch-deployment state for the tray from command results. Results whose command starts
 * with the asset.patch.deployment prefix either reset state, show a pre-deployment notice, or
 * update ShowDeploymentProgress, TrayIcon and PatchToolTip, which NotificationIconViewModel
 * observes. A notice is deserialized into PatchPreDeploymentData, given a header and passed to
 * ToastNotifierAction. If the update has not completed, a one-second timer counts TimeoutInSeconds
 * down from a delay parsed from a recurrence rule and closes the notice at zero. The primary
 * command stops the countdown, sends a command over TrayPipeConnector and closes the notice.
 */
using ICommand = System.Windows.Input.ICommand;
using EATray.Data;
using EATray.Enums;
using EATray.Interfaces;
using EATray.Utils;
using Microsoft.Extensions.Logging;
using System;
using EATray.Logging;
using Newtonsoft.Json;
using System.Timers;
using EATray.Components;
using System.Security.Principal;
using BribeTro;
using BribeTro.Utils;
using System.Security.Claims;
using System.Linq;
using System.Collections.Generic;

namespace EATray.ViewModels
{
    public class PatchDeploymentViewModel : NotifyPropertyChangedBase
    {
        private static readonly ILogger _log = AppLog.LoggerFactory.CreateLogger<PatchDeploymentViewModel>();
        private TrayIcon _trayIcon = TrayIcon.SolsaRix;
        
        /// <summary>
        /// Every command constant below begins with this prefix, which CommandResultsHandler tests
        /// with StartsWith before it switches on the exact name.
        /// </summary>
        private const string AssetPatchDeployment = "asset.patch.deployment";
        private const string AssetPatchDeploymentTrayNotification = "asset.patch.deployment.tray.notification";
        private const string AssetPatchDeploymentTrayInstallProgress = "asset.patch.deployment.tray.install.progress";
        private const string AssetPatchDeploymentTrayInit = "asset.patch.deployment.tray.init";
        private const string AssetPatchDeploymentTrayFinished = "asset.patch.deployment.tray.finished";
        private const string CancelCommand = "command.cancel";
        private const string AssetPatchDeploymentTrayUpdateSoftwareNotification = "asset.patch.deployment.tray.updatesoftware.notification";
        private const string AssetPatchDeploymentTrayUpdateSoftwareDownloadProgress = "asset.patch.deployment.tray.updatesoftware.download.progress";
        private const string AssetPatchDeploymentTrayUpdateSoftwareInstallProgress = "asset.patch.deployment.tray.updatesoftware.install.progress";
        private const string AssetPatchDeploymentTrayUpdateSoftwareInit = "asset.patch.deployment.tray.updatesoftware.init";
        private const string AssetPatchDeploymentTrayUpdateSoftwareFinished = "asset.patch.deployment.tray.updatesoftware.finished";

        /// <summary>
        /// Assigned once in the constructor. Nothing else in this class changes Message.
        /// </summary>
        private const string DefaultMessage = "Your endpoint requires patch deployment.";
        private string _message;
        private System.Timers.Timer _preDeploymentCountDown;
        private int _timeoutInSeconds;
        private PatchPreDeploymentData _patchPreDeploymentData;
        private bool _showDeploymentProgress;
        private string _patchToolTip;
        /// <summary>
        /// Holds the distinct one-based patch indices reported so far, and its maximum drives the
        /// OS patch tooltip. It is null until an init or the first install-progress result.
        /// </summary>
        private List<int> _installingPatches;

        public PatchDeploymentViewModel()
        {
            Message = DefaultMessage;
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                FirePropertyChanged("Message");
            }
        }

        /// <summary>
        /// TimerValue is derived from this value, so both change notifications are raised together.
        /// </summary>
        public int TimeoutInSeconds
        {
            get { return _timeoutInSeconds; }
            set
            {
                if (_timeoutInSeconds == value)
                {
                    return;
                }

                _timeoutInSeconds = value;
                FirePropertyChanged(nameof(TimeoutInSeconds));
                FirePropertyChanged(nameof(TimerValue));
            }
        }

        /// <summary>
        /// Picks a text band by strict comparisons, so a value exactly on a boundary falls into the
        /// next lower band. For example, 90000 seconds gives "01 days 01 hours until updates", 3900
        /// gives "01 hours 05 minutes until updates", and 600 gives "10 minutes 00 seconds until
        /// updates".
        /// </summary>
        public string TimerValue
        {
            get
            {
                TimeSpan t = TimeSpan.FromSeconds(TimeoutInSeconds);

                if (t > TimeSpan.FromDays(1))
                {
                    return string.Format("{0:D2} days {1:D2} hours until updates",
                   t.Days,
                   t.Hours);
                }
                else if (t > TimeSpan.FromHours(12))
                {
                    return string.Format("{0:D2} hours until updates",
                   t.Hours);
                }
                else if (t > TimeSpan.FromHours(1))
                {
                    return string.Format("{0:D2} hours {1:D2} minutes until updates",
                    t.Hours,
                    t.Minutes);
                }
                else if (t > TimeSpan.FromMinutes(15))
                {
                    return string.Format("{0:D2} minutes until updates",
                   t.Minutes);
                }
                else
                {
                    return string.Format("{0:D2} minutes {1:D2} seconds until updates",
                    t.Minutes,
                    t.Seconds);
                }
            }
        }

        /// <summary>
        /// There is no equality check, so every assignment notifies, and each notification makes
        /// NotificationIconViewModel rebuild its tooltip.
        /// </summary>
        public bool ShowDeploymentProgress
        {
            get { return _showDeploymentProgress; }
            set
            {

                _showDeploymentProgress = value;
                FirePropertyChanged(nameof(ShowDeploymentProgress));
            }
        }

        /// <summary>
        /// Like ShowDeploymentProgress, every assignment notifies, even with an unchanged value.
        /// </summary>
        public string PatchToolTip
        {
            get { return _patchToolTip; }
            set
            {

                _patchToolTip = value;
                FirePropertyChanged(nameof(PatchToolTip));
            }
        }

        /// <summary>
        /// NotificationIconViewModel watches for the property name TrayIcon and copies this value
        /// into its own icon state.
        /// </summary>
        public TrayIcon TrayIcon
        {
            get { return _trayIcon; }
            set
            {
                if (_trayIcon == value)
                {
                    return;
                }

                _trayIcon = value;
                FirePropertyChanged(nameof(TrayIcon));

            }
        }
        

        /// <summary>
        /// Supplied from outside this class. Every call site uses the null-conditional operator, so
        /// a null action means no toast is shown.
        /// </summary>
        public Action<INotificationAware, TrayNotificationOptionsExtended> ToastNotifierAction { get; set; }

        private RelayCommand _primaryCommand;
        /// <summary>
        /// The command is created on first read and cached, so bindings always receive the same
        /// instance.
        /// </summary>
        public ICommand PrimaryCommand
        {
            get
            {
                return _primaryCommand ?? 
                    (_primaryCommand = new RelayCommand(
                        x => ExecutePrimaryCommand(x), 
                        null));
            }
        }

        private RelayCommand _closeCommand;
        public ICommand CloseCommand
        {
            get
            {
                return _closeCommand ?? 
                    (_closeCommand = new RelayCommand(
                        x => ExecuteCloseCommand(x),
                        null));
            }
        }

        /// <summary>
        /// Closes the current notice and stops its countdown. Both steps do nothing when no notice
        /// or timer exists.
        /// </summary>
        public void ExecuteCloseCommand(object obj)
        {
            _patchPreDeploymentData?.CloseAction?.Invoke();
            _preDeploymentCountDown?.Stop();
        }

        /// <summary>
        /// These pass through values of the current notice and are null before any notice has been
        /// received.
        /// </summary>
        public bool? UpdateCompleted => _patchPreDeploymentData?.UpdateCompleted;
        public int? UpdateCompletedCode => _patchPreDeploymentData?.UpdateCompletedCode;
        public string PrimaryActionName => GetPrimaryActionName();

        /// <summary>
        /// Any exception, including a JSON parse failure, is logged and swallowed, so a bad result
        /// never reaches the caller.
        /// </summary>
        public void CommandResultsHandler(BribeTro.Payloads.CommandResultsPayload crp)
        {
            try
            {
                if (crp == null || crp.Command?.Command == null || !crp.Command.Command.StartsWith(AssetPatchDeployment)) return;

                switch (crp.Command.Command)
                {
                    // Init starts a fresh index list and clears any progress display left from an
                    // earlier run.
                    case AssetPatchDeploymentTrayInit:
                    case AssetPatchDeploymentTrayUpdateSoftwareInit:
                        _installingPatches = new List<int>();
                        ShowDeploymentProgress = false;
                        TrayIcon = TrayIcon.SolsaRix;
                        PatchToolTip = string.Empty;
                        break;

                    case AssetPatchDeploymentTrayNotification:
                    case AssetPatchDeploymentTrayUpdateSoftwareNotification:
                        ShowPreDeploymentMessage(crp.Result);
                        break;
                    // The incoming index is shifted up by one before display. For example, indices
                    // 0, 2 and 1 with TotalUpdates 5 produce the set {1, 3, 2}, so the tooltip
                    // reads "1 of 5", then "3 of 5", and stays at "3 of 5".
                    case AssetPatchDeploymentTrayInstallProgress:
                        ShowDeploymentProgress = true;
                        TrayIcon = TrayIcon.PatchDeploy;
                        // A null result returns after the progress flag and icon have already been
                        // set, leaving the tooltip unchanged.
                        var installPatchResult = JsonConvert.DeserializeObject<PatchItem>(crp.Result);
                        if(installPatchResult == null) { return; }
                        _installingPatches = _installingPatches ?? new List<int>();
                        installPatchResult.CurrentUpdateIndex += 1;
                        if (_installingPatches.FindIndex(x => x == installPatchResult.CurrentUpdateIndex) == -1)
                        {
                            _installingPatches.Add(installPatchResult.CurrentUpdateIndex);
                        }
                        PatchToolTip = $"{_installingPatches.Max()} of {installPatchResult.TotalUpdates} OS patches installing";
                        // The percentage is only logged. It does not change the tooltip.
                        if (installPatchResult.CurrentUpdatePercentComplete > 0)
                        {
                            string status = $"Installing - {installPatchResult.CurrentUpdatePercentComplete}%";
                            AppLog.Info(_log, $"Install progress status for '{installPatchResult.Title}' is {status}");
                        }
                        break;
                    // The software download and install cases show the shifted index directly and
                    // do not use _installingPatches.
                    case AssetPatchDeploymentTrayUpdateSoftwareDownloadProgress:
                        ShowDeploymentProgress = true;
                        TrayIcon = TrayIcon.PatchDeploy;
                        var downloadUpdateResult = JsonConvert.DeserializeObject<PatchItem>(crp.Result);
                        if (downloadUpdateResult == null) { return; }
                        downloadUpdateResult.CurrentUpdateIndex += 1;
                        PatchToolTip = $"{downloadUpdateResult.CurrentUpdateIndex} of {downloadUpdateResult.TotalUpdates} update software downloading";
                        break;
                    case AssetPatchDeploymentTrayUpdateSoftwareInstallProgress:
                        ShowDeploymentProgress = true;
                        TrayIcon = TrayIcon.PatchDeploy;
                        var installUpdateResult = JsonConvert.DeserializeObject<PatchItem>(crp.Result);
                        if (installUpdateResult == null) { return; }
                        installUpdateResult.CurrentUpdateIndex += 1;
                        PatchToolTip = $"{installUpdateResult.CurrentUpdateIndex} of {installUpdateResult.TotalUpdates} update software installing";
                        break;
                   // Clearing keeps an existing list non-null, and the tooltip, icon and progress
                   // flag return to their idle values.
                   case AssetPatchDeploymentTrayUpdateSoftwareFinished:  
                    case AssetPatchDeploymentTrayFinished:
                        _installingPatches?.Clear();
                        ShowDeploymentProgress = false;
                        TrayIcon = TrayIcon.SolsaRix;
                        PatchToolTip = string.Empty;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error(_log, $"CommandResults: {ex}");
            }
        }

        /// <summary>
        /// The countdown stops before sending. The finally block closes the notice whether or not
        /// the send throws.
        /// </summary>
        private void ExecutePrimaryCommand(object obj)
        {
            try
            {
                _preDeploymentCountDown?.Stop();
                // The command name is the CancelCommand constant, and the data is a
                // DeploymentCommand with StartPatchDeploymentNow set. Each send gets a new job id
                // and the current user's SID.
                TrayPipeConnector.Instance.Send(new CommandContext()
                {
                    Command = CancelCommand,
                    InitiatingUserSID = WindowsIdentity.GetCurrent().User.Value,
                    Data = JsonConvert.SerializeObject(
                                new DeploymentCommand
                                {
                                    StartPatchDeploymentNow = true
                                }),
                    UserJobId = Guid.NewGuid().ToString(),
                });
            }
            catch (Exception ex)
            {
                AppLog.Error(_log, ex);
            }
            finally
            {
                _patchPreDeploymentData?.CloseAction?.Invoke();
            }
        }

        private int GetTimeoutInSecondsFrom(string rrule)
        {
            // One hour is the fallback for a parse failure, a missing interval or any frequency
            // other than HOURLY or MINUTELY. DAILY is passed to the parser as its default.
            int _timeoutInSeconds = 60 * 60;
            try
            {

                var rRuleParser = new RRuleParser();
                var recurrence = rRuleParser.ParseRRule(rrule, ScheduleFrequency.DAILY);
                // An HOURLY interval of 2 gives 7200 seconds, and a MINUTELY interval of 30 gives
                // 1800.
                switch (recurrence.Frequency)
                {
                    case ScheduleFrequency.HOURLY:
                        if (recurrence.Interval.HasValue)
                        {
                            _timeoutInSeconds = recurrence.Interval.Value * 60 * 60;
                        }

                        break;
                    case ScheduleFrequency.MINUTELY:
                        if (recurrence.Interval.HasValue)
                        {
                            _timeoutInSeconds = recurrence.Interval.Value * 60;
                        }
                        break;
                }
            }
            catch(Exception ex)
            {
                AppLog.Info(_log, $"Could not parse delay rule. Fallback to 1 hour.", ex);
            }

            return _timeoutInSeconds;
        }

        /// <summary>
        /// Replaces the current notice with the one in result and shows it as a toast.
        /// </summary>
        private void ShowPreDeploymentMessage(string result)
        {
            // A notice that is still visible is closed and its countdown stopped before the new
            // data replaces it.
            if (_patchPreDeploymentData?.IsVisibleFunc?.Invoke() ?? false)
            {
                _patchPreDeploymentData?.CloseAction?.Invoke();
                _preDeploymentCountDown?.Stop();
            }

            _patchPreDeploymentData = JsonConvert.DeserializeObject<PatchPreDeploymentData>(result);
            // Null data returns after any old notice has already been closed.
            if (_patchPreDeploymentData == null) { return; }

            SetProperties();

            // A completed update is shown auto-dismissing, and no countdown starts.
            if (_patchPreDeploymentData.UpdateCompleted)
            {
                // allow to auto-dismiss
                _patchPreDeploymentData.TrayNotificationOptionsExtended.AutoDismiss = true;
                ToastNotifierAction?.Invoke(
                    _patchPreDeploymentData, 
                    _patchPreDeploymentData.TrayNotificationOptionsExtended);
                return;
            }
            
            TimeoutInSeconds = GetTimeoutInSecondsFrom(_patchPreDeploymentData.DelayRule);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so these property
            // notifications arrive off the UI thread.
            _preDeploymentCountDown = new System.Timers.Timer(1000);
            // Each tick subtracts one second. At zero or below, the timer stops and the notice
            // closes.
            _preDeploymentCountDown.Elapsed += (s, e) =>
            {
                TimeoutInSeconds -= 1;
                if (TimeoutInSeconds <= 0)
                {
                    _preDeploymentCountDown.Stop();
                    _patchPreDeploymentData?.CloseAction?.Invoke();
                }
            };
            _preDeploymentCountDown.Start();

            // Auto-dismiss is off, so the notice stays until the primary action, the close action
            // or the end of the countdown.
            _patchPreDeploymentData.TrayNotificationOptionsExtended.AutoDismiss = false;
            ToastNotifierAction?.Invoke(
                _patchPreDeploymentData, 
                _patchPreDeploymentData.TrayNotificationOptionsExtended);

        }

        /// <summary>
        /// Links the data back to this view model and sets a header where later checks override
        /// earlier ones. The order is default, then HasProducts, then IsReminder, then
        /// IsFinalReminder, with UpdateCompleted taking precedence over all.
        /// </summary>
        private void SetProperties()
        {
            _patchPreDeploymentData.Parent = this;

            _patchPreDeploymentData.Header = "OS Patch update pending";
            if (_patchPreDeploymentData != null 
                && _patchPreDeploymentData.HasProducts)
            {
                
                _patchPreDeploymentData.Header = "Required updates pending";
            }

            if (_patchPreDeploymentData.IsReminder)
            {
                _patchPreDeploymentData.Header = "Reminder: Required updates";
            }

            if (_patchPreDeploymentData.IsFinalReminder)
            {
                _patchPreDeploymentData.Header = "Required updates";
            }

            // The header reads "Updates successful" only for code 0. Any other code gives the
            // failure text.
            if (_patchPreDeploymentData.UpdateCompleted)
            {
                _patchPreDeploymentData.Header = _patchPreDeploymentData.UpdateCompletedCode == 0 ? 
                    "Updates successful"
                    : "Updates fail";
            }
        }

        /// <summary>
        /// Returns "OK" when the primary action is disallowed, otherwise the notice's own name. It
        /// returns null when no notice has been received.
        /// </summary>
        private string GetPrimaryActionName()
        {
            if (_patchPreDeploymentData != null
                && _patchPreDeploymentData.AllowPrimaryAction == false)
            {
                return "OK";
            }

            return _patchPreDeploymentData?.PrimaryActionName;
        }
    }
}
