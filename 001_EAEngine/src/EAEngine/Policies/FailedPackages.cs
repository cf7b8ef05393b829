/*
 * Shapes a JSON record of failed packages, each with its name, a count of failed attempts and the
 * last retry time, under snake_case keys.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EAEngine.Policies
{
    public class FailedPackages
    {
        public FailedPackages()
        {
            // Starts empty rather than null, so entries can be added at once.
            Packages = new List<FailedPackageData>();
        }
        [JsonProperty(PropertyName = "packages")]
        public List<FailedPackageData> Packages { get; set; }
    }

    public class FailedPackageData
    {
        [JsonProperty(PropertyName = "package_name")]
        public string PackageName { get; set; }

        [JsonProperty(PropertyName = "failed_attempts")]
        public int FailedAttempts { get; set; }

        [JsonProperty(PropertyName = "last_retry")]
        public DateTime LastRetryTime { get; set; }
    }
}
