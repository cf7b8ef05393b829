/*
 * JSON body for user login: email, password and an optional one-time code.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
    public class UserLoginRequest
    {
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }

        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }

        /// <summary>
        /// The otp field maps to TwoFACode.
        /// </summary>
        [JsonProperty(PropertyName = "otp")]
        public string TwoFACode { get; set; }
    }
}
