using BribeTro;
using Newtonsoft.Json;

namespace EACmd.DataContract
{
    /// <summary>
    /// The diagnostics request as the service reads it (its DiagCommand's DiagSettings).
    /// </summary>
    public class DiagSettings : DiagData
    {
        [JsonProperty(PropertyName = "is_upload")]
        public bool IsUpload { get; set; }

        [JsonProperty(PropertyName = "show_in_folder")]
        public bool ShowInFolder { get; set; }

        [JsonProperty(PropertyName = "diag_type")]
        public string DiagType { get; set; } = "lite";
    }
}
