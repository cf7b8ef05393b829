/*
 * Contract exposing the command string that triggers a plugin update.
 */
namespace BribeTro
{
    public interface IUpdatePlugin
    {
        string UpdateCommandString { get; }
    }
}
