/*
 * JSON payload that names the command to cancel by its whole CommandContext, under
 * "command_to_cancel".
 */
namespace BribeTro
{
    using System;
    using Newtonsoft.Json;

    [Serializable]
    public class CancelCommand
    {
        [JsonProperty("command_to_cancel")]
        public CommandContext CommandToCancel { get; set; }
    }
}
