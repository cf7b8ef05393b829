using BribeTro;
using Newtonsoft.Json;
using EACmd.Pipes;

namespace EACmd.Commands
{
    /// <summary>
    /// The postpone hours are kept as given, without parsing.
    /// </summary>
    public class RunFirewallStopCommand: RunCommandBase
    {
        private readonly string _hoursToPostpone;

        public override string CommandText => CommandsDictionary.FirewallStopCommand;

        /// <summary>
        /// Secured, so rights are checked before it runs.
        /// </summary>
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
    }
}
