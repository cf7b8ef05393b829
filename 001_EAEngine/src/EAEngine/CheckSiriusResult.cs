namespace EAEngine
{
    /// <summary>
    /// Outcome of an update check, telling the caller what to do next.
    /// </summary>
    public enum CheckSiriusResult
    {
        NoUpdates,
        EngineSvcUpdate,
        FailureRetryScheduleCheckSirius,
        RebootPending,
        ScheduleRefreshPolicy
    }
}
