/*
 * Hands a schedulable plugin its schedules and is told which schedule the plugin will handle
 * itself.
 */
namespace BribeTro
{
    public interface IEngineScheduleHost
    {
        ScheduledCommand[] GetSchedulesForPlugin(IScheduleablePlugin plugin);
        void PluginWillHandleSchedule(ScheduledCommand schedule);
    }
}
