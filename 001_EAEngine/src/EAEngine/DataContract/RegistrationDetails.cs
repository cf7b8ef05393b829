/*
 * Registration state plus an optional user notification; the properties are internal, but their
 * JsonProperty attributes still let Newtonsoft.Json read and write them.
 */
using Newtonsoft.Json;
using BribeTro;

namespace EAEngine.DataContract
{
    class RegistrationDetails
    {
        [JsonProperty("registration_status")]
        internal RegistrationStatus Status { get; set; }

        [JsonProperty("notification_header")]
        internal string NotificationHeader { get; set; }

        [JsonProperty("notification_message")]
        internal string NotificationMessage { get; set; }

        [JsonProperty("notify_user")]
        internal bool NotifyUser { get; set; }
    }
}
