/*
 * Runs a user-defined scheduled command. Data holds a CommandContext as JSON, which is
 * deserialized and passed to the Boomerang handler. ScheduleName and Command appear only in log
 * text. A handler failure is logged at Info and swallowed, so the task completes. A
 * deserialization error or any other exception outside the handler call gives a faulted task.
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
    public class ScheduledUserJob : IJob
    {
        private static readonly ILog log = LogManager.GetLogger("ScheduledUserJob");
        private const int MisfireTimeout = 300000;

        public IBoomerangHandler Boomerang { get; set; }

        public string ScheduleId { get; set; }

        public string ScheduleName { get; set; }

        public string Data { get; set; }

        public string Command { get; set; }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                log.Debug($"Execute: {context.JobDetail.Key} :");
                log.Info("Starting schedule user job: " + Command + ", " + ScheduleName + ", " + ScheduleId);
                log.Debug($"  Data: {Data}");
                log.Debug($"  Misfire Setting: {context.Trigger.MisfireInstruction}");
                // Unwrap Json object here
                CommandContext cc = JsonConvert.DeserializeObject<CommandContext>(Data);
                // Deserialization runs before this check. Malformed Data, or a null Data string,
                // throws into the outer catch even when no handler is set. Data of "null" gives a
                // null context that is still passed to the handler.
                if (Boomerang != null)
                {
                    try
                    {
                        Boomerang.FireCommand(cc);
                    }
                    catch(Exception e)
                    {
                        // The handler's exception is not passed on, so the returned task
                        // completes.
                        log.Info("An exception occurred during executing a scheduled user job: " + ScheduleId + " - " + Command, e);
                    }
                }
                else
                {
                    log.Warn("Scheduled user job (" + ScheduleId + " - " + Command + ") does not have a valid boomerang handler");
                }
            }
            catch (Exception e)
            {
                log.Warn("Scheduled user job experienced an exception", e);
                // Returns the exception as a faulted task instead of throwing it from Execute.
                return Task.FromException(e);
            }

            return Task.CompletedTask;
        }
    }
}
