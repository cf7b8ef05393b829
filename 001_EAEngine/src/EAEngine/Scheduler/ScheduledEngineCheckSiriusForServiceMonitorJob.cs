/*
 * Quartz job that asks the engine to check sirius for the service monitor each time it fires.
 * ScheduleId is used only in log text. If no engine is set, a warning is logged and nothing is
 * requested. Exceptions from the request are logged at Info and swallowed, so the task completes.
 * Any other exception gives a faulted task.
 */
using log4net;
using BribeTro;
using System;
using System.Threading.Tasks;
using Quartz;

namespace EAEngine.Scheduler
{
    public class ScheduledEngineCheckSiriusForServiceMonitorJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger("ScheduledEngineCheckSiriusForServiceMonitorJob");

        /// <summary>
        /// Must be set before Execute runs; if it is null, the run only logs a warning.
        /// </summary>
        public IEAEngineSchedulableMethods Engine { get; set; }

        public string ScheduleId { get; set; }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                log.Debug($"Execute: {context.JobDetail.Key} :");
                log.Info("Starting schedule: Engine checking sirius for service monitor, " + ScheduleId);
                if (Engine != null)
                {
                    try
                    {
                        Engine.RequestCheckSiriusForServiceMonitor();
                    }
                    catch(Exception e)
                    {
                        // Swallowed, so Quartz treats this run as a success.
                        log.Info("An exception occurred during executing a scheduled engine checking of sirius for the service monitor", e);
                    }
                }
                else
                {
                    log.Warn("Scheduled engine checking of sirius for service monitor does not have a valid engine object");
                }
            }
            catch (Exception e)
            {
                log.Warn("Scheduled engine checking of sirius for service monitor experienced an exception", e);
                // Reached only by exceptions outside the engine call, such as from logging or
                // reading the job key.
                return Task.FromException(e);
            }

            return Task.CompletedTask;
        }
    }
}
