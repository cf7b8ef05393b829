/*
 * JSON body holding only the email field for a password reset.
 */
namespace NebulaCommunication.Contract.User
{
    using Newtonsoft.Json;
    public class ResetPasswordRequest
    {
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }
    }
}
