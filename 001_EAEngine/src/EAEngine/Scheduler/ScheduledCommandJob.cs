/*
 * Runs one scheduled command when Quartz fires the job. It copies the schedule's id, data, command
 * and etag into a CommandContext and passes that to the Boomerang handler. A failure inside the
 * handler is logged and swallowed, so the returned task still completes. Only an exception outside
 * that call gives a faulted task. With no handler, a warning is logged and no command is sent.
 */
using EAEngine.Boomerang;
using log4net;
using BribeTro;
using System;
using System.Threading.Tasks;
using Quartz;

namespace EAEngine.Scheduler
{
    public class ScheduledCommandJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger("ScheduledCommandJob");
        private const int MisfireTimeout = 300000;

        /// <summary>
        /// If this is null when Execute runs, only a warning is logged.
        /// </summary>
        public IBoomerangHandler Boomerang { get; set; }

        public string ScheduleId { get; set; }

        public string ScheduleName { get; set; }

        public string Data { get; set; }

        public string Command { get; set; }
        public string ScheduleEtag { get; set; }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                log.Debug($"Execute: {context.JobDetail.Key} :");
                log.Info("Starting schedule: " + Command + ", " + ScheduleId + ", " + ScheduleName + ", " + ScheduleEtag);
                log.Debug($"  Data: {Data}");
                log.Debug($"  Misfire Setting: {context.Trigger.MisfireInstruction}");
                // Data is passed on as the raw string, not deserialized, unlike the user and
                // initial-scan jobs. ScheduleName appears only in the log text.
                CommandContext cc = new CommandContext()
                {
                    ScheduleId = ScheduleId,
                    Data = Data,
                    Command = Command,
                    ScheduleEtag = ScheduleEtag
                };
                if (Boomerang != null)
                {
                    try
                    {
                        Boomerang.FireCommand(cc);
                    }
                    catch(Exception e)
                    {
                        log.Info("An exception occurred during executing a scheduled command: " + ScheduleId + " - " + Command, e);
                    }
                }
                else
                {
                    log.Warn("Scheduled command (" + ScheduleId + " - " + Command + ") does not have a valid boomerang handler");
                }
            }
            catch (Exception e)
            {
                // Exceptions raised here come from logging or from reading the context. They are
                // returned as a faulted task rather than thrown.
                log.Warn("Scheduled command experienced an exception", e);
                return Task.FromException(e);
            }

            return Task.CompletedTask;
        }
    }
}
