/*
 * Holds one channel name, read from the JSON property "windows".
 */
using System;
using Newtonsoft.Json;

namespace EAEngine.Policies
{
    public class ReleaseChannel
    {
        [JsonProperty("windows")]
        public String Windows;
    }
}
