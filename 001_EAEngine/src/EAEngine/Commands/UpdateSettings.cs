/*
 * Carries a settings command's payload: an action, compared by the commands against "update" and
 * "delete", and a map of setting keys to values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EAEngine.Commands
{
    public class UpdateSettings
    {
        [JsonProperty(PropertyName = "action")]
        public string Action { get; set; }

        [JsonProperty(PropertyName = "settings")]
        public Dictionary<string, string> Settings { get; set; }
    }
}
