using System.Collections.Generic;

namespace BribeTro
{
    /// <summary>
    /// Plugins which maintain schedules should implement this interface to be notified when
    /// schedules are updated.
    /// </summary>
    public interface IScheduleablePlugin
    {
        /// <summary>
        /// This method is called when any schedule settings are updated (created, removed or
        /// updated) such that the plugin can refresh its in-memory copies of all persisted
        /// schedules.
        /// </summary>
        void SchedulesChanged();

        /// <summary>
        /// Returns a list of ITrayService names that are schedule managed, such that a schedule
        /// message will be posted to the plugin. The specific command string should be used in
        /// lowercase format.
        /// 
        /// Only those messages (commands) will be posted to the plugin. If the plugin does not
        /// specify unique messages, all schedules may be sent to this plugin, so the plugin should
        /// double-check that any schedules delivered to it apply to the functions of that plugin.
        /// </summary>
        IEnumerable<string> ScheduleableSubscriptions { get; }
    }
}
