using EAEngine.Engine;
using EAEngine.Pipes;
using Newtonsoft.Json;

namespace EACmd.Pipes
{
    /// <summary>
    /// A command's outcome reaches the client as a result whose json is a NebulaEventResultData
    /// named event.command.success or event.command.failure.
    /// </summary>
    public static class CommandContextWithResultsExtensions
    {
        public static bool IsFailureMessage(this CommandContextWithResults context)
        {
            return GetEventName(context) == Commands.CommandsDictionary.EventCommandFailure;
        }

        public static bool IsSuccessMessage(this CommandContextWithResults context)
        {
            return GetEventName(context) == Commands.CommandsDictionary.EventCommandSuccess;
        }

        public static bool IsReceivedMessage(this CommandContextWithResults context)
        {
            return GetEventName(context) == Commands.CommandsDictionary.EventCommandReceived;
        }

        /// <summary>
        /// The command result a pipe message carries when it answers the given job, else null:
        /// every client subscribed to a command gets its results.
        /// </summary>
        public static CommandContextWithResults GetResultsFor(this IParseEnvelopes parser, string message, string userJobId)
        {
            var envelope = parser.GetEnvelope(message);
            if (envelope?.TypeName == null || !envelope.TypeName.Contains(nameof(CommandContextWithResults)))
                return null;

            var context = JsonConvert.DeserializeObject<CommandContextWithResults>(envelope.Message);
            return context?.CommandContext?.UserJobId == userJobId ? context : null;
        }

        private static string GetEventName(CommandContextWithResults context)
        {
            if (string.IsNullOrEmpty(context?.Json) || !context.Json.TrimStart().StartsWith("{"))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<NebulaEventResultData>(context.Json)?.EventName;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
