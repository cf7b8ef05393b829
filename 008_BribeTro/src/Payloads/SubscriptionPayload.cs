/*
 * List of subscription names that starts empty, so a new instance can be added to without a null
 * check.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    public class SubscriptionPayload
    {
        [JsonProperty("subscriptions")]
        public List<string> Subscriptions { get; set; } = new List<string>();
    }
}
