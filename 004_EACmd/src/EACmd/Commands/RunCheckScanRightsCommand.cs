/*
 * Asks the service whether the user with the given SID may run a threat scan; the request carries
 * no data and reply handling comes from RunCommandWithResponse.
 */
using EACmd.Pipes;

namespace EACmd.Commands
{
    public class RunCheckScanRightsCommand : RunCommandWithResponse
    {
        public override bool IsSecuredCommand => false;
        public override string CommandText => CommandsDictionary.ScanRightsCheckCommand;

        protected override string CommandDescription => "Rights to run Threat Scan";

        public RunCheckScanRightsCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser,
            string userSid, int timeout = 30)
            : base(pipeService, envelopeParser, userSid, timeout)
        {
        }
    }
}
