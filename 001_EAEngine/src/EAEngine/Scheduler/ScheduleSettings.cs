/*
 * Holds one nullable JSON flag for whether a schedule applies on Windows.
 */
using Newtonsoft.Json;

namespace EAEngine.Scheduler
{
    public class ScheduleSettings
    {
        /// <summary>
        /// Stays null when the JSON omits this key, unlike a plain bool.
        /// </summary>
        [JsonProperty(PropertyName = "schedule_for_windows")]
        public bool? IsValidForWindows
        {
            get; set;
        }
    }
}
