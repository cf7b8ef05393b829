/*
 * Lets a caller change the logging level to a given LoggingLevel.
 */
using BribeTro;

namespace EATray.Interfaces
{
    public interface ICanSetLoggingLevel
    {
        void SetLoggingLevel(LoggingLevel level);
    }
}
