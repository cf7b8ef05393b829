using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EAEngine.Policies
{
    /// <summary>
    /// The list of failed plugin
    /// </summary>
    public class FailedPlugins
    {
        /// <summary>
        /// Initialize object FailedPlugins
        /// </summary>
        public FailedPlugins()
        {
            // Starts with an empty list so a new record serializes as an empty "plugins" array and
            // callers can add entries without a null check; deserialized JSON without "plugins"
            // keeps this empty list.
            Plugins = new List<FailedPluginData>();
        }

        /// <summary>
        /// List of failed plugins
        /// </summary>
        [JsonProperty(PropertyName = "plugins")]
        public List<FailedPluginData> Plugins { get; set; }
    }

    /// <summary>
    /// Information of failed plugin
    /// </summary>
    public class FailedPluginData
    {
        /// <summary>
        /// The name of failed plugin
        /// </summary>
        [JsonProperty(PropertyName = "package_name")]
        public string PackageName { get; set; }

        /// <summary>
        /// Number of failed attempts
        /// </summary>
        [JsonProperty(PropertyName = "failed_attempts")]
        public int FailedAttempts { get; set; }
        
        /// <summary>
        /// Time of last retry
        /// </summary>
        [JsonProperty(PropertyName = "last_retry")]
        public DateTime LastRetryTime { get; set; }
    }
}
