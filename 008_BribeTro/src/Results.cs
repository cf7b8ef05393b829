/*
 * JSON result record keyed by user, job, user job and schedule identifiers. Type is written as the
 * enum member's name through StringEnumConverter, not as its number. Data and StartedAtLocal are
 * plain strings.
 */
namespace BribeTro
{
    using System;
    using Newtonsoft.Json;

    public class Results
    {
        [JsonProperty(PropertyName = "user")]
        public string User { get; set; }

        [JsonProperty(PropertyName = "job_id")]
        public string JobId { get; set; }

        [JsonProperty(PropertyName = "schedule_id")]
        public string ScheduleId { get; set; }

        [JsonProperty(PropertyName = "schedule_etag")]
        public string ScheduleEtag { get; set; }

        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ResultType Type { get; set; }

        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }

        [JsonProperty(PropertyName = "user_job_id")]
        public string UserJobId { get; set; }

        [JsonProperty(PropertyName = "started_at_local")]
        public string StartedAtLocal { get; set; }
    }
}
