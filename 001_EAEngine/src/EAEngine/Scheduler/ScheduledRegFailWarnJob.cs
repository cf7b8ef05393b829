/*
 * Quartz job that asks the engine to update the registration status when it fires; its log text
 * calls this a registration failure notice. Execute reads only Engine and ScheduleId, not
 * Boomerang, Data or Command. A null engine ends the run early with a completed task. An error
 * from the engine call is logged at Warn and swallowed. Any other exception gives a faulted task.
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
    public class ScheduledRegFailWarnJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger("ScheduledRegFailWarnJob");

        public IBoomerangHandler Boomerang { get; set; }

        public IEAEngineSchedulableMethods Engine { get; set; }

        public string ScheduleId { get; set; }

        public string Data { get; set; }

        public string Command { get; set; }
        
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                log.Debug($"Execute: {context.JobDetail.Key} :");
                log.Info("Starting schedule for Registration Failure Notification: " + ScheduleId);
                log.Debug($"  Misfire Setting: {context.Trigger.MisfireInstruction}");
                // The run ends with a completed task rather than a faulted one, so a missing
                // engine counts as a normal run.
                if( Engine == null )
                {
                    log.Warn("Failed to notify user regarding Registration failure due to invalid Engine's ref.");
                    return Task.CompletedTask;
                }
                try
                {
                    Engine.FireUpdateRegistrationStatus();
                }
                catch (Exception e)
                {
                    // Logged at Warn, unlike the other jobs, which log call failures at Info; the
                    // run still completes.
                    log.Warn("Failed to notify user regarding Registration failure due to an error.", e);
                }
            }
            catch (Exception e)
            {
                log.Warn("Failed to notify user regarding Registration failure due to an error.", e);
                // Covers exceptions from logging or from reading the trigger.
                return Task.FromException(e);
            }

            return Task.CompletedTask;
        }
    }
}
