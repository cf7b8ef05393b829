/*
 * Fires a one-time initial scan. Data holds a CommandContext as JSON, which is deserialized and
 * passed to the Boomerang handler. After that, the engine is given the current local time as the
 * initial scan date. Whatever the outcome, the finally block asks the scheduler to delete this
 * job's key.
 */
using EAEngine.Boomerang;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Quartz;

namespace EAEngine.Scheduler
{
    /// <summary>
    ///  Scheduled command that will be executed only once per EAEngine installation.
    /// </summary>
    public class ScheduledInitialScanJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger("ScheduledInitialScanJob");

        public IBoomerangHandler Boomerang { get; set; }

        /// <summary>
        /// Used only after FireCommand returns, to record when the initial scan ran.
        /// </summary>
        public IEAEngineSchedulableMethods Engine { get; set; }

        public string ScheduleId { get; set; }

        public string Data { get; set; }

        public string Command { get; set; }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                log.Debug($"Execute: {context.JobDetail.Key} :");
                log.Info("Starting schedule for initial scan: " + Command + ", " + ScheduleId);
                log.Debug($"  Data: {Data}");
                log.Debug($"  Misfire Setting: {context.Trigger.MisfireInstruction}");
                // Unwrap Json object here
                CommandContext cc = JsonConvert.DeserializeObject<CommandContext>(Data);
                // Deserialization runs before this check. So malformed Data faults the task even
                // when no handler is set, and the finally block still requests deletion.
                if (Boomerang != null)
                {
                    try
                    {
                        // The scan date is set only if FireCommand returns without throwing. If
                        // the handler fails, the date stays unset, yet deletion is still
                        // requested.
                        Boomerang.FireCommand(cc);

                        // Indicate the engine that an initial scan with the job data has been completed.
                        Engine.SetInitialScanDateSetting(DateTime.Now);
                    }
                    catch (Exception e)
                    {
                        // Swallowed here, so the task completes normally.
                        log.Info("An exception occurred during executing a scheduled initial scan: " + ScheduleId + " - " + Command, e);
                    }
                }
                else
                {
                    log.Warn("Scheduled initial scan (" + ScheduleId + " - " + Command + ") does not have a valid boomerang handler");
                }
            }
            catch (Exception e)
            {
                log.Warn("Scheduled initial scan experienced an exception", e);
                return Task.FromException(e);
            }
            finally
            {
                // Runs after either return, including the faulted one, so each run ends by
                // requesting deletion of its own job key.
                try
                {
                    // Make sure to remove this job from the schedule
                    context.Scheduler.DeleteJob(context.JobDetail.Key);
                }
                catch (Exception) {
                    // A failed deletion is logged only at Debug and does not change the returned
                    // task.
                    log.Debug("Failed to delete InitialScan job from the schedule due to an error.");
                }
            }

            return Task.CompletedTask;
        }
    }
}
