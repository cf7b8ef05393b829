/*
 * Asks the service over the pipe to replace the account token and turns its reply into the
 * command's result. Run sends the token as JSON and waits up to 30 seconds. HandleCommandResponse
 * reads the dedicated result type and otherwise falls back to the shared outcome handling.
 */
using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class ChangeAccountTokenCommand : RunCommandBase
    {
        private readonly string _newAccountToken;

        public override bool IsSecuredCommand => true;

        public override string CommandText => CommandsDictionary.ChangeAccountToken;

        public ChangeAccountTokenCommand(IProvidePipeCommunication pipeService, IParseEnvelopes envelopeParser, string newAccountToken)
            : base(pipeService, envelopeParser, 30)
        {
            _newAccountToken = newAccountToken;
        }

        public override CommandRunResult Run()
        {
            // Serialized as {"account_token": value}; Json.NET writes a null token as JSON null.
            return SendAndWait(NewContext(JsonConvert.SerializeObject(new { account_token = _newAccountToken })));
        }

        /// <summary>
        /// The service answers with success and a message; a refused change is a failure.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.ChangeAccountTokenResult))
            {
                var result = JsonConvert.DeserializeAnonymousType(context.Json, new { success = false, message = "" });
                // A successful answer leaves Result as it was set at construction; only a refusal
                // changes it. An empty refusal message falls back to CommandFailure's friendly
                // text inside SetResult.
                if (!result.success)
                    SetResult(ExitCode.CommandFailure, result.message);
                PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}
