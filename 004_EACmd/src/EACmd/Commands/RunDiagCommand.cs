/*
 * Has the service collect a diagnostics package, sending the given settings as JSON. Status
 * replies are printed as they come. The final result replaces the message with the saved package's
 * name and ends the wait. Outcome events are handled as for other commands.
 */
using EACmd.DataContract;
using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunDiagCommand : RunCommandBase
    {
        readonly private DiagSettings _diagSettings;

        public override string CommandText => CommandsDictionary.DiagCommand;

        public override bool IsSecuredCommand => false;

        public RunDiagCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, DiagSettings diagSettings) : base(pipeService, envelopeParser)
        {
            _diagSettings = diagSettings;

            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Collect diagnostics command completed successfully."
            };
        }



        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext(JsonConvert.SerializeObject(_diagSettings)));
        }

        /// <summary>
        /// Prints the collection progress; the last result names the package written.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.DiagStatus))
            {
                // Only the status field is read; a missing or empty status prints nothing, because
                // ConsoleLog drops empty messages.
                ConsoleLog(Logger.Info, JsonConvert.DeserializeAnonymousType(context.Json, new { status = "" }).status);
                return;
            }
            if (IsResult(context, ExtendedResultTypes.DiagResult))
            {
                var filename = JsonConvert.DeserializeAnonymousType(context.Json, new { filename = "" }).filename;
                // Example: a filename of diag.zip gives "Collect diagnostics command completed
                // successfully. Package saved to: diag.zip".
                SetResult(ExitCode.Success, "Collect diagnostics command completed successfully. Package saved to: " + filename);
                PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}
