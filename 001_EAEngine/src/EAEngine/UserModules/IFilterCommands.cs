/*
 * Two separate checks on a CommandContext: whether the command is supported and whether it is
 * excluded.
 */
using BribeTro;

namespace EAEngine.UserModules
{
    internal interface IFilterCommands
    {
        bool IsCommandSupported(CommandContext command);
        bool IsCommandExcluded(CommandContext command);
    }
}
