/*
 * JSON contract for a user's identity, display name, email and feature flags.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
    public class UserResponse
    {
        [JsonProperty(PropertyName = "user_id")]
        public string UserId { get; set; }

        [JsonProperty(PropertyName = "display_name")]
        public string DisplayName { get; set; }

        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }

        /// <summary>
        /// feature_flags is a string array; null when absent.
        /// </summary>
        [JsonProperty(PropertyName = "feature_flags")]
        public string[] FeatureFlags { get; set; }
    }
}
