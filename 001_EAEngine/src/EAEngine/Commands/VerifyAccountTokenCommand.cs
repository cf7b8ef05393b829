/*
 * Handles a command whose JSON payload carries an account_token. It compares that token with the
 * engine's current account token, ignoring case, and posts the outcome back as a
 * VerifyAccountTokenResult. Missing data, an empty token and any other exception are logged and
 * turned into an error completion rather than thrown.
 */
using log4net;
using BribeTro;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace EAEngine.Commands
{
    public class VerifyAccountTokenCommand : IEAEngineCommand
    {
        public const string Command = "command.engine.verifyaccounttoken";

        private static readonly ILog _log = LogManager.GetLogger("VerifyAccountTokenCommand");
        private readonly CancellationToken _cancelToken;
        private readonly IEAEngineInternal _engine;
        private readonly CommandContext _command;

        public string Description => "Verify a supplied account token is the current account token the endpoint is using";

        internal VerifyAccountTokenCommand(IEAEngineInternal engine, CommandContext command, CancellationToken cancelToken)
        {
            _engine = engine;
            _command = command;
            _cancelToken = cancelToken;
        }

        public CommandCompletion Execute()
        {
            try
            {
                if (_command.Data == null)
                    throw new ArgumentException("No data is associated with this command");

                dynamic data = JsonConvert.DeserializeObject(_command.Data);
                // A payload without account_token fails here and ends in the catch below.
                string accountToken = data.account_token.ToString();
                if (string.IsNullOrEmpty(accountToken))
                    throw new ArgumentException("Token to test empty");

                // The comparison uses invariant culture and ignores case, so "AbC" and "abc"
                // verify as true.
                var verified = string.Compare(accountToken, _engine.GetAccountToken(), StringComparison.InvariantCultureIgnoreCase) == 0;
                // A mismatch is still a successful command; only the posted {"verified":false}
                // reports it.
                _engine.PostResultsToNebulaAsync(_command, ExtendedResultTypes.VerifyAccountTokenResult.ToResultType(), JsonConvert.SerializeObject(new { verified }));

                return CommandCompletion.Success();
            }
            catch (Exception e)
            {
                _log.Error("An error occurred while verifying the account token", e);
                return CommandCompletion.Errors("Unable to verify the account token due to error: " + e.Message + ".");
            }
        }
    }
}
