/*
 * Runs a threat scan in which Remove is set, after two preliminary commands. First a rights check
 * must succeed, else AccessDenied. Then an in-progress check must not report CommandFailure, else
 * CommandFailure. Only then is the scan JSON sent with the user SID, and the run waits up to 30
 * seconds. Receiving the scan result ends the wait with the constructor's success message.
 */
using EACmd.Commands.Interface;
using EACmd.Pipes;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using System;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    internal class RunThreatScanCommand : RunCommandBase
    {
        #region Private Data

        private readonly string _userSid;
        /// <summary>
        /// Its Success exit code means the scan is allowed. Any other code, Timeout included,
        /// denies the scan.
        /// </summary>
        private IRunACommand _checkRightsCommand;
        /// <summary>
        /// Only a CommandFailure exit code means another scan is running. Success, Timeout or any
        /// other code lets the scan go ahead.
        /// </summary>
        private IRunACommand _checkIfInProgressCommand;

        #endregion

        #region Properties

        public override string CommandText => "command.threat.scan";

        public override bool IsSecuredCommand => false;

        #endregion

        #region Constructor

        public RunThreatScanCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, string userSid, IRunACommand checkRightsCommand, IRunACommand checkIfInProgressCommand) : base(pipeService, envelopeParser, 30)
        {
            _userSid = userSid;
            _checkRightsCommand = checkRightsCommand;
            _checkIfInProgressCommand = checkIfInProgressCommand;
            // Until the function returns something, the Result is always receipt of command
            Result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Scan completed successfully." };
        }

        #endregion

        #region Private Methods

        private bool IsScanAllowed()
        {
            // Each check is a full command run with its own pipe exchange, so calling this twice
            // runs the check twice.
            return _checkRightsCommand.Run().ExitCode == ExitCode.Success;
        }

        private bool IsOtherScanIsInPorgress()
        {
           return _checkIfInProgressCommand.Run().ExitCode == ExitCode.CommandFailure;
        }

        private string GetScanCommandJson()
        {
            var scanCommand = new ScanCommand();
            scanCommand.Settings.Type = ScanSettings.ScanType.ThreatScan;
            scanCommand.Settings.Remove = true;
            return JsonConvert.SerializeObject(scanCommand);
        }

        #endregion

        public override CommandRunResult Run()
        {
            // Rights are checked first, so a denied endpoint never runs the in-progress query.
            if (!IsScanAllowed())
            {
                SetResult(ExitCode.AccessDenied, "Running a threat scan is not allowed on this endpoint.");
                // The run returns here without sending anything over the pipe.
                return Result;
            }
            if (IsOtherScanIsInPorgress())
            {
                // For example, if the in-progress check returns CommandFailure, the run returns
                // that code without starting a scan.
                SetResult(ExitCode.CommandFailure, "Another scan is in progress.");
                return Result;
            }
            // The scan JSON has Type ThreatScan and Remove true. The user SID is sent with it.
            return SendAndWait(NewContext(GetScanCommandJson(), _userSid));
        }

        /// <summary>
        /// The scan result is the command's answer and ends the wait, like an outcome event.
        /// </summary>
        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            // Any other message goes to the shared outcome handling, which may still set a
            // failure.
            if (context.ResultType == ResultType.THREAT_SCAN_RESULT)
                PipeCancelTokenSource.Cancel();
            else
                HandleOutcome(context);
        }
    }
}
