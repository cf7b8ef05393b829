/*
 * Holds subscription names, and the list starts empty, so a missing key leaves an empty list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BribeTro.Payloads
{
    public class SubscriptionPayload
    {
        [JsonProperty("subscriptions")]
        public List<string> Subscriptions { get; set; } = new List<string>();
    }
}
