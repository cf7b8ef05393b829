/*
 * Wraps a Quartz IScheduler to create, replace, query and delete jobs for engine tasks, user
 * commands and scheduled commands, each keyed by a schedule id. The trigger names add a prefix and
 * an index, for example trig_<id>_1. Most public operations have a blocking wrapper around an
 * async form and serialize through one static AsyncLock, so a check for a job and the write that
 * follows it are not interleaved with another host call. Scheduling parses an RRULE or wraps a
 * recurrence, then builds one trigger per start date; rescheduling rewrites the job data and
 * replaces or removes triggers. Before the scheduler starts, misfired triggers are gathered into a
 * priority queue and paused. They are then resumed one at a time as completions are reported, with
 * a one-hour timeout for a threat scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EAEngine.Boomerang;
using EAEngine.Extensions;
using EAEngine.Utils;
using log4net;
using BribeTro;
using NebulaCommunication.Contract;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl.Matchers;
namespace EAEngine.Scheduler
{
    public class SchedulerHost : ISchedulerHost
    {
        private static readonly ILog log = LogManager.GetLogger("SchedulerHost");
        /// <summary>
        /// Static, so this lock is shared by every SchedulerHost instance in the process. It
        /// serializes scheduling, removal, queries and misfire resumption.
        /// </summary>
        private static readonly AsyncLock _asyncBarier = new AsyncLock();
        /// <summary>
        /// Prepended to a schedule id to form trigger names, and scheduling then adds
        /// _&lt;index&gt;. For example, id abc gives trig_abc_1, trig_abc_2 and so on.
        /// </summary>
        private const string TriggerPrefix = "trig_";
        /// <summary>
        /// Group for commands from ScheduleCommandsAsync. ClearCommandsAsync and the etag scan look
        /// only at this group.
        /// </summary>
        public const string CommandGroup = "Command";

        private readonly IScheduler scheduler;
        private readonly IEAEngineSchedulableMethods engine;
        private readonly IBoomerangHandler boomerang;
        private readonly CancellationToken cancelToken;
        /// <summary>
        /// Set only after the scheduler has started. A second StartAsync does nothing, and
        /// ShutdownAsync skips a scheduler that was never started.
        /// </summary>
        private bool schedulerStarted;
        /// <summary>
        /// Snapshot, keyed by schedule id, of command-group jobs taken before a batch.
        /// ScheduleCommandAsync removes each id it sees, and StopSchedulingCommands deletes
        /// whatever remains.
        /// </summary>
        private Dictionary<string, Schedule> schedulesToClear;

        /// <summary>
        /// True while startup prioritisation is holding misfired triggers. It is cleared when all
        /// suspended triggers are resumed or when prioritisation fails.
        /// </summary>
        private bool isReschedulingMisfiredJobs;
        /// <summary>
        /// Holds the misfired triggers found at start; they are paused and handed out one by one
        /// through GetNextTriggerToResume.
        /// </summary>
        private SchedulerPriorityQueue suspendedTriggers = new SchedulerPriorityQueue();
        /// <summary>
        /// How long a resumed misfired threat scan may run before the next suspended trigger is
        /// resumed anyway.
        /// </summary>
        private readonly TimeSpan misfiredThreatScanTimeOut = TimeSpan.FromHours(1);
        /// <summary>
        /// Cancels the pending timeout wait for the current threat scan. It is replaced each time a
        /// threat scan is resumed and nulled when that scan's completion arrives in time.
        /// </summary>
        private CancellationTokenSource misfiredThreatScanTimeOutCancelToken;

        /// <summary>
        /// Schedule id of the trigger last resumed from the queue. A completion for any other id is
        /// treated as having run outside the priority order.
        /// </summary>
        private string lastResumedScheduleId;

        /// <summary>
        /// Clears the scheduler context and stores the engine and boomerang handler under the keys
        /// Engine and Boomerang, so any earlier context entries are dropped.
        /// </summary>
        internal SchedulerHost(IScheduler scheduler, IEAEngineSchedulableMethods engine, IBoomerangHandler boomerang, CancellationToken cancelToken)
        {
            this.scheduler = scheduler;
            this.engine = engine;
            this.boomerang = boomerang;

            scheduler.Context.Clear();
            scheduler.Context.Add("Engine", this.engine);
            scheduler.Context.Add("Boomerang", this.boomerang);

            this.cancelToken = cancelToken;
        }
        public void Start()
        {
            // Blocks until StartAsync finishes. Wait with the token throws
            // OperationCanceledException if cancellation comes first; the other void wrappers
            // behave the same way.
            StartAsync().Wait(cancelToken);
        }

        public async Task StartAsync()
        {
            // A cancelled host never starts, and schedulerStarted stays false, so ShutdownAsync
            // will not call Shutdown.
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancelled, not starting scheduler");
                return;
            }
            if (!schedulerStarted)
            {
                log.Info("Starting scheduler");

                // Misfired triggers are found and paused while the scheduler is still idle. When
                // Start runs, the queued ones stay on hold and are released one at a time.
                await PrioritizeMisfiredTriggersAsync();

                await scheduler.Start(cancelToken);

                schedulerStarted = true;
            }
        }

        public void Shutdown()
        {
            ShutdownAsync().Wait(cancelToken);
        }

        public async Task ShutdownAsync()
        {
            try
            {
                if (schedulerStarted)
                {
                    // Passing true makes Quartz wait for running jobs to complete before shutdown
                    // returns.
                    await scheduler.Shutdown(true, cancelToken);
                }
            }
            catch (Exception error)
            {
                // Shutdown errors are logged at Info level and swallowed, so this method does not
                // rethrow them.
                log.Info("Error shutting down scheduler", error);
            }
        }

        public void ScheduleEngineJob<T>(string scheduleId, string jsonData, string rrule, MisfireInstructions misfireInstruction)
            where T : IJob
        {
            ScheduleEngineJobAsync<T>(scheduleId, jsonData, rrule, misfireInstruction).Wait(cancelToken);
        }

        public async Task ScheduleEngineJobAsync<T>(string scheduleId, string jsonData, string rrule, MisfireInstructions misfireInstruction) where T : IJob
        {
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, no new schedules");
                return;
            }
            // The lock is held through the existence check and the schedule or reschedule that
            // follows, and finally releases it even if parsing throws.
            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                // Engine and user jobs use the default group: the job is named by the schedule id
                // and the trigger base name is trig_<id>.
                var jobKey = GetJobKey(scheduleId);
                var triggerKey = GetTriggerKey(scheduleId);

                var parser = new RRuleParser();
                var recurrence = parser.ParseRRule(rrule);

                // An existing job is updated in place, with new data and rebuilt triggers, instead
                // of being scheduled a second time.
                if (await scheduler.CheckExists(jobKey, cancelToken))
                {
                    // Engine jobs carry no etag and no command name; both are stored as empty
                    // strings.
                    await RescheduleJobAsync<T>(jobKey, triggerKey, scheduleId, string.Empty, string.Empty, jsonData, recurrence, misfireInstruction);
                    return;
                }
                await ScheduleJobAsync<T>(jobKey, triggerKey, scheduleId, string.Empty, string.Empty, jsonData, recurrence, misfireInstruction);
            }
            finally
            {
                _asyncBarier.Release();
            }
        }

        public void ScheduleUserJob<T>(string scheduleId, CommandContext commandContext, string rrule, MisfireInstructions misfireInstruction)
            where T : IJob
        {
            ScheduleUserJobAsync<T>(scheduleId, commandContext, rrule, misfireInstruction).Wait(cancelToken);
        }

        public async Task ScheduleUserJobAsync<T>(string scheduleId, CommandContext commandContext, string rrule, MisfireInstructions misfireInstruction) where T : IJob
        {
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, no new user job schedules");
                return;
            }
            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                var jobKey = GetJobKey(scheduleId);
                var triggerKey = GetTriggerKey(scheduleId);

                var parser = new RRuleParser();
                var recurrence = parser.ParseRRule(rrule);

                if (await scheduler.CheckExists(jobKey, cancelToken))
                {
                    // The whole command context is serialized to JSON as the job data, and its
                    // Command becomes the stored command name.
                    await RescheduleJobAsync<T>(jobKey, triggerKey, scheduleId, string.Empty, commandContext.Command, JsonConvert.SerializeObject(commandContext), recurrence, misfireInstruction);
                    return;
                }
                await ScheduleJobAsync<T>(jobKey, triggerKey, scheduleId, string.Empty, commandContext.Command, JsonConvert.SerializeObject(commandContext), recurrence, misfireInstruction);
            }
            finally
            {
                _asyncBarier.Release();
            }
        }

        public void ScheduleCommands(IEnumerable<Schedule> schedules)
        {
            ScheduleCommandsAsync(schedules).Wait(cancelToken);
        }

        public async Task ScheduleCommandsAsync(IEnumerable<Schedule> schedules)
        {
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, no new schedule commands");
                return;
            }
            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                // Takes a snapshot of the current command-group schedules into schedulesToClear
                // before the loop marks which ones are still wanted.
                await StartSchedulingCommandsAsync();

                var parser = new RRuleParser();
                foreach (var s in schedules)
                {
                    var recurrence = parser.ParseRRule(s.RRule);
                    // Only Recover equal to true asks for one catch-up firing after a misfire.
                    // False or null maps to DoNothing, which also makes timeout data eligible.
                    var misfireInstruction = s.Recover == true ? MisfireInstructions.FireOnce : MisfireInstructions.DoNothing;
                    // Each schedule goes into the Command group and keeps its name. Schedules
                    // whose etag has not changed are left as they are inside this call.
                    await ScheduleCommandAsync(s.Id, s.Etag, s.Command, s.Data, recurrence, misfireInstruction, CommandGroup, s.Name);
                }

                // Deletes every command-group job that was absent from schedules. For example,
                // stored ids a, b, c and incoming a, c leave b to be removed.
                StopSchedulingCommands();
            }
            finally
            {
                _asyncBarier.Release();
            }
        }

        public void ScheduleCommand(ScheduledCommand command, MisfireInstructions misfireInstruction)
        {
            ScheduleCommandAsync(command, misfireInstruction).Wait(cancelToken);
        }

        public async Task ScheduleCommandAsync(ScheduledCommand command, MisfireInstructions misfireInstruction)
        {
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, no new schedule commands");
                return;
            }

            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                // Single commands go into the default group (null group), not Command, so
                // ClearCommands and the etag scan never see them. The recurrence is wrapped
                // directly instead of being parsed from an RRULE.
                await ScheduleCommandAsync(command.ScheduleId, command.ScheduleEtag, command.Command, command.CommandData, new ScheduleRecurrenceExt(command.Recurrence), misfireInstruction, null);
            }
            finally
            {
                _asyncBarier.Release();
            }
        }


        public void ClearCommands()
        {
            ClearCommandsAsync().Wait(cancelToken);
        }

        public async Task ClearCommandsAsync()
        {
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, do not clear schedule commands");
                return;
            }

            // Standby stops triggers from firing while jobs are deleted, and it is called before
            // the lock is taken.
            await scheduler.Standby(cancelToken);
            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                IReadOnlyCollection<JobKey> jobs;
                // DeleteJob also removes the triggers attached to each job.
                if ((jobs = await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(CommandGroup), cancelToken)) != null)
                {
                    foreach (var job in jobs)
                    {
                        await scheduler.DeleteJob(job, cancelToken);
                    }
                }
            }
            finally
            {
                _asyncBarier.Release();
            }
            // Resumes firing after the deletions. It runs whether or not StartAsync was called
            // earlier.
            await scheduler.Start(cancelToken);
        }

        public bool ScheduledCommandsChanged(IEnumerable<Schedule> scheduleEtags)
        {
            // Blocks on the async form through GetAwaiter().GetResult() rather than the
            // token-aware Wait used by the void wrappers.
            return ScheduledCommandsChangedAsync(scheduleEtags).GetAwaiter().GetResult();
        }

        public async Task<bool> ScheduledCommandsChangedAsync(IEnumerable<Schedule> scheduleEtags)
        {
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, do not check schedule commands changed");
                return false;
            }
            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                System.Collections.Generic.IEnumerable<Schedule> scheduledCommandETags;
                // Reports a change when either side is null, including when both are. Otherwise
                // the counts must agree and every stored entry must also appear in the incoming
                // set.
                if ((scheduledCommandETags = await GetScheduledCommandEtagsAsync()) == null && scheduleEtags != null)
                {
                    return true;
                }
                else if (scheduledCommandETags != null && scheduleEtags == null)
                {
                    return true;
                }
                else if (scheduledCommandETags == null && scheduleEtags == null)
                {
                    return true;
                }
                else if (scheduledCommandETags.Count() != scheduleEtags.Count())
                {
                    return true;
                }
                else if (scheduledCommandETags.Intersect(scheduleEtags).Count() != scheduledCommandETags.Count())
                {
                    return true;
                }
            }
            finally
            {
                _asyncBarier.Release();
            }
            // Reached only when both the counts and the membership match.
            return false;
        }

        public IEnumerable<Schedule> GetScheduledCommandEtags()
        {
            return GetScheduledCommandEtagsAsync().GetAwaiter().GetResult();
        }

        public async Task<IEnumerable<Schedule>> GetScheduledCommandEtagsAsync()
        {
            // On cancellation an empty list is returned, not null.
            var scheduledCommandETags = new List<Schedule>();
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, do not get schedule command etags");
                return scheduledCommandETags;
            }

            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                IReadOnlyCollection<JobKey> jobs;
                if ((jobs = await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(CommandGroup), cancelToken)) != null)
                {
                    foreach (var job in jobs)
                    {
                        // The id and etag come from the first trigger's data when present,
                        // otherwise from the job data.
                        var scheduleIdEtag = await GetScheduleIdAndEtagAsync(job);
                        Schedule schedule = new Schedule() { Id = scheduleIdEtag.Item1, Etag = scheduleIdEtag.Item2 };
                        scheduledCommandETags.Add(schedule);
                    }
                }
            }
            finally
            {
                _asyncBarier.Release();
            }

            return scheduledCommandETags;
        }

        public bool RemoveScheduledJob(string scheduleId, string group = "")
        {
            return RemoveScheduledJobAsync(scheduleId, group).GetAwaiter().GetResult();
        }

        public async Task<bool> RemoveScheduledJobAsync(string scheduleId, string group = "")
        {
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, do not remove schedule job");
                return false;
            }
            var removed = false;

            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                // An empty group means Quartz's default group, matching how engine and user jobs
                // and single commands are keyed.
                var jobKey = GetJobKey(scheduleId, group);
                if (await scheduler.CheckExists(jobKey, cancelToken))
                {
                    await scheduler.DeleteJob(jobKey, cancelToken);
                    removed = true;
                }
            }
            finally
            {
                _asyncBarier.Release();
            }
            return removed;
        }

        public bool IsScheduled(string scheduleId, string group = "")
        {
            return IsScheduledAsync(scheduleId, group).GetAwaiter().GetResult();
        }

        public async Task<bool> IsScheduledAsync(string scheduleId, string group = "")
        {
            // A schedule's triggers are named trig_<id>_<n>; its job lives as long as one of them.
            return await scheduler.CheckExists(GetJobKey(scheduleId, group), cancelToken);
        }

        public ITrigger GetTrigger(string scheduleId, string group = "")
        {
            return GetTriggerAsync(scheduleId, group).GetAwaiter().GetResult();
        }

        public async Task<ITrigger> GetTriggerAsync(string scheduleId, string group = "")
        {
            // Returns null when cancelled, and also when the first trigger does not exist.
            if (cancelToken.IsCancellationRequested)
            {
                return null;
            }
            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                // The schedule's first trigger: they are named trig_<id>_<n> from 1.
                var triggerKey = GetTriggerKey($"{scheduleId}_1", group);
                if (await scheduler.CheckExists(triggerKey, cancelToken))
                {
                    var trigger = await scheduler.GetTrigger(triggerKey, cancelToken);
                    return trigger;
                }
                return null;
            }
            finally
            {
                _asyncBarier.Release();
            }
        }

        public bool IsReschedulingMisfiredJobs => isReschedulingMisfiredJobs;

        public void ResumeNextMisfiredJob(string completedCommand, string scheduleId)
        {
            ResumeNextMisfiredJobAsync(completedCommand, scheduleId).Wait(cancelToken);
        }

        public async Task ResumeNextMisfiredJobAsync(string completedCommand, string scheduleId)
        {
            // Commands are matched in lower case; for example, Command.Threat.Scan becomes
            // command.threat.scan before the SupportedCommands check. Null and empty commands end
            // here as well.
            var command = completedCommand?.ToLower();
            if (string.IsNullOrEmpty(command) || !SchedulerPriorityQueue.SupportedCommands.Contains(command))
            {
                log.Debug($"Command {command} is not prioritized within scheduler's startup phase, thus no special handling is required.");
                return;
            }

            await ResumeNextMisfiredJobAsync(command, scheduleId, false);
        }

        /// <summary>
        /// Shared core for three callers: completion reports, the first call from
        /// PrioritizeMisfiredTriggersAsync (both arguments null), and the threat scan timeout
        /// (threatScanTimedOut true).
        /// </summary>
        private async Task ResumeNextMisfiredJobAsync(string completedCommand, string scheduleId, bool threatScanTimedOut)
        {
            await _asyncBarier.AcquireAsync(cancelToken);
            try
            {
                // check if current command has priority assigned.
                if (!string.IsNullOrEmpty(completedCommand))
                {
                    // If command is of same ScheduleId - it is prioritized by scheduler itself - nothing to do then. Otherwise exclude it from priority queue.
                    if (string.IsNullOrEmpty(scheduleId) || !lastResumedScheduleId.Equals(scheduleId, StringComparison.OrdinalIgnoreCase))
                    {
                        // This branch also covers a completion with no schedule id. The queue is
                        // notified and this call ends without resuming anything.
                        log.Info($"Command {completedCommand} will be excluded from priority queue, since equivalent command has been completed regardless priority queue.");
                        suspendedTriggers.CommandCompletedWithoutPriority(completedCommand);
                        return;
                    }

                    // Abort potential time out callback for ThreatScan if necessary.
                    if (!threatScanTimedOut && misfiredThreatScanTimeOutCancelToken != null)
                    {
                        // A completion that arrives in time cancels the one-hour wait, so that
                        // wait cannot resume a second trigger later. The timeout path passes true
                        // and skips this step.
                        misfiredThreatScanTimeOutCancelToken.Cancel();
                        misfiredThreatScanTimeOutCancelToken = null;
                    }
                }

                // resume next suspended trigger (if any left).
                var resumeSucceeded = false;
                // The queue picks the next trigger from the completed command; the first call
                // passes null.
                var nextTrg = suspendedTriggers.GetNextTriggerToResume(completedCommand);
                while (nextTrg != null && !resumeSucceeded)
                {
                    // A trigger that is no longer Paused returns false and is skipped, and the
                    // loop asks the queue for another.
                    resumeSucceeded = await ResumeMisfiredTriggerAsync(nextTrg, threatScanTimedOut);
                    if (!resumeSucceeded)
                    {
                        // that means that trigger is not in suspended state
                        nextTrg = suspendedTriggers.GetNextTriggerToResume(completedCommand);
                    }
                    // if trigger was successfully resumed - schedule time out callback for ThreatScan if necessary.
                    else if (nextTrg.CommandName.Equals("command.threat.scan"))
                    {
                        // create cancellation token linked to local cancelation too.
                        misfiredThreatScanTimeOutCancelToken = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
                        // Linked to the host token, so host cancellation also ends the timeout
                        // wait.
                        var combinedToken = misfiredThreatScanTimeOutCancelToken.Token;

                        // Not awaited: the wait runs on its own long-running task, so this method
                        // can return and release the lock at once.
                        Task.Factory.StartNew(() => MsfiredThreatScanTimedOut(nextTrg.ScheduleId, combinedToken), combinedToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                }

                // if all triggers were handled - finilize priotization and revert to regular execution.
                if (nextTrg == null)
                {
                    // An exhausted queue ends prioritisation either way.
                    // ResumeAllMisfiredTriggersAsync then resumes anything still paused and clears
                    // isReschedulingMisfiredJobs.
                    if (suspendedTriggers.AllGroupsAreProcessed)
                    {
                        log.Info("Done prioritizing misfired triggers within scheduler startup phase.");
                    }
                    // something wrong - resume all left triggers just in case
                    else
                    {
                        log.Warn("Failed to prioritize misfired triggers - restoring all suspended triggers");
                    }
                    await ResumeAllMisfiredTriggersAsync();
                }
            }
            catch (Exception e)
            {
                // On any failure the method falls back to resuming every suspended trigger, and
                // errors from that fallback are ignored.
                log.Error($"Failed to resume next misfired trigger for command: {completedCommand}, timeout: {threatScanTimedOut}", e);
                try
                {
                    await ResumeAllMisfiredTriggersAsync();
                }
                catch (Exception) { }
            }
            finally
            {
                _asyncBarier.Release();
            }
        }

        private TriggerKey GetTriggerKey(string name, string group = "")
        {
            // For example, name abc with group Command gives trigger trig_abc in group Command.
            // Without a group, Quartz's default group is used.
            return string.IsNullOrEmpty(group) ? new TriggerKey(TriggerPrefix + name) : new TriggerKey(TriggerPrefix + name, group);
        }

        private JobKey GetJobKey(string name, string group = "")
        {
            // Job names carry no prefix, so job abc pairs with triggers trig_abc_<n>.
            return string.IsNullOrEmpty(group) ? new JobKey(name) : new JobKey(name, group);
        }

        private async Task StartSchedulingCommandsAsync()
        {
            var scheduledCommandETags = await GetScheduledCommandEtagsAsync();
            // Keyed by the schedule id read from the job or trigger data of each command-group
            // job.
            schedulesToClear = scheduledCommandETags.ToDictionary(x => x.Id, x => x);
        }

        private void StopSchedulingCommands()
        {
            // On cancellation, stale schedules are kept rather than removed.
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, do not remove existing schedules to clear");
                return;
            }

            foreach (var i in schedulesToClear)
            {
                // Goes through the public blocking RemoveScheduledJob for each remaining id.
                RemoveScheduledJob(i.Value.Id, CommandGroup);
            }
        }

        private async Task ScheduleCommandAsync(string scheduleId, string scheduleEtag, string command, string jsonData, ScheduleRecurrenceExt recurrence, MisfireInstructions misfireInstruction, string scheduleGroup, string scheduleName = null)
        {
            if (cancelToken.IsCancellationRequested)
            {
                log.Info("Cancellation requested, no new schedules");
                return;
            }
            // Timeout data is added only for schedules that skip misfires and only for commands
            // that ScheduleTimeoutHelper supports.
            if (misfireInstruction == MisfireInstructions.DoNothing && ScheduleTimeoutHelper.DoesScheduledCommandSupportTimeout(command))
            {
                jsonData = ScheduleTimeoutHelper.AddScheduleTimeoutToJsonData(command, jsonData);
            }

            var jobKey = GetJobKey(scheduleId, scheduleGroup);
            var triggerKey = GetTriggerKey(scheduleId, scheduleGroup);

            if (await scheduler.CheckExists(jobKey, cancelToken))
            {
                log.Debug($"Schedule already exists: {scheduleId}");

                // Marks this id as still wanted, so StopSchedulingCommands keeps it.
                schedulesToClear.Remove(scheduleId);
                var scheduleIdEtag = await GetScheduleIdAndEtagAsync(jobKey);
                // An equal etag, compared without regard to case, means nothing changed, so the
                // job and its triggers are left untouched.
                if (scheduleIdEtag.Item2.Equals(scheduleEtag, StringComparison.OrdinalIgnoreCase))
                {
                    log.Debug($"Schedule Etags are same: {scheduleId} - {scheduleEtag}");
                    return;
                }
                log.Debug($"Schedule Etags are different: {scheduleId}");

                await RescheduleJobAsync<ScheduledCommandJob>(jobKey, triggerKey, scheduleId, scheduleEtag, command, jsonData, recurrence, misfireInstruction, scheduleName);
            }
            else
            {
                await ScheduleJobAsync<ScheduledCommandJob>(jobKey, triggerKey, scheduleId, scheduleEtag, command, jsonData, recurrence, misfireInstruction, scheduleName);
            }
        }

        private async Task ScheduleJobAsync<T>(JobKey jobKey, TriggerKey triggerKey, string scheduleId, string scheduleEtag, string command, string jsonData, ScheduleRecurrenceExt recurrence, MisfireInstructions misfireInstruction, string scheduleName = null)
            where T : IJob
        {
            log.Debug($"Scheduling job: {scheduleId} - {scheduleEtag} - {command}");

            // These five data keys are what GetScheduleIdAndEtagAsync and
            // PrioritizeMisfiredTriggersAsync read back from the job later.
            IJobDetail job = JobBuilder.Create<T>()
                .WithIdentity(jobKey)
                .UsingJobData("scheduleId", scheduleId)
                .UsingJobData("scheduleEtag", scheduleEtag)
                .UsingJobData("scheduleName", scheduleName)
                .UsingJobData("command", command)
                .UsingJobData("data", jsonData)
                .Build();

            var triggers = new HashSet<ITrigger>();
            var index = 1;
            // Builds one trigger per start date the recurrence returns, numbered from 1:
            // trig_<id>_1, trig_<id>_2 and so on.
            foreach (var start in recurrence.GetScheduleStartDates())
            {
                var builder = TriggerBuilder.Create()
                    .StartAt(start);
                // A Count of 1 gives a one-shot trigger with no end and no interval. Any other
                // Count gives a calendar interval trigger that stops at recurrence.End.
                if (recurrence.Count != 1)
                {
                    builder = builder
                        .EndAt(recurrence.End)
                        .WithCalendarIntervalSchedule(x =>
                            BuildSchedule(x, recurrence, misfireInstruction));
                }

                // Create temp trigger to evaluate 
                var tempTrigger = builder.Build();
                // A start date in the past is moved to the next fire time after now. For example,
                // a daily trigger that started three days ago at 09:00 starts at the next 09:00
                // after now.
                var startTime = CalculateNewStart(tempTrigger, start);
                var triggerKeyWithIndex = new TriggerKey($"{triggerKey.Name}_{index}", triggerKey.Group);
                // Rebuilt from the temporary trigger so the same schedule is kept, with the
                // adjusted start, the job and the indexed key.
                builder = tempTrigger.GetTriggerBuilder()
                    .ForJob(job)
                    .WithIdentity(triggerKeyWithIndex)
                    .StartAt(startTime);
                triggers.Add(builder.Build());

                index++;
            }

            // Replace is false because this path is reached only when the job did not exist.
            await scheduler.ScheduleJob(job, triggers, false, cancelToken);
            // Existence is checked again only to log the outcome; an unsuccessful schedule is
            // logged, not thrown.
            if (await scheduler.CheckExists(jobKey, cancelToken))
            {
                log.Debug($"Success scheduling of schedule: {scheduleId} {command}");
                return;
            }

            log.Info($"Unsuccessful scheduling of schedule: {scheduleId} {command}");
        }

        private async Task RescheduleJobAsync<T>(JobKey jobKey, TriggerKey triggerKey, string scheduleId, string scheduleEtag, string command, string jsonData, ScheduleRecurrenceExt recurrence, MisfireInstructions misfireInstruction, string scheduleName = null)
            where T : IJob
        {
            log.Debug($"Rescheduling job: {scheduleId} - {scheduleEtag} - {command}");

            // The stored JobDetail is edited here and saved again below with replace set to true.
            var jobDetail = await scheduler.GetJobDetail(jobKey, cancelToken);
            jobDetail.JobDataMap["scheduleId"] = scheduleId;
            jobDetail.JobDataMap["scheduleEtag"] = scheduleEtag;
            jobDetail.JobDataMap["scheduleName"] = scheduleName;
            jobDetail.JobDataMap["command"] = command;
            jobDetail.JobDataMap["data"] = jsonData;

            // Get any existing triggers from job.
            IList<ITrigger> existingTriggers = new List<ITrigger>();
            try
            {
                var triggers = await scheduler.GetTriggersOfJob(jobKey, cancelToken);
                existingTriggers = triggers.ToList();
            }
            catch (Exception error)
            {
                // If listing the triggers fails, no old triggers are unscheduled later; only
                // triggers with matching keys get replaced.
                log.Info("Failed to retrieve existing triggers.", error);
            }

            var newTriggers = new HashSet<ITrigger>();
            var index = 1;
            foreach (var start in recurrence.GetScheduleStartDates())
            {
                var builder = TriggerBuilder.Create()
                    .StartAt(start);
                if (recurrence.Count != 1)
                {
                    builder = builder
                        .EndAt(recurrence.End)
                        .WithCalendarIntervalSchedule(x =>
                            BuildSchedule(x, recurrence, misfireInstruction));
                }

                // Create temp trigger to evaluate 
                var tempTrigger = builder.Build();
                var startTime = CalculateNewStart(tempTrigger, start);
                //setup new trigger
                var triggerKeyWithIndex = new TriggerKey($"{triggerKey.Name}_{index}", triggerKey.Group);
                // Unlike ScheduleJobAsync, the data is also copied onto each trigger, and
                // GetScheduleIdAndEtagAsync prefers the trigger's copy over the job's.
                builder = tempTrigger.GetTriggerBuilder()
                    .ForJob(jobDetail)
                    .WithIdentity(triggerKeyWithIndex)
                    .StartAt(startTime)
                    .UsingJobData("scheduleId", scheduleId)
                    .UsingJobData("scheduleEtag", scheduleEtag)
                    .UsingJobData("scheduleName", scheduleName)
                    .UsingJobData("command", command)
                    .UsingJobData("data", jsonData);
                newTriggers.Add(builder.Build());

                //clear a trigger from list to preserve
                var oldTrigger = existingTriggers.Where(t => t.Key.Name.Equals(triggerKeyWithIndex.Name, StringComparison.InvariantCultureIgnoreCase) && t.Key.Group.Equals(triggerKeyWithIndex.Group, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (oldTrigger != null)
                {
                    existingTriggers.Remove(oldTrigger);
                }

                index++;
            }

            // add new triggers and clean up old
            await scheduler.ScheduleJob(jobDetail, newTriggers, true, cancelToken);
            // The leftovers are triggers whose index no longer exists. For example, old
            // trig_x_1..3 and new trig_x_1..2 leave trig_x_3 to unschedule.
            if (existingTriggers.Count() > 0)
            {
                await scheduler.UnscheduleJobs(existingTriggers.Select(t => t.Key).ToArray(), cancelToken);
            }

            if (await scheduler.CheckExists(jobKey, cancelToken))
            {
                log.Debug($"Success rescheduling of schedule: {scheduleId} {command}");
                return;
            }

            log.Info($"Unsuccessful rescheduling of schedule: {scheduleId} {command}");
        }

        /// <summary>
        /// Future starts pass through unchanged. If a past trigger has no fire time after now, the
        /// past start is kept.
        /// </summary>
        private DateTime CalculateNewStart(ITrigger tempTrigger, DateTime start)
        {
            var newStart = start;
            if (start < DateTime.UtcNow)
            {
                var next = tempTrigger.GetFireTimeAfter(DateTime.UtcNow);
                if (next.HasValue)
                {
                    // DateTimeOffset.DateTime drops the offset and keeps the clock time in that
                    // offset.
                    newStart = next.Value.DateTime;
                }
            }

            return newStart;
        }

        // Build a calendar interval schedule depending on set frequency
        private void BuildSchedule(CalendarIntervalScheduleBuilder builder, ScheduleRecurrenceExt recurrence, MisfireInstructions misfireInstruction)
        {
            // A null Interval means every 1 unit. Preserving the hour of day keeps the firing hour
            // fixed across daylight saving shifts, and frequencies not listed here set no
            // interval.
            switch (recurrence.Frequency)
            {
                case ScheduleFrequency.MINUTELY:
                    builder = builder
                        .PreserveHourOfDayAcrossDaylightSavings(true)
                        .WithIntervalInMinutes(recurrence.Interval ?? 1);
                    break;
                case ScheduleFrequency.DAILY:
                    builder = builder
                        .PreserveHourOfDayAcrossDaylightSavings(true)
                        .WithIntervalInDays(recurrence.Interval ?? 1);
                    break;
                case ScheduleFrequency.HOURLY:
                    builder = builder
                        .PreserveHourOfDayAcrossDaylightSavings(true)
                        .WithIntervalInHours(recurrence.Interval ?? 1);
                    break;
                case ScheduleFrequency.WEEKLY:
                    builder = builder
                        .PreserveHourOfDayAcrossDaylightSavings(true)
                        .WithIntervalInWeeks(recurrence.Interval ?? 1);
                    break;
                case ScheduleFrequency.MONTHLY:
                    builder = builder
                        .PreserveHourOfDayAcrossDaylightSavings(true)
                        .WithIntervalInMonths(recurrence.Interval ?? 1);
                    break;
            }

            // FireOnce maps to fire-and-proceed (one catch-up firing). FireAll maps to ignoring
            // misfires (each missed firing runs), and DoNothing skips missed firings.
            switch (misfireInstruction)
            {
                case MisfireInstructions.DoNothing:
                    builder = builder.WithMisfireHandlingInstructionDoNothing();
                    break;
                case MisfireInstructions.FireOnce:
                    builder = builder.WithMisfireHandlingInstructionFireAndProceed();
                    break;
                case MisfireInstructions.FireAll:
                    builder = builder.WithMisfireHandlingInstructionIgnoreMisfires();
                    break;
                default:
                    break;
            }
        }

        private async Task<Tuple<string, string>> GetScheduleIdAndEtagAsync(JobKey jobKey)
        {
            string scheduleId = "";
            string scheduleEtag = "";
            var jobDetail = await scheduler.GetJobDetail(jobKey, cancelToken);
            var jobDataMap = jobDetail.JobDataMap;
            // The job data supplies the defaults, which the first trigger's values below may
            // override.
            scheduleId = jobDataMap["scheduleId"].ToString();
            scheduleEtag = jobDataMap["scheduleEtag"].ToString();

            // Here we get from the first trigger and not jobdetail, as jobdetail potentially is out of sync with triggers.
            var triggers = (await scheduler.GetTriggersOfJob(jobKey, cancelToken))?.ToList();
            if (triggers != null && triggers.Count > 0 && triggers[0].JobDataMap != null)
            {
                jobDataMap = triggers[0].JobDataMap;
                var triggerScheduleId = jobDataMap["scheduleId"];
                var triggerscheduleEtag = jobDataMap["scheduleEtag"];
                // Each trigger value replaces the job value only when it is non-null.
                if (triggerScheduleId != null)
                {
                    scheduleId = triggerScheduleId.ToString();
                }
                if (triggerscheduleEtag != null)
                {
                    scheduleEtag = triggerscheduleEtag.ToString();
                }
            }
            return new Tuple<string, string>(scheduleId, scheduleEtag);
        }

        /// <summary>
        /// Called once from StartAsync before the scheduler starts; failures and cancellation are
        /// logged and do not stop the start.
        /// </summary>
        private async Task PrioritizeMisfiredTriggersAsync()
        {
            try
            {
                // Resumes paused jobs in all groups before the scan.
                await scheduler.ResumeJobs(GroupMatcher<JobKey>.AnyGroup(), cancelToken);

                var now = DateTime.UtcNow;
                var triggerKeys = await scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.AnyGroup(), cancelToken);
                // Found detailed info about misfired job within scheduler
                foreach (var triggerKey in triggerKeys)
                {
                    var trigger = await scheduler.GetTrigger(triggerKey, cancelToken);
                    var nextFireTime = trigger.GetNextFireTimeUtc();
                    // A trigger counts as misfired when its next fire time is at or before now and
                    // its instruction is not DoNothing. For example, next fire at 08:00 with now
                    // at 09:00 and fire-and-proceed qualifies.
                    if ((nextFireTime != null) && !(now < nextFireTime) && (trigger.MisfireInstruction != Quartz.MisfireInstruction.CalendarIntervalTrigger.DoNothing))
                    {
                        var trgJob = await scheduler.GetJobDetail(trigger.JobKey, cancelToken);
                        var trgInfo = new TriggerInfo()
                        {
                            TriggerKey = triggerKey,
                            JobKey = trigger.JobKey,
                            NextFireTime = nextFireTime.Value,
                            ScheduleId = trgJob.JobDataMap["scheduleId"].ToString(),
                            ScheduleEtag = trgJob.JobDataMap["scheduleEtag"].ToString(),
                            ScheduleName = trgJob.JobDataMap["scheduleName"]?.ToString(),
                            CommandName = trgJob.JobDataMap["command"].ToString()
                        };

                        suspendedTriggers.Enqueue(trgInfo);
                    }
                }

                // If no misfired triggers are present - continue as usual.
                if (suspendedTriggers.GroupsToPrioritize < 2)
                {
                    log.Info("No need to prioritize misfired triggers - thus continue in regular fashion.");
                    return;
                }

                isReschedulingMisfiredJobs = true;

                // Pause all triggers we want to prioritize.
                foreach (var trgInfo in suspendedTriggers.AllTriggers)
                {
                    // Every queued trigger is paused before any is resumed, so only the one chosen
                    // next can fire.
                    await scheduler.PauseTrigger(trgInfo.TriggerKey, cancelToken);
                    log.Info($"Trigger was put on hold. {trgInfo.ToTriggerInfoString()}");
                }

                // Resume the highest prioritized one
                await ResumeNextMisfiredJobAsync(null, null, false);
            }
            catch (TaskCanceledException)
            {
                isReschedulingMisfiredJobs = false;
                log.Debug("Misfired triggers' prioritization has beed canceled.");
            }
            catch (Exception e)
            {
                isReschedulingMisfiredJobs = false;
                log.Error("Failed to prioritize misfired triggers prior to schedule start.", e);
            }
        }

        /// <summary>
        /// If the hour passes without cancellation, the threat scan is reported as completed with
        /// the timeout flag set. That resumes the next trigger without cancelling this wait's token
        /// source.
        /// </summary>
        private async Task MsfiredThreatScanTimedOut(string scheduleId, CancellationToken cancelToken)
        {
            try
            {
                await Task.Delay(misfiredThreatScanTimeOut, cancelToken);
                log.Info("Misfired ThreatScan command timmed out.");
                await ResumeNextMisfiredJobAsync("command.threat.scan", scheduleId, true);
            }
            catch (TaskCanceledException)
            {
                log.Debug("Timeout for ThreatScan command was canceled.");
            }


        }

        /// <summary>
        /// Returns false without resuming when the trigger is not Paused. On success it records the
        /// schedule id, so the matching completion is recognised later.
        /// </summary>
        private async Task<bool> ResumeMisfiredTriggerAsync(TriggerInfo trgToResume, bool prevCommandTimedOut)
        {
            // validate that trigger is suspended and was not resumed.
            if (!await ValidateSuspendedTriggerAsync(trgToResume.TriggerKey))
            {
                return false;
            }
            
            var reason = prevCommandTimedOut ? "previous command timed out" : "regular way";
            log.Info($"Resuming next misfired trigger(reason - {reason}). {trgToResume.ToTriggerInfoString()}");
            await scheduler.ResumeTrigger(trgToResume.TriggerKey, cancelToken);
            lastResumedScheduleId = trgToResume.ScheduleId;
            return true;
        }

        private async Task ResumeAllMisfiredTriggersAsync()
        {
            // Clears the flag first. Each trigger is tried on its own, so one failure does not
            // stop the rest, and triggers that are not paused are skipped.
            isReschedulingMisfiredJobs = false;
            foreach (var trg in suspendedTriggers.AllTriggers)
            {
                try
                {
                    if (!await ValidateSuspendedTriggerAsync(trg.TriggerKey))
                    {
                        continue;
                    }

                    // Resume triggers (regular execution will follow). 
                    await scheduler.ResumeTrigger(trg.TriggerKey, cancelToken);
                    log.Info($"Trigger resumed(Resuming everything left in queue). {trg.ToTriggerInfoString()}");
                }
                catch (Exception e)
                {
                    log.Error($"Failed to resume suspended trigger. {trg.ToTriggerInfoString()}", e);
                }
            }
        }

        private async Task<bool> ValidateSuspendedTriggerAsync(TriggerKey triggerKey)
        {
            var state = await scheduler.GetTriggerState(triggerKey, cancelToken);
            // Any state other than Paused, such as Normal, Complete, or None for a deleted
            // trigger, counts as not suspended.
            if (state != TriggerState.Paused)
            {
                log.Info($"Wrong trigger state - expected: {TriggerState.Paused}, received: {state}. TriggerKey: {triggerKey} ");
                return false;
            }
            return true;
        }

        /// <summary>
        /// int.MinValue means the value has not been read yet. The first get blocks on the
        /// scheduler metadata and caches the pool size.
        /// </summary>
        private int _threadPoolSize = int.MinValue;
        public int ThreadPoolSize
        {
            get
            {
                if (_threadPoolSize == int.MinValue)
                {
                    var meta = scheduler.GetMetaData().GetAwaiter().GetResult();
                    _threadPoolSize = meta.ThreadPoolSize;
                }
                return _threadPoolSize;
            }
        }

        public int ActiveJobsCount
        {
            get
            {
                // Blocks on the scheduler each time it is read; the value is not cached.
                var jobs = scheduler.GetCurrentlyExecutingJobs().GetAwaiter().GetResult();

                return jobs.Count;
            }
        }
    }
}
