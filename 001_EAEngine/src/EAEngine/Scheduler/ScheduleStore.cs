using EAEngine.Configuration;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using NebulaCommunication.Contract;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Reads schedules from the legacy "Schedules" setting so they can be moved into the scheduler
    /// host; writing back is disabled.
    /// </summary>
    internal class ScheduleStore : IStore<Schedule>
    {
        private static readonly ILog log = LogManager.GetLogger("ScheduleStore");

        private readonly IEASafeSettings settings;

        public ScheduleStore(IEASafeSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            this.settings = settings;
        }

        public IEnumerable<Schedule> Load()
        {
            IEnumerable<Schedule> returnValue = null;

            var scheduleList = settings.GetSetting("Schedules");
            if (!string.IsNullOrWhiteSpace(scheduleList))
            {
                // Deserialisation can yield null, e.g. for the literal "null";
                // UpgradeScheduleStore checks for that.
                returnValue = JsonConvert.DeserializeObject<IEnumerable<Schedule>>(scheduleList);
            }
            else
            {
                returnValue = new List<Schedule>();
            }

            return returnValue;
        }

        [Obsolete("ScheduleStore Save has been deprecated")]
        public bool Save(IEnumerable<Schedule> list)
        {
            // Does not persist anything but still reports success, so callers see no failure.
            log.Info("Call to deprecated ScheduleStore Save method");

            return true;
        }

        /// <summary>
        /// Upgrade the schedule store.
        /// - Remove schedules from store after schedules have been applied
        /// </summary>
        /// <param name="schedulerHost">IScheduler</param>
        public void UpgradeScheduleStore(ISchedulerHost schedulerHost)
        {
            // skip upgrade step if there are existing schedules in the schedulerHost
            // upgrade should already have been run at this point
            var existingSchedules = schedulerHost.GetScheduledCommandEtags();
            // If the host already holds any schedule, the store copy is ignored and only deleted,
            // so host schedules are never overwritten.
            if (!existingSchedules.Any())
            {
                // Apply whatever schedules currently exist in the store
                var schedulesInStore = Load();
                if (schedulesInStore != null && schedulesInStore.Any())
                {
                    // force scheduledCommandChanged and re-apply store location
                    // local SettingsSchedulesHandler.cs, will never find existing schedule
                    var changed = schedulerHost.ScheduledCommandsChanged(schedulesInStore);
                    // Only reschedules when the host reports a difference, which it will when it
                    // has no existing schedules.
                    if (changed)
                    {
                        schedulerHost.ScheduleCommands(schedulesInStore);
                    }
                }
            }

            // Runs on every path, including when nothing was applied; store schedules are
            // discarded whenever the host already has schedules.
            RemoveSchedulesFromStore();
        }

        /// <summary>
        /// Removes the Schedules from the secure store
        ///
        /// Should only be run after schedules have been applied
        /// </summary>
        private void RemoveSchedulesFromStore()
        {
            if (settings.ContainsSetting("Schedules"))
            {
                log.Info("Removing schedules from settings");
                settings.RemoveSetting("Schedules");
            }
        }
    }
}
