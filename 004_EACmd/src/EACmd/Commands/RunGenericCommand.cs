/*
 * Base for commands that send an optional data string with the user's SID and need only the
 * outcome events. Success keeps the generic success message, and failure replaces it with the
 * service's error.
 */
using EACmd.DataContract;
using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public abstract class RunGenericCommand : RunCommandBase
    {
        private readonly string _userSid;
        private readonly string _data;

        protected RunGenericCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, string userSid)
            : base(pipeService, envelopeParser)
        {
            _userSid = userSid;
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Command completed successfully."
            };
        }

        /// <summary>
        /// Chains to the first constructor for the SID and default result, then keeps the data;
        /// with the first constructor alone, data stays null.
        /// </summary>
        protected RunGenericCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, string userSid, string data) : this(pipeService, envelopeParser, userSid)
        {
            _data = data;
        }

        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext(_data, _userSid));
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            HandleOutcome(context);
        }
    }
}
