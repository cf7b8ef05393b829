/*
 * Asks the service to apply pending software updates and prints the status it returns. The status
 * result ends the wait, and outcome events are handled as for other commands.
 */
using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunPendingSoftwareUpdateCommand : RunCommandBase
    {
        public override string CommandText => CommandsDictionary.CommandUpgradeSoftware;

        public override bool IsSecuredCommand => false;

        public RunPendingSoftwareUpdateCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser)
            : base(pipeService, envelopeParser)
        {
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Run pending software update completed successfully."
            };
        }

        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext());
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.PendingSoftwareUpdateStatus))
            {
                // The JSON is printed as received, without parsing.
                ConsoleLog(Logger.Info, context.Json);
                PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}
