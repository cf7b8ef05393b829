using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    public class RunConnectionTestCommand : RunCommandBase
    {
        private readonly bool _include_bg;
        public override string CommandText => CommandsDictionary.TestConnectionsCommand;

        public override bool IsSecuredCommand => false;

        /// <summary>
        /// Uses the default 30 second timeout.
        /// </summary>
        public RunConnectionTestCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, bool include_bg) : base(pipeService, envelopeParser)
        {
            _include_bg = include_bg;
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Connection test completed successfully"
            };
        }
    }
}
