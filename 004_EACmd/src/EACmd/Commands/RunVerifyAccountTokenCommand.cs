/*
 * Sends an account token to the service and waits for a VerifyAccountTokenResult that says whether
 * the token matches. The service's TokenMatch string decides between Success and CommandFailure.
 * The constructor sets no Result, so before that result arrives only the base or the outcome
 * handling sets one. The timeout defaults to 30 seconds.
 */
using EACmd.Pipes;
using BribeTro;
using EACmd.DataContract;
using Newtonsoft.Json;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunVerifyAccountTokenCommand : RunCommandBase
    {
        #region Private Fields

        private readonly string _accountToken;
        private const int DefaultTimeoutSeconds = 30;

        #endregion

        #region Properties
        public override string CommandText => "command.engine.verifyaccounttoken";

        public override bool IsSecuredCommand => false;

        #endregion

        #region Constructor
        public RunVerifyAccountTokenCommand(IProvidePipeCommunication pipeService, IParseEnvelopes envelopeParser, string accountTokenToTest, int timeoutSeconds = DefaultTimeoutSeconds) : base(pipeService, envelopeParser, timeoutSeconds)
        {
            // The token is sent as {"account_token": ...}. It is neither checked nor trimmed here.
            _accountToken = accountTokenToTest;
        }
        #endregion

        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext(JsonConvert.SerializeObject(new { account_token = _accountToken })));
        }

        /// <summary>
        /// A token that does not match the service's is a failure.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.VerifyAccountTokenResult))
            {
                var result = JsonConvert.DeserializeObject<VerifyAccountTokenResult>(context.Json);
                // TokenMatch is a string. bool.TryParse accepts "true" in any case, so "True"
                // matches. A null result, a null field, "1", "yes" or "false" all fall to the
                // failure branch.
                if (bool.TryParse(result?.TokenMatch, out var match) && match)
                    SetResult(ExitCode.Success, "The account token matches.");
                else
                    SetResult(ExitCode.CommandFailure, "The account token does not match.");
                // The wait ends for both outcomes, because a verdict was set either way.
                PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}
