/*
 * Declares the SysPrep command on the no-response command base. This class supplies only the
 * command text, a TimeOut of 60, and the description, waiting text and logger that the base uses.
 */
using EACmd.DataContract;
using EACmd.Pipes;
using log4net;
using System;
using System.Security.Principal;

namespace EACmd.Commands
{
    public class RunSysPrepCommand : RunNoResponseCommand
    {
        #region Logger

        private static readonly ILog _log = LogManager.GetLogger("RunSysPrepCommand");

        #endregion

        #region Properties

        /// <summary>
        /// The command is secured only when Program.IsUserInteractive is true. In a non-interactive
        /// run it is not flagged as secured.
        /// </summary>
        public override bool IsSecuredCommand => Program.IsUserInteractive;

        public override string CommandText => "command.sysprep";

        protected override int TimeOut => 60;

        protected override string CommandDescription => "Run SysPrep command";

        protected override string WaitingForText => "SysPrep command to complete";

        protected override ILog Logger => _log;

        #endregion

        #region Constructors

        public RunSysPrepCommand(IProvidePipeCommunication pipeService, IManageServices scm, WindowsIdentity identity) : base(pipeService, scm, identity) { }

        #endregion
    }
}
