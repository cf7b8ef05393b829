using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    /// <summary>
    /// Asks the service to install pending plugin updates.
    /// </summary>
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
    }
}
