/*
 * JSON result of an event log upload: whether it succeeded, the HTTP status code returned, and any
 * error text.
 */
using Newtonsoft.Json;

namespace EAEngine.DataContract
{
    public class EventLogUploadResult
    {
        [JsonProperty(PropertyName = "is_uploaded")]
        public bool IsUploaded { get; set; }

        [JsonProperty(PropertyName = "http_status_code")]
        public int HttpSttausCode { get; set; }

        [JsonProperty(PropertyName = "error_message")]
        public string ErrorMessage { get; set; }
    }
}
