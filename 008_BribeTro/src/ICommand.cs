/*
 * Contract for a runnable unit that reports a CommandCompletion when it is executed.
 */
namespace BribeTro
{
    public interface ICommand
    {
        CommandCompletion Execute();
    }
}
