/*
 * Receives the JSON "verified" field as a string named TokenMatch.
 */
using Newtonsoft.Json;

namespace EACmd
{
    public class VerifyAccountTokenResult
    {
        [JsonProperty( "verified" )]
        public string TokenMatch { get; set; }
    }
}
