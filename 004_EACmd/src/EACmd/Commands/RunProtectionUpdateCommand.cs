/*
 * Requests a protection update now, with optional data and the user's SID; sending and outcome
 * handling come from RunGenericCommand, which reports its generic success message.
 */
using EACmd.DataContract;
using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    public class RunProtectionUpdateCommand : RunGenericCommand
    {
        public RunProtectionUpdateCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser,
            string userSid) : base(pipeService, envelopeParser, userSid)
        {
        }

        public RunProtectionUpdateCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser,
            string userSid, string data) : base(pipeService, envelopeParser, userSid, data)
        {
        }

        public override string CommandText => CommandsDictionary.ProtectionUpdateCommand;

        public override bool IsSecuredCommand => false;
    }
}
