/*
 * Holds the success flag and message returned by a Nebula machine id reset.
 */
using Newtonsoft.Json;

namespace EACmd.DataContract
{
    public class ResetNebulaMachineIdResult
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }
    }
}
