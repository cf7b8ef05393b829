/*
 * Pairs a tray scan status with a product code, read from "scan_status" and "product_code".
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
