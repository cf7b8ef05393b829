/*
 * Contract for a Quartz-based scheduler host; nearly every operation comes as a synchronous and an
 * asynchronous pair with the same parameters. Jobs enter either as engine jobs carrying a JSON
 * payload or as user jobs carrying a CommandContext. Both kinds are keyed by a schedule id plus a
 * recurrence and a MisfireInstructions value. Whole command schedules can also be loaded, compared
 * by etag, cleared or queried, and misfired jobs can be resumed one at a time.
 */
using BribeTro;
using NebulaCommunication.Contract;
using Quartz;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Passed with each scheduled job or command to choose how missed firings are treated: ignore
    /// them, fire once, or fire all of them.
    /// </summary>
    public enum MisfireInstructions
    {
        DoNothing,
        FireOnce,
        FireAll
    }

    public interface ISchedulerHost
    {
        void Start();
        Task StartAsync();

        void Shutdown();
        Task ShutdownAsync();

        #region Enqueue jobs

        /// <summary>
        /// The type parameter must be a Quartz IJob, so only real job classes can be scheduled;
        /// this engine variant carries its data as a JSON string.
        /// </summary>
        void ScheduleEngineJob<T>(string scheduleId,
            string jsonData,
            string recurrence,
            MisfireInstructions misfireInstruction) where T : IJob;

        Task ScheduleEngineJobAsync<T>(string scheduleId,
            string jsonData,
            string recurrence,
            MisfireInstructions misfireInstruction) where T : IJob;

        /// <summary>
        /// Differs from the engine variant only in carrying a CommandContext instead of a JSON
        /// string.
        /// </summary>
        void ScheduleUserJob<T>(string scheduleId,
            CommandContext commandContext,
            string recurrence,
            MisfireInstructions misfireInstruction) where T : IJob;

        Task ScheduleUserJobAsync<T>(string scheduleId,
            CommandContext commandContext,
            string recurrence,
            MisfireInstructions misfireInstruction) where T : IJob;

        void ScheduleCommands(IEnumerable<Schedule> schedules);
        Task ScheduleCommandsAsync(IEnumerable<Schedule> schedules);

        void ScheduleCommand(ScheduledCommand command, MisfireInstructions misfireInstruction);
        Task ScheduleCommandAsync(ScheduledCommand command, MisfireInstructions misfireInstruction);

        #endregion Enqueue jobs

        #region Command checks

        /// <summary>
        /// Takes a set of Schedule items and returns whether the scheduled commands differ from it;
        /// GetScheduledCommandEtags returns the same element type for that comparison.
        /// </summary>
        bool ScheduledCommandsChanged(IEnumerable<Schedule> scheduleEtagss);
        Task<bool> ScheduledCommandsChangedAsync(IEnumerable<Schedule> scheduleEtagss);

        IEnumerable<Schedule> GetScheduledCommandEtags();
        Task<IEnumerable<Schedule>> GetScheduledCommandEtagsAsync();

        void ClearCommands();
        Task ClearCommandsAsync();

        /// <summary>
        /// The group defaults to an empty string, so a call that gives only a schedule id searches
        /// the empty group.
        /// </summary>
        bool RemoveScheduledJob(string scheduleId, string group = "");
        Task<bool> RemoveScheduledJobAsync(string scheduleId, string group = "");

        bool IsScheduled(string scheduleId, string group = "");
        Task<bool> IsScheduledAsync(string scheduleId, string group = "");

        /// <summary>
        /// Returns the Quartz trigger itself, so callers can read its timing directly.
        /// </summary>
        ITrigger GetTrigger(string scheduleId, string group = "");
        Task<ITrigger> GetTriggerAsync(string scheduleId, string group = "");

        #endregion Command checks

        #region Misfire instruction checks

        bool IsReschedulingMisfiredJobs { get; }

        /// <summary>
        /// Takes the command that just completed and its schedule id, and is used together with
        /// IsReschedulingMisfiredJobs.
        /// </summary>
        void ResumeNextMisfiredJob(string completedCommand, string scheduleId);

        Task ResumeNextMisfiredJobAsync(string completedCommand, string scheduleId);

        #endregion

        int ThreadPoolSize { get; }
        int ActiveJobsCount {get;}
    }
}
