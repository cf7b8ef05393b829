/*
 * One installed product entry that equals another only when product, version, install date and
 * vendor all match.
 */
using Newtonsoft.Json;
using System;

namespace EAEngine.DataContract
{
    class InstalledSoftware : IEquatable<InstalledSoftware>
    {
        [JsonProperty ("product")]
        public string Product;
        [JsonProperty ("version")]
        public string Version;
        [JsonProperty ("installed_date")]
        public DateTime? InstalledDate;
        [JsonProperty ("vendor")]
        public string Vendor;

        public bool Equals(InstalledSoftware other)
        {
            // A null other is never equal; two null InstalledDate values count as equal, since
            // lifted nullable equality treats null == null as true.
            if (other == null) return false;
            return other.Product == this.Product &&
                   other.Version == this.Version &&
                   other.InstalledDate == this.InstalledDate &&
                   other.Vendor == this.Vendor;
        }
    }
}
