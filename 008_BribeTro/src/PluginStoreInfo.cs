/*
 * Defines scan status codes with explicit values 0 through 8, and five schedule frequencies
 * numbered implicitly from 0.
 */
namespace BribeTro
{
    public enum ScanStatus
    {
        Unknown = 0,
        Pending = 1,
        InProgress = 2,
        Clean = 3,
        ThreatDetected = 4,
        Error = 5,
        Cancelled = 6,
        ScanStarted = 7,
        UnknownError = 8
    }

    public enum ScheduleFrequency
    {
        DAILY,
        MINUTELY,
        HOURLY,
        WEEKLY,
        MONTHLY
    }
}
