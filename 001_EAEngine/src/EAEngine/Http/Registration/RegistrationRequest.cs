/*
 * Holds the body of a machine registration request, and the JSON attributes map each property to a
 * snake_case field name. ToString puts all fields on one line, with OSInfo written as JSON.
 */
using BribeTro;
using NebulaCommunication.Contract;
using Newtonsoft.Json;

namespace EAEngine.Http.Registration
{
    public class RegistrationRequest
    {

        [JsonProperty(PropertyName = "account_token")]
        public string AccountToken { get; set; }

        [JsonProperty(PropertyName = "uuid")]
        public string MachineId { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// NebulaMachineId goes out as "id", while MachineId goes out as "uuid".
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string NebulaMachineId { get; set; }

        [JsonProperty(PropertyName = "machine_object_id")]
        public string AdObjectId { get; set; }

        [JsonProperty(PropertyName = "requested_group_id")]
        public string RequestedGroupId { get; set; }

        [JsonProperty(PropertyName = "os_info")]
        public BribeTro.OSInfo OSInfo { get; set; }

        public override string ToString()
        {
            // A null OSInfo is written as the text null.
            return $"AccountToken:{AccountToken} MachineName:{Name} MachineId:{MachineId} NebulaId:{NebulaMachineId} GroupId:{RequestedGroupId} ADObjectId:{AdObjectId} OSInfo:{JsonConvert.SerializeObject(OSInfo)}";
        }
    }
}
