/*
 * Builds an in-memory Quartz scheduler and wraps it in a SchedulerHost. It schedules a plug-in
 * command under its schedule id, finds it by that id and tells it apart from an unknown id. It
 * then removes it again, checking each step through IsScheduled and GetTrigger.
 */
using System.Collections.Specialized;
using System.Threading;
using BribeTro;
using EAEngine.Scheduler;
using Newtonsoft.Json;
using NUnit.Framework;
using Quartz.Impl;

namespace AlphaTests.EngineJobs
{
    /// <summary>
    /// The scheduler host's lookups by schedule id, on a Quartz scheduler held in memory.
    /// </summary>
    [TestFixture]
    public class SchedulerHostTest
    {
        [Test]
        public void ScheduleAPluginAskedForIsFoundByItsId()
        {
            // The scheduler is never started, so no job fires while the test inspects triggers,
            // and one worker thread is all the pool needs.
            var scheduler = new StdSchedulerFactory(new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = "SchedulerHostTest",
                ["quartz.threadPool.threadCount"] = "1"
            }).GetScheduler().Result;
            try
            {
                var host = new SchedulerHost(scheduler, null, null, CancellationToken.None);
                // As a plug-in asks through its ":schedule:" URL.
                var command = JsonConvert.DeserializeObject<ScheduledCommand>(
                    "{\"ScheduleId\":\"plugin-asset-refresh\",\"Command\":\"command.asset.refresh\",\"Recurrence\":{\"Frequency\":\"HOURLY\",\"Interval\":1,\"Start\":\"2025-01-01T00:00:00\"}}");

                // Checked first, so the later true result can only come from ScheduleCommand.
                Assert.IsFalse(host.IsScheduled(command.ScheduleId));
                host.ScheduleCommand(command, MisfireInstructions.FireOnce);

                Assert.IsTrue(host.IsScheduled(command.ScheduleId));
                // The trigger found for the id belongs to a job whose key name is that same id.
                Assert.AreEqual(command.ScheduleId, host.GetTrigger(command.ScheduleId)?.JobKey.Name);
                Assert.IsFalse(host.IsScheduled("plugin-other"));
                host.RemoveScheduledJob(command.ScheduleId);
                Assert.IsFalse(host.IsScheduled(command.ScheduleId));
            }
            finally
            {
                // Waited on in finally, so a failed assertion still shuts the scheduler down.
                scheduler.Shutdown().Wait();
            }
        }
    }
}
