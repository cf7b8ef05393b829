/*
 * Registration reply carrying API tokens and the machine's identity, marked Obsolete.
 */
using System;
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.Machine
{
    [Obsolete("NebulaCommunication data contract is being deprecated, please use classes in the engine")]
    public class RegistrationResponse
    {
        [JsonProperty(PropertyName = "tokens")]
        public APITokens Tokens { get; set; }
        [JsonProperty(PropertyName = "this_machine")]
        public ThisResponse ThisMachine { get; set; }
    }

    /// <summary>
    /// Machine identity within the reply, using the same id and uuid mapping as
    /// MachineSyncResponse.
    /// </summary>
    public class ThisResponse
    {
        [JsonProperty(PropertyName = "id")]
        public string NebulaMachineId { get; set; }
        [JsonProperty(PropertyName = "uuid")]
        public string MachineId { get; set; }
        [JsonProperty(PropertyName = "policy_etag")]
        public string PolicyETag { get; set; }
    }
}
