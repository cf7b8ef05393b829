using EACmd.Pipes;

namespace EACmd.Commands
{
    /// <summary>
    /// Gathers engine versions; unsecured, with a 30 second timeout.
    /// </summary>
    public class RunVersionsCommand : RunCommandBase
    {
        #region Properties
        public override string CommandText => "command.engine.versions";

        public override bool IsSecuredCommand => false;

        #endregion

        #region Constructor
        public RunVersionsCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser) : base(pipeService, envelopeParser, 30)
        {
            Result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Gather versions completed successfully." };
        }
        #endregion
    }
}
