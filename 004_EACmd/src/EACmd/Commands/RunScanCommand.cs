using EACmd.Pipes;
using log4net;
using Newtonsoft.Json;

namespace EACmd.Commands
{
    /// <summary>
    /// Sends a threat scan request for a list file on behalf of a user SID; unsecured, with a 30
    /// second timeout.
    /// </summary>
    public class RunScanCommand : RunCommandBase
    {
        #region Private Data

        private readonly string _listFile;
        private readonly string _userSid;

        #endregion

        #region Properties

        public override string CommandText => "command.threat.scan";

        public override bool IsSecuredCommand => false;

        #endregion

        #region Constructor

        public RunScanCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, string listFile, string userSid) : base(pipeService, envelopeParser, 30)
        {
            _listFile = listFile;
            _userSid = userSid;
            Result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Scan completed successfully." };
        }

        #endregion
    }
}
