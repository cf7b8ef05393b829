using EACmd.Pipes;

namespace EACmd.Commands
{
    /// <summary>
    /// Checks an account token; unlike the other commands its timeout can be set, defaulting to 30
    /// seconds.
    /// </summary>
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
        /// <summary>
        /// No default Result is set here, unlike most sibling commands.
        /// </summary>
        public RunVerifyAccountTokenCommand(IProvidePipeCommunication pipeService, IParseEnvelopes envelopeParser, string accountTokenToTest, int timeoutSeconds = DefaultTimeoutSeconds) : base(pipeService, envelopeParser, timeoutSeconds)
        {
            _accountToken = accountTokenToTest;
        }
        #endregion
    }
}
