/*
 * Maps the JSON field schedule_for_windows to a nullable flag.
 */
using Newtonsoft.Json;

namespace EAEngine.Scheduler
{
    public class ScheduledForWindows
    {
        [JsonProperty(PropertyName = "schedule_for_windows")]
        public bool? IsScheduledForWindows { get; set; }
    }
}
