using log4net;
using Quartz;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Listens for triggers and will cause the job to execute but not have any effect on run times.
    /// </summary>
    internal class TriggerListener : ITriggerListener
    {
        /// <summary>
        /// Passive listener: it neither vetoes nor changes run times, and only logs misfires.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("TriggerListener");

        /// <summary>
        /// Identifies the trigger listener. Required by Quartz.
        /// </summary>
        public string Name { get { return "MisfiredTriggerListener"; } }

        /// <summary>
        /// Returns false so that the job execution doesn't get vetoed.
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public Task<bool> VetoJobExecution(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returning true would cancel the run, so this must stay false for jobs to execute.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Logs nothing.
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="context"></param>
        /// <param name="triggerInstructionCode"></param>
        public Task TriggerComplete(ITrigger trigger, IJobExecutionContext context, SchedulerInstruction triggerInstructionCode, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Does nothing other than fulfill the interface requirements.
        /// </summary>
        /// <param name="trigger"></param>
        /// <param name="context"></param>
        public Task TriggerFired(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(0);
        }

        // we no longer process the misfired triggers separately
        public Task TriggerMisfired(ITrigger trigger, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only logged; Quartz applies the trigger's own misfire instruction regardless of this
            // listener.
            _log.Info(string.Format("Trigger misfire event captured for trigger with id: {0}.", trigger.Key));
            return Task.FromResult(0);
        }
    }
}
