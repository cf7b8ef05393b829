using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    /// <summary>
    /// Requests the account and machine ids.
    /// </summary>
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
    }
}
