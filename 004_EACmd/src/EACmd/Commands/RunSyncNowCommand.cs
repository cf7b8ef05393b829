/*
 * Sends the machine sync event through the generic command runner, with an optional data payload.
 * The first constructor passes null for that payload. The command is not secured.
 */
using EACmd.Pipes;

namespace EACmd.Commands
{
    public class RunSyncNowCommand : RunGenericCommand
    {
        public RunSyncNowCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, string userSid) : base(pipeService, envelopeParser, userSid, null)
        {
        }

        public RunSyncNowCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, string userSid, string data) : base(pipeService, envelopeParser, userSid, data)
        {
        }

        public override bool IsSecuredCommand => false;

        public override string CommandText => "event.machine.sync";
    }
}
