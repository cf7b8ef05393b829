/*
 * Asks the service to stop the firewall management plugin for a number of hours, sent as the
 * postpone setting. Run wraps the hours in UpdateSettings and sends them as JSON. Only outcome
 * events are handled, so the default success message stands unless a failure, a disconnect or the
 * timeout replaces it.
 */
using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;
using EACmd.DataContract;
using CommandContextWithResults = EAEngine.Pipes.CommandContextWithResults;

namespace EACmd.Commands
{
    public class RunFirewallStopCommand: RunCommandBase
    {
        /// <summary>
        /// Passed on as given; it is not parsed or checked here.
        /// </summary>
        private readonly string _hoursToPostpone;

        public override string CommandText => CommandsDictionary.FirewallStopCommand;

        public override bool IsSecuredCommand => true;

        public RunFirewallStopCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, string hoursToPostpone) : base(pipeService, envelopeParser)
        {
            _hoursToPostpone = hoursToPostpone;
            Result = new CommandRunResult
            {
                ExitCode = ExitCode.Success,
                Message = "Disabling Firewall Management plugin completed successfully."
            };
        }

        public override CommandRunResult Run()
        {
            // Action is left unset, so Json.NET writes it as null next to settings {"postpone":
            // hours}.
            var settings = new UpdateSettings { Settings = new System.Collections.Generic.Dictionary<string, string> { { "postpone", _hoursToPostpone } } };
            return SendAndWait(NewContext(JsonConvert.SerializeObject(settings)));
        }

        protected override void HandleCommandResponse(CommandContextWithResults context)
        {
            HandleOutcome(context);
        }
    }
}
