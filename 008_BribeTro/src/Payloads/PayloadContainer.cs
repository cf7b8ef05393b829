/*
 * Wraps any payload in a Json.NET envelope that holds a new command id, optional caller id and
 * license key, and the payload's CLR type name. Senders build one with CreateContainer and then
 * call SerializeMe. Receivers can call DiscoverPayloadType to read only the envelope and resolve
 * the type, then call DeserializeThis with the matching T.
 */
using System;
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    public class PayloadContainer<T> : PayloadContainerBase
    {
        public PayloadContainer()
        {
            // Stores the full type name for DiscoverPayloadType; Type.GetType given a name that is
            // not assembly-qualified searches only the executing assembly and mscorlib, and
            // returns null for anything else.
            PayloadType = typeof(T).FullName;
        }

        /// <summary>
        /// JsonRequired makes deserialization throw when the data member is absent.
        /// </summary>
        [JsonRequired]
        [JsonProperty("data")]
        public T Data { get; set; }

        public string SerializeMe()
        {
            return SerializeThis(this);
        }

        internal static string SerializeThis(PayloadContainer<T> thisPayload)
        {
            return JsonConvert.SerializeObject(thisPayload);
        }

        public static PayloadContainer<T> DeserializeThis(string thisPayload)
        {
            return JsonConvert.DeserializeObject<PayloadContainer<T>>(thisPayload);
        }
    }

    public class PayloadContainerBase
    {
        public PayloadContainerBase()
        {
            CommandId = Guid.NewGuid();
        }

        [JsonRequired]
        [JsonProperty("command_id")]
        public Guid CommandId { get; set; }
        [JsonProperty("caller_id")]
        public string CallerId { get; set; }
        [JsonRequired]
        [JsonProperty("payload_type")]
        public string PayloadType { get; set; }
        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        public static Type DiscoverPayloadType(string thisPayload)
        {
            var container = JsonConvert.DeserializeObject<PayloadContainerBase>(thisPayload);
            return Type.GetType(container.PayloadType);
        }
    }

    public static class PayloadExtensions
    {
        public static PayloadContainer<T> CreateContainer<T>(this T payload, string licenseKey)
        {
            var result = new PayloadContainer<T>
            {
                LicenseKey = licenseKey,
                Data = payload
            };

            return result;
        }
    }
}
