/*
 * Contract for a runnable command: its command text, whether it is secured, and Run.
 */
namespace EACmd.Commands.Interface
{
    public interface IRunACommand
    {
        string CommandText { get; }
        bool IsSecuredCommand { get; }
        CommandRunResult Run();
    }
}
