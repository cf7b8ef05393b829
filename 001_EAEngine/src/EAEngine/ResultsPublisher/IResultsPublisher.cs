/*
 * Contract for publishing a command's outcome as a CommandContext, a ResultType and a JSON payload
 * string.
 */
using BribeTro;

namespace EAEngine.ResultsPublisher
{
    public interface IResultsPublisher
    {
        void Publish(CommandContext commandContext, ResultType resultType, string jsonData);
    }
}
