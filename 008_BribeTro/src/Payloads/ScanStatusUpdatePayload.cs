/*
 * Pairs a tray status, serialized as scan_status, with its product code.
 */
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    public class ScanStatusUpdatePayload
    {
        [JsonProperty("scan_status")]
        public TrayStatusEnum ScanStatus { get; set; }
        [JsonProperty("product_code")]
        public ProductCodeEnum ProductCode { get; set; }
    }
}
