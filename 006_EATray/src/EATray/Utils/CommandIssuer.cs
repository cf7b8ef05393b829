/*
 * Issues a command by sending it through the tray's single pipe connector and reports whether the
 * send succeeded.
 */
using BribeTro;
using EATray.Interfaces;

namespace EATray.Utils
{
    public class CommandIssuer : ICommandIssuer
    {
        public bool Issue(CommandContext command) => TrayPipeConnector.Instance.Send(command);
    }
}
