/*
 * JSON body for machine registration, marked Obsolete.
 */
using System;
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.Machine
{
    [Obsolete("NebulaCommunication data contract is being deprecated, please use classes in the engine")]
    public class RegistrationRequest
    {
        [JsonProperty(PropertyName = "account_token")]
        public string AccountToken { get; set; }
        [JsonProperty(PropertyName = "uuid")]
        public string MachineId { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "id")]
        public string NebulaMachineId { get; set; }
        /// <summary>
        /// machine_object_id maps to AdObjectId.
        /// </summary>
        [JsonProperty(PropertyName = "machine_object_id")]
        public string AdObjectId { get; set; }

        /// <summary>
        /// requested_group_id is sent as given; null when unset.
        /// </summary>
        [JsonProperty(PropertyName = "requested_group_id")]
        public string RequestedGroupId { get; set; }
    }
}
