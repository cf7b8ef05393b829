/*
 * Tree model of a registry key for JSON output: each key carries its values and nested subkeys,
 * plus an optional message.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace EAEngine.Info
{
    public class RegistryKeyInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("values")]
        public IList<RegistryValue> Values { get; set; }
        [JsonProperty("sub_keys")]
        public IList<RegistryKeyInfo> SubKeys { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so a key with no values or subkeys serializes
        /// them as empty arrays and callers can add to them directly.
        /// </summary>
        public RegistryKeyInfo()
        {
            Values = new List<RegistryValue>();
            SubKeys = new List<RegistryKeyInfo>();
        }
    }

    public class RegistryValue
    {
        [JsonProperty("value_name")]
        public string ValueName { get; set; }

        /// <summary>
        /// StringEnumConverter writes the kind by name, such as "DWord", instead of its numeric
        /// value.
        /// </summary>
        [JsonProperty("value_kind"), JsonConverter(typeof(StringEnumConverter))]
        public RegistryValueKind ValueKind { get; set; }

        /// <summary>
        /// Value is typed object, so whatever is passed to the constructor is serialized by its
        /// runtime type.
        /// </summary>
        [JsonProperty("value")]
        public object Value { get; set; }

        public RegistryValue(string valueName, object value, RegistryValueKind valueKind)
        {
            ValueName = valueName;
            Value = value;
            ValueKind = valueKind;
        }
    }
}
