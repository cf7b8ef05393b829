/*
 * Serializable pairing of a command's context with its result string, under the JSON names command
 * and result.
 */
using System;
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    [Serializable]
    public class CommandResultsPayload
    {
        [JsonProperty("command")]
        public CommandContext Command { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }
    }
}
