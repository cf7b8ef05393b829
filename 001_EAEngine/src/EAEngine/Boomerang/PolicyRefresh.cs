/*
 * JSON payload carrying a policy ETag under the key policy_etag.
 */
using Newtonsoft.Json;

namespace EAEngine.Boomerang
{
    public class PolicyRefresh
    {
        [JsonProperty("policy_etag")]
        public string PolicyEtag { get; set; }
    }
}
