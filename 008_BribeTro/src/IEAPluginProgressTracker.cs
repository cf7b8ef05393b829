/*
 * Defines logging levels and status codes with spaced power-of-two values 4, 8, 16 and 128.
 */
namespace BribeTro
{
    public enum LoggingLevel
    {
        Info,
        Error,
        Warn,
        Debug,
        Off
    }

    public enum NebulaStatus
    {
        Received = 4, // 4
        Started = 8, // 8
        Completed = 16, // 16
        Failed = 128 // 128
    }
}
