using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Stamps and reads a per-command expiry, in minutes, inside a job's JSON data, and decides
    /// whether a scheduled run is too old to execute.
    /// </summary>
    public class ScheduleTimeoutHelper
    {
        public class ScheduleTimeout
        {
            [JsonProperty(PropertyName = "schedule_timeout_minutes")]
            public int? ScheduleTimeoutInMinutes
            {
                get; set;
            }
        }

        private static readonly ILog log = LogManager.GetLogger("ScheduleTimeoutHelper");

        // Please keep this is alphabetical order
        private static Dictionary<string, int> scheduledCommandTimeouts = new Dictionary<string, int>()
        {
            {
                "command.threat.scan", 15
            }
        };


        /// <summary>
        /// Checks if a command supports schedule timeout
        /// </summary>
        /// <param name="command">The command to check</param>
        /// <returns>True if the command supports schedule timeout</returns>
        public static bool DoesScheduledCommandSupportTimeout(string command)
        {
            // The dictionary uses the default ordinal, case-sensitive comparer, unlike the queue's
            // case-insensitive matching; a null command throws.
            return scheduledCommandTimeouts.ContainsKey(command);
        }


        /// <summary>
        /// Overrides JSON ScheduleTimeout value with the value from the scheduledCommandTimeouts dictionary
        /// </summary>
        /// <param name="command">The command that will be used to set jsonData's ScheduleTimeout value</param>
        /// <param name="jsonData">A JSON string</param>
        /// <returns>A new JSON string that contains the new ScheduleTimeout value</returns>
        public static string AddScheduleTimeoutToJsonData(string command, string jsonData)
        {
            if (!scheduledCommandTimeouts.ContainsKey(command))
            {
                log.Warn($"Cannot add timeout to jsonData - '{command}' scheduling does not timeout.");
                return jsonData;
            }

            int timeout = scheduledCommandTimeouts[command];

            log.Debug(string.Format("Adding schedule timeout to jsonData of command: {0} - {1}", command, timeout));

            // Round-trips through ExpandoObject so every existing property is kept and only
            // schedule_timeout_minutes is added or overwritten; e.g. {"a":1} becomes
            // {"a":1,"schedule_timeout_minutes":15}.
            dynamic o = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(jsonData);
            o.schedule_timeout_minutes = timeout;
            return JsonConvert.SerializeObject(o);
        }



        /// <summary>
        /// Converts the json string that is passed into ScheduleTimeout object
        /// </summary>
        /// <param name="jsonData">A JSON string</param>
        /// <returns>A ScheduleTimeoutInMinutes value from JSON data</returns>
        public static int? GetScheduleTimeoutFromJsonData(string jsonData)
        {
            // Returns null when the JSON has no schedule_timeout_minutes, which
            // HasScheduledCommandExpired treats as never expiring.
            var scheduleTimeout = JsonConvert.DeserializeObject<ScheduleTimeout>(jsonData);
            return (scheduleTimeout.ScheduleTimeoutInMinutes);
        }

        /// <summary>
        /// Check if the scheduled command has already timed out
        /// </summary>
        /// <param name="scheduledDateTime">DateTime when schedule was triggered</param>
        /// <param name="scheduleTimeoutInMinutes">Timeout in minutes from JSON</param>
        /// <returns>True if the scheduled command had already timed out</returns>
        public static bool HasScheduledCommandExpired(DateTime scheduledDateTime,
                                                         int? scheduleTimeoutInMinutes)
        {
            // If timeout is null, it never expires
            if (scheduleTimeoutInMinutes == null)
            {
                return false;
            }

            // Strictly greater: triggered 15.0 minutes ago with a 15-minute limit is not yet
            // expired, 15.1 is. Assumes scheduledDateTime is UTC; a local time would shift the age
            // by the UTC offset.
            var timeout = DateTime.UtcNow.Subtract(scheduledDateTime).TotalMinutes > scheduleTimeoutInMinutes;
            return (timeout);
        }
    }
}
