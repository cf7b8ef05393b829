using BribeTro.Payloads;
using Newtonsoft.Json;
using System;

namespace EATray.Utils
{
    public static class PayloadTypeExtensions
    {
        /// <summary>
        /// The type a PayloadContainer's payload_type names, looked up in BribeTro.dll (which also
        /// holds EAEngine.Policies.EndpointUIOptions) and then in the tray; null if neither has it.
        /// </summary>
        public static Type DiscoverPayloadType(this string payload)
        {
            return PayloadContainerBase.DiscoverPayloadType(payload)
                ?? Type.GetType(JsonConvert.DeserializeObject<PayloadContainerBase>(payload).PayloadType);
        }
    }
}
