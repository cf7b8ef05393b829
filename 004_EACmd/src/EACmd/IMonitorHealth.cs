/*
 * Contract for a health monitor whose Start returns an exit code.
 */
namespace EACmd
{
    public interface IMonitorHealth
    {
        ExitCode Start();
    }
}
