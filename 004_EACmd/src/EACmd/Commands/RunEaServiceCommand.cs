/*
 * Sends command.service.stop, which only an administrator may run, and then waits for the service
 * to stop, with 60 passed as TimeOut. Sending, the rights check and the waiting are
 * RunNoResponseCommand's. The description and waiting text set here appear in its messages.
 */
using log4net;
using System.Security.Principal;

namespace EACmd.Commands
{
    public class RunEaServiceCommand : RunNoResponseCommand
    {
        private static readonly ILog _log = LogManager.GetLogger("RunEaServiceCommand");

        public RunEaServiceCommand(Pipes.IProvidePipeCommunication pipeService,
            IManageServices scm, WindowsIdentity identity) : base(pipeService, scm, identity)
        {
        }

        public override bool IsSecuredCommand => true;
        public override string CommandText => "command.service.stop";
        protected override int TimeOut => 60;
        protected override string CommandDescription => "Stop EA Service command";
        protected override string WaitingForText => "EA Service to stop";
        protected override ILog Logger => _log;
    }
}
