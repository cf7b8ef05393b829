/*
 * Quartz job that refreshes the engine's policy and blocks until the refresh ends. ScheduleId is
 * used only in log text. A missing engine leads only to a warning. A failed refresh is logged at
 * Info and swallowed. Any other exception gives a faulted task.
 */
using log4net;
using BribeTro;
using System;
using System.Threading.Tasks;
using Quartz;

namespace EAEngine.Scheduler
{
    public class ScheduledEngineRefreshPolicyJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger("ScheduledEngineRefreshPolicyJob");

        public IEAEngineSchedulableMethods Engine { get; set; }

        public string ScheduleId { get; set; }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                log.Debug($"Execute: {context.JobDetail.Key} :");
                log.Info("Starting schedule: Engine refreshing policy, " + ScheduleId);
                if (Engine != null)
                {
                    try
                    {
                        // Wait blocks the Quartz worker thread until the refresh task finishes. A
                        // faulted refresh comes out as an AggregateException, which the catch
                        // below logs.
                        Engine.RefreshPolicy()
                            .Wait();
                    }
                    catch(Exception e)
                    {
                        // The refresh failure is swallowed, so the job's task still completes.
                        log.Info("An exception occurred during executing a scheduled engine refresh of the policy", e);
                    }
                }
                else
                {
                    log.Warn("Scheduled engine refreshing of the policy does not have a valid engine object");
                }
            }
            catch (Exception e)
            {
                log.Warn("Scheduled engine refreshing of the policy experienced an exception", e);
                // Reached only by exceptions outside the refresh call.
                return Task.FromException(e);
            }

            return Task.CompletedTask;
        }
    }
}
