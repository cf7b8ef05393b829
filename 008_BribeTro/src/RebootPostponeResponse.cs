/*
 * Remotable reply to a reboot-postpone request: reboot now or after a delay, with an optional
 * message and the identifiers of the command that caused it. It does not override
 * InitializeLifetimeService, so a remoted instance keeps the default lease.
 */
using System;
using Newtonsoft.Json;

namespace BribeTro
{
    public class RebootPostponeResponse : MarshalByRefObject
    {
        [JsonProperty("command_id")]
        public Guid CommandId { get; set; }

        [JsonProperty("initiating_user_sid")]
        public string InitiatingUserSID { get; set; }

        [JsonProperty("reboot_now")]
        public bool RebootNow { get; set; }

        [JsonProperty("reboot_delay")]
        public int RebootDelay { get; set; }

        [JsonProperty("reboot_message")]
        public string RebootMessage { get; set; }

        [JsonProperty(PropertyName = "initiating_uuid")]
        public string InitiatingUuId { get; set; }

        [JsonProperty(PropertyName = "initiating_schedule_id")]
        public string InitiatingScheduleId { get; set; }

        [JsonProperty(PropertyName = "user_job_id")]
        public string UserJobId { get; set; }
    }
}
