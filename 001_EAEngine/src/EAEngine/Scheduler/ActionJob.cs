/*
 * Adapts a delegate into a Quartz job whose Execute runs that delegate.
 */
using System;
using Quartz;

namespace EAEngine.Scheduler
{
    public class ActionJob : IJob
    {
        private readonly Action action;
        public ActionJob(Action action) {
            this.action = action;
        }

        public void Execute(IJobExecutionContext context) {
            // The context is ignored, and any exception from the delegate propagates out of
            // Execute.
            action.Invoke();
        }
    }
}
