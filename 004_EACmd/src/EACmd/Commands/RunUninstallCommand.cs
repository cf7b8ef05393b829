/*
 * Declares the uninstall command on the no-response command base. This class supplies only its
 * text, a TimeOut of 60, and the description, waiting text and logger that the base uses for its
 * flow.
 */
using EACmd.DataContract;
using EACmd.Pipes;
using log4net;
using System.Security.Principal;

namespace EACmd.Commands
{
    public class RunUninstallCommand : RunNoResponseCommand
    {
        #region Logger

        private static readonly ILog _log = LogManager.GetLogger("RunUninstallCommand");

        #endregion

        #region Properties

        /// <summary>
        /// The command is always secured, unlike SysPrep, which is secured only when the program
        /// runs interactively.
        /// </summary>
        public override bool IsSecuredCommand => true;

        public override string CommandText => "command.uninstall";

        protected override int TimeOut => 60;

        protected override string CommandDescription => "Run uninstall command";

        protected override string WaitingForText => "Uninstall command to complete";

        protected override ILog Logger => _log;

        #endregion

        #region Constructors

        public RunUninstallCommand(IProvidePipeCommunication pipeService, IManageServices scm, WindowsIdentity identity) : base(pipeService, scm, identity) { }
        
        #endregion
    }
}
