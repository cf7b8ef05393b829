/*
 * Receives the JSON "verified" field of a password check as a string.
 */
using Newtonsoft.Json;

namespace EACmd
{
    public class VerifyUninstallPasswordResult
    {
        [JsonProperty("verified")]
        public string Verified { get; set; }
    }
}
