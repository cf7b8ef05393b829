/*
 * Asks the service to change its logging level to a given log4net level and waits up to 30
 * seconds. Every response goes to the shared outcome handling, so Result keeps its success message
 * unless that handling changes it.
 */
using EACmd.Pipes;
using log4net.Core;
using Newtonsoft.Json;
using BribeTro;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class SetLoggingCommand : RunCommandBase
    {
        #region Private Fields

        private readonly Level _logLevel;

        #endregion

        #region Properties
        public override string CommandText => "command.logging.level.set";

        public override bool IsSecuredCommand => false;

        #endregion

        #region Constructor        
        public SetLoggingCommand(IProvidePipeCommunication pipeService, IParseEnvelopes envelopeParser, Level logLevel) : base(pipeService, envelopeParser, 30) 

        {
            _logLevel = logLevel;
            Result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Set logging command completed successfully." };
        }

        #endregion


        public override CommandRunResult Run()
        {
            // The level's name is lowercased, so Level.Debug, named "DEBUG", is sent as "debug".
            return SendAndWait(NewContext(JsonConvert.SerializeObject(new SetLogLevelCommand { Value = _logLevel.Name.ToLowerInvariant() })));
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            // No result type of its own is handled, so only outcome messages end the wait.
            HandleOutcome(context);
        }
    }
}
