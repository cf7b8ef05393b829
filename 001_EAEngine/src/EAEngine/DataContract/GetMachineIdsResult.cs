using Newtonsoft.Json;

namespace EAEngine.DataContract
{
    /// <summary>
    /// Result of GetMachineIds
    /// </summary>
    public class GetMachineIdsResult
    {
        /// <summary>
        /// Customer account ID
        /// </summary>
        [JsonProperty(PropertyName = "account_id")]
        public string AccountId { get; set; }

        /// <summary>
        /// Machine ID is derived from the SMBIOS UUID
        /// </summary>
        [JsonProperty (PropertyName = "machine_id")]
        public string MachineId { get; set; }

        /// <summary>
        /// Nebula machine ID
        /// </summary>
        [JsonProperty (PropertyName = "nebula_machine_id")]
        public string NebulaMachineId { get; set; }
    }
}
