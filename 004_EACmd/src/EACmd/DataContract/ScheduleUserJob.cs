/*
 * Describes a user job to schedule, with the JSON names shown: the command context as a string, an
 * id, the rrule text and a recover flag, which is nullable so an unset flag stays null.
 */
using Newtonsoft.Json;

namespace EACmd.DataContract
{
    public class ScheduleUserJob
    {
        [JsonProperty(PropertyName = "command_context")]
        public string CommandContext { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "rrule")]
        public string RRule { get; set; }

        [JsonProperty(PropertyName = "recover")]
        public bool? Recover { get; set; }
    }
}
