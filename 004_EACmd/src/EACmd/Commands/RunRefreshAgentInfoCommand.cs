/*
 * Requests a refresh of the agent information, with optional data and the user's SID; sending and
 * outcome handling come from RunGenericCommand.
 */
using EACmd.DataContract;
using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    public class RunRefreshAgentInfoCommand : RunGenericCommand
    {
        public RunRefreshAgentInfoCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser,
            string userSid) : base(pipeService, envelopeParser, userSid)
        {
        }

        public RunRefreshAgentInfoCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser,
            string userSid, string data) : base(pipeService, envelopeParser, userSid, data)
        {
        }

        public override string CommandText => CommandsDictionary.AgentInfoRefresh;
        public override bool IsSecuredCommand => false;
    }
}
