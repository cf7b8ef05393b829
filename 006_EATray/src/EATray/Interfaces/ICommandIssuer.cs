using BribeTro;

namespace EATray.Interfaces
{
    /// <summary>
    /// Sends a command to the engine; false when it could not be sent.
    /// </summary>
    public interface ICommandIssuer
    {
        bool Issue(CommandContext command);
    }
}
