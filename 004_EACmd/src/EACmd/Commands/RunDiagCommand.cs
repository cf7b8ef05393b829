using EACmd.DataContract;
using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    public class RunDiagCommand : RunCommandBase
    {
        readonly private DiagSettings _diagSettings;

        public override string CommandText => CommandsDictionary.DiagCommand;

        public override bool IsSecuredCommand => false;

        /// <summary>
        /// Uses the default timeout; the settings are held for the request.
        /// </summary>
        public RunDiagCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, DiagSettings diagSettings) : base(pipeService, envelopeParser)
        {
            _diagSettings = diagSettings;

            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Collect diagnostics command completed successfully."
            };
        }


    }
}
