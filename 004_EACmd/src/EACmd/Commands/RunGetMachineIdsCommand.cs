/*
 * Asks the service for the machine's identifiers and returns them as the result message. The ids
 * result ends the wait, and other replies go through the shared outcome handling.
 */
using Newtonsoft.Json;
using EACmd.Pipes;
using BribeTro;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunGetMachineIdsCommand : RunCommandBase
    {
        public override string CommandText => CommandsDictionary.GetMachineIdsCommand;

        public override bool IsSecuredCommand => false;

        public RunGetMachineIdsCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser) : base(
            pipeService, envelopeParser)
        {
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Get the machine ids command completed successfully."
            };
        }

        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext());
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.GetMachineIdsResult))
            {
                var ids = JsonConvert.DeserializeObject<GetMachineIdsResult>(context.Json);
                // Three lines labelled Account Id, Machine Id and Nebula Machine Id, separated by
                // the platform's line break; a missing value shows as empty after its label.
                SetResult(ExitCode.Success, $"Account Id: {ids.AccountId}{System.Environment.NewLine}Machine Id: {ids.MachineId}{System.Environment.NewLine}Nebula Machine Id: {ids.NebulaMachineId}");
                PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}
