/*
 * Carries one "level" value and formats it as "Logging Level: X" in the invariant culture.
 */
using Newtonsoft.Json;
using System.Globalization;

namespace BribeTro.Payloads
{
    public class LoggingLevelPayload
    {
        [JsonProperty(PropertyName = "level")]
        public LoggingLevel Level { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Logging Level: {0}", Level);
        }
    }
}
