/*
 * Contract for a job scheduled through the service: the command name it sends, and a Schedule
 * call.
 */
namespace EACmd.Commands
{
    public interface IScheduleAJob
    {
        string Command { get; }
        CommandRunResult Schedule();
    }
}
