/*
 * Asks the service for a custom scan of the paths named in a list file, on behalf of a user SID,
 * and waits up to 30 seconds. Result starts as a success message. Receiving the scan result only
 * ends the wait, so that message stands unless the outcome handling changes it.
 */
using EACmd.Pipes;
using log4net;
using Newtonsoft.Json;
using BribeTro;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunScanCommand : RunCommandBase
    {
        #region Private Data

        /// <summary>
        /// Path to a file that lists what to scan. It is never a single path to scan.
        /// </summary>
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

        /// <summary>
        /// Scans the paths listed in the list file.
        /// </summary>
        public override CommandRunResult Run()
        {
            var scanCommand = new ScanCommand();
            scanCommand.Settings.Type = ScanSettings.ScanType.CustomScan;
            // This flag makes ScanPath be read as a list file rather than as a target.
            scanCommand.Settings.ScanPathFromListFile = true;
            scanCommand.Settings.ScanPath = _listFile;
            // The serialized ScanCommand is the context's data. The user SID goes with it in the
            // same context.
            return SendAndWait(NewContext(JsonConvert.SerializeObject(scanCommand), _userSid));
        }

        /// <summary>
        /// The scan result is the command's answer and ends the wait, like an outcome event.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            // The scan result leaves Result untouched, so the run reports "Scan completed
            // successfully." unless an earlier outcome changed it.
            if (context.ResultType == ResultType.THREAT_SCAN_RESULT)
                PipeCancelTokenSource.Cancel();
            else
                HandleOutcome(context);
        }
    }
}
