/*
 * Remotable command envelope with snake_case JSON names. The constructor stamps Timestamp with the
 * current UTC time in round-trip "o" format, and a deserialized "timestamp" value then overwrites
 * it. The state flags below have no JsonProperty, so Json.NET writes them under their C# names.
 */
namespace BribeTro
{
    using System;
    using Newtonsoft.Json;

    public class CommandContext : MarshalByRefObject
    {
        public CommandContext()
        {
            Timestamp = DateTime.UtcNow.ToString("o");
        }

        [JsonProperty(PropertyName = "uuid")]
        public string UuId { get; set; }

        [JsonProperty(PropertyName = "schedule_id")]
        public string ScheduleId { get; set; }

        [JsonProperty(PropertyName = "schedule_etag")]
        public string ScheduleEtag { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty(PropertyName = "command")]
        public string Command { get; set; }

        [JsonProperty(PropertyName = "error_code")]
        public int ErrorCode { get; set; }

        [JsonProperty(PropertyName = "error_message")]
        public string ErrorMessage { get; set; }

        [JsonProperty(PropertyName = "initiating_user_sid")]
        public string InitiatingUserSID { get; set; }

        [JsonProperty(PropertyName = "user")]
        public string User { get; set; }

        [JsonProperty(PropertyName = "user_job_id")]
        public string UserJobId { get; set; }

        [JsonProperty(PropertyName = "data")]
        public string Data { get; set; }

        // Record that the plugin interface is currently executing this state
        public bool IsExecuting { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsComplete { get; set; }
        public bool IsSequenced { get; set; }
        public int SequenceId { get; set; }
        /// <summary>
        /// Derived from InitiatingUserSID: a null, empty or whitespace-only SID means the command
        /// was not user initiated.
        /// </summary>
        public bool IsUserInitiated { get { return !string.IsNullOrWhiteSpace(InitiatingUserSID); } }

        /// <summary>
        /// A null lease means a remoted instance is never dropped because its lease expired.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Null fields appear as empty text after their labels, for example "uuid:,scheduleid:…".
        /// </summary>
        public override string ToString()
        {
            return "uuid:" + UuId +
                   ",scheduleid:" + ScheduleId +
                   ",userjobid:" + UserJobId +
                   ",command:" + Command;
        }
    }
}
