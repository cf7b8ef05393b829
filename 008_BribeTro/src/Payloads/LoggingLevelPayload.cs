using System.Globalization;
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    /// <summary>
    /// Level is serialized using the enum's default converter, as a number unless a converter is
    /// configured elsewhere.
    /// </summary>
    public class LoggingLevelPayload
    {
        [JsonProperty(PropertyName = "level")]
        public LoggingLevel Level { get; set; }
        
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Logging Level: {0}", Level.ToString());
        }
    }
}
