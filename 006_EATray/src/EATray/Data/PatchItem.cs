/*
 * Json.NET fills it from one progress report: CurrentUpdateIndex and TotalUpdates place this
 * update in its run, and CurrentUpdatePercentComplete gives its own progress.
 */
using Newtonsoft.Json;

namespace EATray.Data
{
    /// <summary>
    /// Progress of one patch or software update.
    /// </summary>
    public class PatchItem
    {
        [JsonProperty("current_update_index")]
        public int CurrentUpdateIndex { get; set; }

        [JsonProperty("total_updates")]
        public int TotalUpdates { get; set; }

        [JsonProperty("current_update_percent_complete")]
        public int CurrentUpdatePercentComplete { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }
    }
}
