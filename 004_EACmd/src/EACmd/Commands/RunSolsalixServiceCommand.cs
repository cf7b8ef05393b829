/*
 * Sends a start or stop request for the SOLSALIX service through the pipe. The constructor accepts
 * only the two service_control command names and throws ArgumentException for any other. Stopping
 * requires an administrator; starting does not. Outcome events end the wait as in RunCommandBase.
 */
using BribeTro;
using System.Collections.Generic;
using System.Security.Principal;
using EACmd.DataContract;
using Newtonsoft.Json;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunSolsalixServiceCommand : RunCommandBase
    {
        private readonly WindowsIdentity _identity;
        private readonly bool _isStopCommand;

        public override string CommandText { get; }

        /// <summary>
        /// Only stopping counts as a secured command.
        /// </summary>
        public override bool IsSecuredCommand => CommandText == "command.service_control.stop";

        /// <summary>
        /// Field initializers run before the constructor body, so this list is ready when the
        /// constructor calls ValidateCommand.
        /// </summary>
        private readonly IReadOnlyList<string> _allowedCommands = new List<string>
        {
            "command.service_control.stop",
            "command.service_control.start"
        };
        public RunSolsalixServiceCommand(Pipes.IProvidePipeCommunication pipeService, Pipes.EnvelopeParser envelopeParser,
            WindowsIdentity identity, string command) : base(pipeService, envelopeParser)
        {
            ValidateCommand(command);
            // Set after validation, so it is false only for the start command.
            _isStopCommand = command == "command.service_control.stop";
            _identity = identity ?? WindowsIdentity.GetCurrent();

            CommandText = command;
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = (_isStopCommand ? "Stop" : "Start") + " SOLSALIX service command completed successfully"
            };
        }

        private bool ValidateUserRights(bool isStopCommand)
        {
            // Start needs no rights check; stop needs the identity to be in the Administrators
            // role.
            if (!isStopCommand)
                return true;

            var principal = new WindowsPrincipal(_identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void ValidateCommand(string command)
        {
            if (!System.Linq.Enumerable.Contains(_allowedCommands, command))
                throw new System.ArgumentException("Unsupported service control command: " + command, nameof(command));
        }

        public override CommandRunResult Run()
        {
            if (!ValidateUserRights(_isStopCommand))
            {
                SetResult(ExitCode.AccessDenied);
                return Result;
            }
            // The data names the service, and the SID comes from the given identity, or from the
            // current process's identity when none was given.
            return SendAndWait(NewContext("SOLSALIXService", Program.GetUserSid(_identity)));
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            HandleOutcome(context);
        }
    }
}
