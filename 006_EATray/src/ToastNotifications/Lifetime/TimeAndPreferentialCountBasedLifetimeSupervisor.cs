/*
 * Tracks shown toast notifications, caps how many are visible, and closes closable ones once they
 * outlive a set lifetime. The cap is the preferred count, raised to the maximum count while any
 * non-closable notification is shown or being pushed. PushNotification queues a notification when
 * the list is at the cap, otherwise closes the oldest entries to make room, adds it and raises
 * ShowNotificationRequested. CloseNotification removes one, raises CloseNotificationRequested and
 * feeds the next pending one back through PushNotification. A timer from the injected IInterval,
 * run on the dispatcher given to UseDispatcher, expires old notifications and stops when the list
 * empties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using ToastNotifications.Core;
using ToastNotifications.Messages;
using ToastNotifications.Utilities;

namespace ToastNotifications.Lifetime
{
	public class TimeAndPreferentialCountBasedLifetimeSupervisor : INotificationsLifetimeSupervisor, IDisposable
	{
        private readonly TimeSpan _notificationLifetime;
        private readonly int _maximumNotificationCount;
        private readonly int _preferNotificationCount;

        /// <summary>
        /// Push and close take this lock and call each other while holding it; Monitor locks are
        /// reentrant, so the nested calls do not block.
        /// </summary>
        private readonly object _sync = new object();
        private Dispatcher _dispatcher;
        private NotificationsList _notifications;
        /// <summary>
        /// Created on the first notification that arrives while the list is at the cap.
        /// </summary>
        private Queue<INotification> _notificationsPending;
        /// <summary>
        /// When no interval is given the timer never starts, so nothing expires by time.
        /// </summary>
        private IInterval _interval;

        private readonly Double _intervalFrequencyMilliseconds;

        /// <summary>
		///     Creates new supervisor. This supervisor set lifetime for existing notifications based on time and on a count
		///     which is raised to the maximum count while non closable notifications are shown
		/// </summary>
		public TimeAndPreferentialCountBasedLifetimeSupervisor(TimeSpan notificationLifetime, int preferNotificationCount, int maximumNotificationCount, IInterval interval = null, double intervalFrequencyMilliseconds = 200)
		{
			_notifications = new NotificationsList();
			_notificationLifetime = notificationLifetime;
			_maximumNotificationCount = maximumNotificationCount;
            _preferNotificationCount = preferNotificationCount;
            _notifications = new NotificationsList();
            _interval = interval;
            _intervalFrequencyMilliseconds = intervalFrequencyMilliseconds;
        }

        /// <summary>
        /// Example: preferred 3, maximum 5. Two closable notifications shown and a closable one
        /// pushed gives a cap of 3; pushing a non-closable one gives 5. Any exception leaves the
        /// preferred count.
        /// </summary>
        private int GetMaximumCount(INotification notification)
        {
            int maximumCount = _preferNotificationCount;
            try
            {
                int nonClosableNotificantionsCount = _notifications
                                                        .Where(x => !x.Value.Notification.CanClose)
                                                        .Count();

                if (!notification.CanClose)
                {
                    ++nonClosableNotificantionsCount;
                }

                if (0 != nonClosableNotificantionsCount)
                {
                    maximumCount = _maximumNotificationCount;
                }
            }
            catch (Exception)
            {
            }

            return maximumCount;
        }

		public void PushNotification(INotification notification)
		{
			lock (_sync)
			{
				// True only when an interval exists and is stopped; a null interval yields null,
				// not false.
				if (_interval?.IsRunning == false)
				{
					TimerStart();
				}					

                int maximumCount = GetMaximumCount(notification);
                // An exact match queues the notification; a list above the cap falls through and
                // is trimmed below.
                if (_notifications.Count == maximumCount)
				{
					if (_notificationsPending == null)
					{
						_notificationsPending = new Queue<INotification>();
					}

					_notificationsPending.Enqueue(notification);

					return;
				}

                // Example: 5 shown with a cap of 3 gives 5 - 3 + 1 = 3 to close, leaving 2, so the
                // new one makes 3.
                var expectedCountAfterShowNotification = Math.Max(_notifications.Count - maximumCount + 1, 0);
				// Entries with the lowest keys are closed first; the list is copied because
				// closing changes the collection.
				var oldestNotifications = _notifications.OrderBy(x => x.Key).Take(expectedCountAfterShowNotification).Select(x => x.Value).ToList();
				foreach (NotificationMetaData oldestNotification in oldestNotifications)
				{
					// Each close may also promote a pending notification through the nested push.
					CloseNotification(oldestNotification.Notification);
				}

				_notifications.Add(notification);
				RequestShowNotification(new ShowNotificationEventArgs(notification));
			}
		}

		public void CloseNotification(INotification notification)
		{
			lock (_sync)
			{
				NotificationMetaData notificationMetaData;
                _notifications.TryRemove(notification.Id, out notificationMetaData);
            
				RequestCloseNotification(new CloseNotificationEventArgs(notificationMetaData.Notification));

				if (_notificationsPending != null && _notificationsPending.Any())
				{
                    // The cap is recomputed for the queue head, and at most one pending
                    // notification is promoted per close.
                    int maximumCount = GetMaximumCount(_notificationsPending.First());
                    if (_notifications.Count < maximumCount)
					{
						INotification notificationPending = _notificationsPending.Dequeue(); 
						PushNotification(notificationPending);
					}
				}
			}
		}

        public void Dispose()
        {
            _interval?.Stop();
            _interval = null;
            _notifications?.Clear();
            _notifications = null;
        }

		public void UseDispatcher(Dispatcher dispatcher)
		{
            _dispatcher = dispatcher;
		}        		

		protected virtual void RequestShowNotification(ShowNotificationEventArgs e)
		{
			ShowNotificationRequested?.Invoke(this, e);
		}

		protected virtual void RequestCloseNotification(CloseNotificationEventArgs e)
		{
			CloseNotificationRequested?.Invoke(this, e);
		}

		private void TimerStart()
		{
            // The interval calls OnTimerTick at this period on the stored dispatcher.
            _interval?.Invoke(TimeSpan.FromMilliseconds(_intervalFrequencyMilliseconds), OnTimerTick, _dispatcher);
		}

		private void TimerStop()
		{
			_interval?.Stop();
		}

		private void OnTimerTick()
		{
			// Only the time of day is compared, so ages are worked out within one 24-hour cycle.
			TimeSpan now = DateTimeNow.Local.TimeOfDay;

			// Non-closable notifications never expire. Example: created at 23:59:50, checked at
			// 00:00:05; now is earlier, so a day is added and the age is 15 seconds.
			List<NotificationMetaData> expired = _notifications
                .Where(x => x.Value.Notification.CanClose && (now >= x.Value.CreateTime ? now - x.Value.CreateTime : now - x.Value.CreateTime + TimeSpan.FromDays(1)) >= _notificationLifetime)
                .Select(x => x.Value)
                .ToList();

			foreach (NotificationMetaData notification in expired)
			{
				CloseNotification(notification.Notification);
			}

            // The timer restarts on the next PushNotification.
            if (_notifications.IsEmpty)
			{
				TimerStop();
			}
		}

        /// <summary>
        /// Null or blank closes every notification; otherwise only those whose message equals msg
        /// exactly. Matches are copied to a list first because closing removes entries.
        /// </summary>
        public void ClearMessages(string msg)
        {
            // Close all notifications if msg is empty
            if (string.IsNullOrWhiteSpace(msg))
            {
                List<NotificationMetaData> all = _notifications
                                                    .Select(x => x.Value)
                                                    .ToList();
                foreach (NotificationMetaData n in all)
                {
                    CloseNotification(n.Notification);
                }

                return;
            }
            
            // Close any notification that match msg
            List<NotificationMetaData> matches = _notifications
                                                    .Where(x => x.Value.Notification.DisplayPart.GetMessage() == msg)
                                                    .Select(x => x.Value)
                                                    .ToList();

            foreach (NotificationMetaData match in matches)
            {
                CloseNotification(match.Notification);
            }
        }

        /// <summary>
        /// Raised from inside the lock, after the notification is added to the list.
        /// </summary>
        public event EventHandler<ShowNotificationEventArgs> ShowNotificationRequested;
		public event EventHandler<CloseNotificationEventArgs> CloseNotificationRequested;
	}
}
