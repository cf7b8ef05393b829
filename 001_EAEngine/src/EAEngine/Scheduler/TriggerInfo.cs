using Quartz;
using System;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// A helper class to track Quartz triggers and when they are going to fire.
    /// </summary>
    internal class TriggerInfo
    {
        /// <summary>
        /// Unique key used as a identifier during processing
        /// </summary>
        public TriggerKey TriggerKey { get; set; }

        /// <summary>
        /// The job key, job identifier
        /// </summary>
        public JobKey JobKey { get; set; }

        /// <summary>
        /// Time tigger is due to be triggered
        /// </summary>
        public DateTimeOffset NextFireTime { get; set; }

        /// <summary>
        /// The schedule identifier
        /// </summary>
        public string ScheduleId { get; set; }

        /// <summary>
        /// The schedule ETag
        /// </summary>
        public string ScheduleEtag { get; set; }

        /// <summary>
        /// The schedule name
        /// </summary>
        public string ScheduleName { get; set; }

        /// <summary>
        /// The complete command name asl_job_command.threat.scan
        /// </summary>
        public string CommandName { get; set; }


        /// <summary>
        /// Commonly used formated string for logging
        /// </summary>
        /// <returns>
        /// Friendly formatted string
        /// </returns>
        public string ToTriggerInfoString()
        {
            // "o" is the round-trip format, e.g. 2024-01-02T03:04:05.0000000+00:00, keeping the
            // offset in the log.
            return string.Format(
                "Trigger with key: {0}, schedule id: {1}, Etag: {2}, name: {3}, command: {4}, next fire time {5}.",
                TriggerKey, ScheduleId, ScheduleEtag, ScheduleName, CommandName, NextFireTime.ToString("o"));
        }
    }
}
