using Newtonsoft.Json;

namespace EACmd
{
    public class VerifyAccountTokenResult
    {
        /// <summary>
        /// Kept as the raw JSON string; callers interpret its value.
        /// </summary>
        [JsonProperty( "token_match" )]
        public string TokenMatch { get; set; }
    }
}
