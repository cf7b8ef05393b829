/*
 * Creates Quartz job instances when triggers fire: for an ActionJob it reads the "scheduleId"
 * string from the job data and wraps the matching action from the host's ActionMap. If the job
 * type differs or the id is no longer in the map, null is returned. ReturnJob keeps nothing, so no
 * cleanup happens after a job runs.
 */
using log4net;
using Quartz;
using Quartz.Spi;
using Quartz.Util;
using System;

namespace EAEngine.Scheduler
{
    public class EAJobFactory : IJobFactory
    {
        private readonly SchedulerHost host;
        private static readonly ILog log = LogManager.GetLogger("EAJobFactory");            

        public EAJobFactory(SchedulerHost host)
        {
            this.host = host;
        }
        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            if (bundle.JobDetail.JobType == typeof(ActionJob))
            {
                if (this.host.ActionMap.ContainsKey(bundle.JobDetail.JobDataMap["scheduleId"].ToString()))
                {
                    return new ActionJob(this.host.ActionMap[bundle.JobDetail.JobDataMap["scheduleId"].ToString()]);
                }
                else
                {
                    log.Info("Action missing, might have shutdown");
                }
            }
            log.InfoFormat("Unknown job type {0}", bundle.JobDetail.JobType);
            return null;
        }

        public void ReturnJob(IJob job)
        {
        }
    }
}
