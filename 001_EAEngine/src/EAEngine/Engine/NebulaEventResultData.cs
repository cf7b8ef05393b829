/*
 * Plain data object for an event result, mapped by Json.NET to snake_case JSON keys; the timestamp
 * stays a string and is not parsed.
 */
using Newtonsoft.Json;

namespace EAEngine.Engine
{
    public class NebulaEventResultData
    {
        [JsonProperty("event_name")]
        public string EventName { get; set; }

        [JsonProperty("error_code")]
        public int ErrorCode { get; set; }

        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }
    }
}
