/*
 * Holds a registration reply: tokens and this_machine are read from JSON, while HttpStatusCode and
 * IsFailure are ignored by the serializer and must be set in code.
 */
using NebulaCommunication.Contract;
using NebulaCommunication.Contract.Machine;
using Newtonsoft.Json;
using System.Net;

namespace EAEngine.Http.Registration
{
    public class RegistrationResponse
    {
        [JsonProperty(PropertyName = "tokens")]
        public APITokens Tokens { get; set; }

        [JsonProperty(PropertyName = "this_machine")]
        public ThisResponse ThisMachine { get; set; }

        [JsonIgnore]
        public HttpStatusCode HttpStatusCode { get; set; }

        [JsonIgnore]
        public bool IsFailure { get; set; }
    }
}
