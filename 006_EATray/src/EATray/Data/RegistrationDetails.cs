/*
 * Json.NET maps registration_status onto RegistrationStatus; the header and message give the
 * notice's texts, and notify_user arrives as a flag alongside them.
 */
using EATray.Enums;
using Newtonsoft.Json;

namespace EATray.Data
{
    /// <summary>
    /// The engine's event.registration.status_update payload.
    /// </summary>
    public class RegistrationDetails
    {
        [JsonProperty("registration_status")]
        public RegistrationStatus Status { get; set; }

        [JsonProperty("notification_header")]
        public string NotificationHeader { get; set; }

        [JsonProperty("notification_message")]
        public string NotificationMessage { get; set; }

        [JsonProperty("notify_user")]
        public bool NotifyUser { get; set; }
    }
}
