/*
 * Runs the same update-settings flow under a different command text. It passes true for
 * secureThisCommand, so this variant is always secured.
 */
using EACmd.DataContract;
using EACmd.Pipes;

namespace EACmd.Commands
{
    public class RunUpdateProxySettingsCommand : RunUpdateSettingsCommand
    {
        public override string CommandText => "command.settings.updateappsettings";

        public RunUpdateProxySettingsCommand(IProvidePipeCommunication pipeService, EnvelopeParser envelopeParser, UpdateSettings updateSettings, string description) : base(pipeService, envelopeParser, updateSettings, description, true)
        {   
        }
    }    
}
