/*
 * Remotable holder for the machine's manufacturer and model, exposed as public fields under
 * lower-case JSON names.
 */
using System;
using Newtonsoft.Json;

namespace BribeTro
{
    public class ComputerSystemInfo : MarshalByRefObject
    {
        [JsonProperty(PropertyName = "manufacturer")]
        public string Manufacturer;

        [JsonProperty(PropertyName = "model")]
        public string Model;
    }
}
