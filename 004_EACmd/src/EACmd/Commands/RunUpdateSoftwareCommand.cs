/*
 * Asks the service to update software now. The request carries an ignore_metering flag and is sent
 * on behalf of a user SID. Every response goes to the shared outcome handling, so Result keeps its
 * success message unless that handling changes it. The run waits up to 30 seconds.
 */
using EACmd.Pipes;
using BribeTro;
using EACmd.DataContract;
using Newtonsoft.Json;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunUpdateSoftwareCommand : RunCommandBase
    {
        #region Private Fields

        private readonly string _userSid;
        private readonly bool _bypassMetering;

        #endregion

        #region Constructor

        public RunUpdateSoftwareCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, bool byPassMetering, string userSid) : base(pipeService, envelopeParser, 30)
        {
            _bypassMetering = byPassMetering;
            _userSid = userSid;
            Result = new CommandRunResult { ExitCode = ExitCode.Success, Message = "Command completed successfully." };
        }

        #endregion
        #region Properties

        public override string CommandText => "command.machine.update.now";

        public override bool IsSecuredCommand => false;

        #endregion

        public override CommandRunResult Run()
        {
            // The anonymous object serializes to {"ignore_metering":true} when metering is
            // bypassed, and to false otherwise.
            return SendAndWait(NewContext(JsonConvert.SerializeObject(new { ignore_metering = _bypassMetering }), _userSid));
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            // No result type is handled here, so only the shared outcome handling can end the wait
            // or change Result.
            HandleOutcome(context);
        }
    }
}
