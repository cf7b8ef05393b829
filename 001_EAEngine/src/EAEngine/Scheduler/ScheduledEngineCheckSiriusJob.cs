/*
 * Quartz job that asks the engine to check sirius each time it fires. ScheduleId is used only in
 * log text. A missing engine leads only to a warning. An exception from the request is logged at
 * Info and swallowed, so the task completes. Any other exception gives a faulted task.
 */
using log4net;
using BribeTro;
using System;
using System.Threading.Tasks;
using Quartz;

namespace EAEngine.Scheduler
{
    public class ScheduledEngineCheckSiriusJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger("ScheduledEngineCheckSiriusJob");

        /// <summary>
        /// If this is null when Execute runs, nothing is requested.
        /// </summary>
        public IEAEngineSchedulableMethods Engine { get; set; }

        public string ScheduleId { get; set; }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                log.Debug($"Execute: {context.JobDetail.Key} :");
                log.Info("Starting schedule: Engine checking sirius, " + ScheduleId);
                if (Engine != null)
                {
                    try
                    {
                        Engine.RequestCheckSirius();
                    }
                    catch(Exception e)
                    {
                        // The failure is not passed on, so the returned task still completes.
                        log.Info("An exception occurred during executing a scheduled engine checking of sirius", e);
                    }
                }
                else
                {
                    log.Warn("Scheduled engine checking of sirius does not have a valid engine object");
                }
            }
            catch (Exception e)
            {
                log.Warn("Scheduled engine checking of sirius experienced an exception", e);
                // Covers exceptions from logging or from the context.
                return Task.FromException(e);
            }

            return Task.CompletedTask;
        }
    }
}
