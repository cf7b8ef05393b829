/*
 * Sends the serialized UpdateSettings to the service and waits up to 30 seconds. When the
 * UpdateSettingsResult arrives, its success flag decides the outcome and the wait ends. The
 * description is built into both the success and the failure message. A derived class can replace
 * the command text.
 */
using EACmd.DataContract;
using EACmd.Pipes;
using Newtonsoft.Json;
using BribeTro;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunUpdateSettingsCommand : RunCommandBase
    {
        #region Private Fields
        protected readonly UpdateSettings _updateSettings;
        /// <summary>
        /// The description is built into both messages. For example, "change proxy" gives "Command
        /// to change proxy completed successfully." or "Command to change proxy failed."
        /// </summary>
        protected readonly string _description;
        /// <summary>
        /// Set once from the constructor argument. The proxy-settings subclass always passes true.
        /// </summary>
        private bool _isSecuredCommand;

        #endregion
        public override string CommandText => "command.settings.update";

        public override bool IsSecuredCommand => _isSecuredCommand;

        #region Constructor

        public RunUpdateSettingsCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, UpdateSettings updateSettings, string description, bool secureThisCommand) : base(pipeService, envelopeParser, 30)
        {
            _updateSettings = updateSettings;
            _description = description;
            // Until the function returns something, the Result is always receipt of command
            Result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Command to " + _description + " completed successfully." };
            _isSecuredCommand = secureThisCommand;
        }

        #endregion


        public override CommandRunResult Run()
        {
            return SendAndWait(NewContext(JsonConvert.SerializeObject(_updateSettings)));
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            if (IsResult(context, ExtendedResultTypes.UpdateSettingsResult))
            {
                // Only the lowercase success field is read. If the field is missing, the
                // template's false stands, so {} fails and {"success":true} keeps the success
                // message.
                if (!JsonConvert.DeserializeAnonymousType(context.Json, new { success = false }).success)
                    SetResult(ExitCode.CommandFailure, "Command to " + _description + " failed.");
                // The wait ends for both outcomes. Only a failure rewrites Result.
                PipeCancelTokenSource.Cancel();
                return;
            }
            HandleOutcome(context);
        }
    }
}
