using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    /// <summary>
    /// Secured, so the caller's rights are checked before it runs; the timeout is 30 seconds.
    /// </summary>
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
    }
}
