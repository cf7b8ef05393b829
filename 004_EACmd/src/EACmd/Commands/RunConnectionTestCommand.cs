/*
 * Has the service test its connections and prints each result as it arrives; the include_bg flag
 * is sent as JSON. The service first sends the list of addresses, whose count is stored, and then
 * one status per address. Each status counts down, and the last one ends the wait.
 */
using Newtonsoft.Json;
using EACmd.Pipes;
using BribeTro;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunConnectionTestCommand : RunCommandBase
    {
        private readonly bool _include_bg;
        /// <summary>
        /// The value -1 means the list has not arrived yet. Example: a list of 3 URLs sets 3, and
        /// statuses bring it to 2, 1 and 0, so the third status cancels the wait. A status that
        /// arrives before the list takes the count below zero, and an empty list sets 0; in those
        /// cases only an outcome event, a disconnect or the timeout ends the wait.
        /// </summary>
        private int _untested = -1;
        public override string CommandText => CommandsDictionary.TestConnectionsCommand;

        public override bool IsSecuredCommand => false;

        public RunConnectionTestCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, bool include_bg) : base(pipeService, envelopeParser)
        {
            _include_bg = include_bg;
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Connection test completed successfully"
            };
        }

        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext(JsonConvert.SerializeObject(new { include_bg = _include_bg })));
        }

        /// <summary>
        /// Prints each tested address with its outcome as the service reports it; the service first
        /// lists the addresses, and the last one's outcome ends the wait.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.ConnectionData))
            {
                // A missing Urls array counts as 0.
                _untested = JsonConvert.DeserializeAnonymousType(context.Json, new { Urls = new string[0] }).Urls?.Length ?? 0;
                return;
            }
            if (IsResult(context, ExtendedResultTypes.ConnectionStatus))
            {
                var status = JsonConvert.DeserializeAnonymousType(context.Json, new { UriTested = "", Result = false, StatusCode = 0, Message = "" });
                // Printed as, for example, "address: Failure (404) message", with Success or
                // Failure taken from the Result flag.
                ConsoleLog(Logger.Info, $"{status.UriTested}: {(status.Result ? "Success" : "Failure")} ({status.StatusCode}) {status.Message}");
                if (--_untested == 0)
                    PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}
