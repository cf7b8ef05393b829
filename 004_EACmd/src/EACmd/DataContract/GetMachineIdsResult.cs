/*
 * Holds the three identifiers returned by the get machine ids command, mapped from account_id,
 * machine_id and nebula_machine_id.
 */
using Newtonsoft.Json;

namespace EACmd.DataContract
{
    public class GetMachineIdsResult
    {
        [JsonProperty(PropertyName = "account_id")]
        public string AccountId { get; set; }

        [JsonProperty(PropertyName = "machine_id")]
        public string MachineId { get; set; }

        [JsonProperty(PropertyName = "nebula_machine_id")]
        public string NebulaMachineId { get; set; }
    }
}
