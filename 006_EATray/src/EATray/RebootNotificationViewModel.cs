/*
 * View model for a reboot notification bubble that counts down to a restart once per second and
 * offers postpone and restart commands built from actions supplied by the caller. The constructor
 * sets the static IsOpen flag, copies values from a RebootPostponeCommand, then starts the timer.
 * Each tick lowers RestartTimeInSeconds, and the bubble closes when that value reaches zero or
 * goes below it. UpdateNotification applies a new command while keeping the interval the user has
 * already picked. Close stops and disposes the timer, runs CloseAction and clears IsOpen.
 */
using EATray.Interfaces;
using EATray.Logging;
using BribeTro;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;
using ICommand = System.Windows.Input.ICommand;

namespace EATray
{
	public class RebootNotificationViewModel : INotifyPropertyChanged, INotificationAware
	{
        private static readonly ILogger log = LoggerFactoryExtensions.CreateLogger<RebootNotificationViewModel>(EATray.Logging.AppLog.LoggerFactory);

		/// <summary>
		/// Static, so it is shared by every instance: any constructor sets it and any Close clears
		/// it.
		/// </summary>
		public static bool IsOpen { get; set; } = false;

		public Action CloseAction { get; set; }
		public Func<bool> IsVisibleFunc { get; set; }

		#region visible when bubble is closed
		// notification has no close (X) button, needed for commands to properly function
		public bool CanClose { get; set; } = true;

        public Components.TrayNotificationOptionsExtended  TrayNotificationOptionsExtended { get; set; } = new Components.TrayNotificationOptionsExtended();

		public void Close()
		{
            AppLog.Debug(log, "Close...");
			// Because the field is nulled after disposal, a later call to Close skips the timer
			// and only repeats CloseAction and the IsOpen reset.
			_countDown?.Stop();
			_countDown?.Dispose();
			_countDown = null;
			CloseAction?.Invoke();
			IsOpen = false;
		}

		// any commands added to the bubble needs to be INITIALIZED before the bubble is created, otherwise the command will 
		// not function properly
		public ICommand PostponeCommand { get; set; }
		public ICommand RestartCommand { get; set; }

		/// <summary>
		/// A 1000 ms System.Timers.Timer; with no SynchronizingObject set, Elapsed runs on a
		/// thread-pool thread, so the countdown setter and Close run there too.
		/// </summary>
		private System.Timers.Timer _countDown = new System.Timers.Timer(1000);
		#endregion

		private Action<RebootNotificationViewModel> _postponeAction;
		private Action<RebootNotificationViewModel> _restartAction;

		private string _message = Properties.Resources.DEFAULT_REBOOT_POSTPONE_MESSAGE;

		/// <summary>
		/// 600 seconds applies only until a command sets the real value.
		/// </summary>
		private int _restartTimeInSeconds = (600);

		public RebootNotificationViewModel(RebootPostponeCommand rebootPostponeCommand, Action<RebootNotificationViewModel> postponeAction, Action<RebootNotificationViewModel> restartAction)
		{
            AppLog.Debug(log, "Create");
            IsOpen = true;
			CanClose = false;
			// Values are applied before the timer starts, so the first tick already counts down
			// from the command's restart time.
			SetNotificationValues(rebootPostponeCommand);

			if (_countDown != null)
			{
				_countDown.Elapsed += _countDown_Elapsed;
				_countDown.Start();
			}

			_postponeAction = postponeAction;
			_restartAction = restartAction;

			// A command property is created only when its action is non-null; otherwise it remains
			// null.
			if (_postponeAction != null)
			{
				PostponeCommand = new RelayCommand(x =>
				{
					_postponeAction.Invoke(this);
				}, null);
			}

			if (_restartAction != null)
			{
				RestartCommand = new RelayCommand(x =>
				{
					_restartAction.Invoke(this);
				}, null);
			}
		}

		public void UpdateNotification(RebootPostponeCommand rebootPostponeCommand)
		{
			SetNotificationValues(rebootPostponeCommand, true);
		}

		private bool _allowPostponeReboot = false;

		private void SetNotificationValues(RebootPostponeCommand rebootPostponeCommand, bool fromUpdate = false)
		{
            AppLog.Debug(log, $"SetNotificationValues: {fromUpdate}");
			InitiatingCommand = rebootPostponeCommand;

			if (rebootPostponeCommand != null)
			{
				// Read before the intervals are replaced so that an update can put the user's
				// current choice back.
				var selectedInterval = this.RemindMeSelectedInterval;

				Message = rebootPostponeCommand.Message;

				// A missing or empty list (a plug-in's request without intervals arrives empty) keeps the current intervals.
				if (rebootPostponeCommand.RemindMeIntervals?.Length > 0)
                {
                    RemindMeIntervals = new List<int>(rebootPostponeCommand.RemindMeIntervals);
                }

				AllowPostponeReboot = rebootPostponeCommand.AllowPostponeReboot;
				SecondaryActionName = AllowPostponeReboot ? "Postpone" : "OK";
				// TimeUntilRestart is treated as minutes; for example, 5 becomes 300 seconds, and
				// 0 closes the bubble immediately through the setter.
				RestartTimeInSeconds = rebootPostponeCommand.TimeUntilRestart * 60;

				if (fromUpdate)
				{
					// On update the previous selection is kept as is, whether or not it appears in
					// the new list.
					RemindMeSelectedInterval = selectedInterval;
				}
				else
				{
					// A first call selects the first interval; with the default list {10, 30, 60}
					// that is 10.
					RemindMeSelectedInterval = RemindMeIntervals[0];
				}
			}
		}

		public RebootPostponeCommand InitiatingCommand { get; set; }

		private void _countDown_Elapsed(object sender, ElapsedEventArgs e)
		{
			RestartTimeInSeconds -= 1;
		}

		public string Message
		{
			get { return _message; }
			set
			{
				if (_message != value)
				{
					_message = value;
					OnPropertyChanged("Message");
				}
			}
		}

		public int RestartTimeInSeconds
		{
			get { return _restartTimeInSeconds; }
			set
			{
				// A negative value closes the bubble without being stored. Zero closes it and is
				// still stored and announced.
				if (value < 0)
				{
					Close();
				}
				else
				{
					if (value == 0)
					{
						Close();
					}
					if (_restartTimeInSeconds != value)
					{
						_restartTimeInSeconds = value;
						OnPropertyChanged("RestartTimeInSeconds");
						// TimeToRestartMessage is derived from this value, so it needs its own
						// notification on every change.
						OnPropertyChanged("TimeToRestartMessage");
					}
				}
			}
		}

		public string TimeToRestartMessage
		{
			get
			{
				// Examples: 90000 s (1 day 1 hour) gives "01 days 01 hours until restart", 3700 s
				// gives "01 hours 01 minutes until restart", 601 s gives "10 minutes until
				// restart", and 600 s, not being over ten minutes, gives "10 minutes 00 seconds
				// until restart".
				TimeSpan timeSpan = TimeSpan.FromSeconds(RestartTimeInSeconds);

				if (timeSpan > TimeSpan.FromDays(1))
				{
					return $"{timeSpan.Days:00} days {timeSpan.Hours:00} hours until restart";
				}
				else if (timeSpan > TimeSpan.FromHours(12))
				{
					return $"{timeSpan.Hours:00} hours until restart";
				}
				else if (timeSpan > TimeSpan.FromHours(1))
				{
					return $"{timeSpan.Hours:00} hours {timeSpan.Minutes:00} minutes until restart";
				}
				else if (timeSpan > TimeSpan.FromMinutes(10))
				{
					return $"{timeSpan.Minutes:00} minutes until restart";
				}
				else
				{
					return $"{timeSpan.Minutes:00} minutes {timeSpan.Seconds:00} seconds until restart";
				}
			}
		}

		public bool AllowPostponeReboot
		{
			get { return _allowPostponeReboot; }
			set
			{
				if (_allowPostponeReboot != value)
				{
					_allowPostponeReboot = value;
					OnPropertyChanged("AllowPostponeReboot");
				}
			}
		}

		/// <summary>
		/// Format with a {0} slot for the interval, followed by a localized suffix; it is exposed
		/// read-only.
		/// </summary>
		private string _remindMeStringFormat = "additional {0} " + Properties.Resources.REMINDME_INTERVAL_POSTFIX;
		private List<int> _remindMeIntervals = new List<int> { 10, 30, 60 };

		public List<int> RemindMeIntervals
		{
			get { return _remindMeIntervals; }
			set
			{
				if (_remindMeIntervals != value)
				{
					_remindMeIntervals = value;
					OnPropertyChanged("RemindMeIntervals");
					OnPropertyChanged("RemindMeIntervalsFormatted");
				}
			}
		}

		public string RemindMeStringFormat
		{
			get { return _remindMeStringFormat; }
		}

		private int _remindMeSelectedInterval;

		public int RemindMeSelectedInterval
		{
			get { return _remindMeSelectedInterval; }
			set
			{
				if (_remindMeSelectedInterval != value)
				{
					_remindMeSelectedInterval = value;
					OnPropertyChanged("RemindMeSelectedInterval");
				}
			}
		}

		private string _secondaryActionName = "Postpone";

		public string SecondaryActionName
		{
			get { return _secondaryActionName; }
			set
			{
				if (_secondaryActionName != value)
				{
					_secondaryActionName = value;
					OnPropertyChanged("SecondaryActionName");
				}
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}


	}
}
