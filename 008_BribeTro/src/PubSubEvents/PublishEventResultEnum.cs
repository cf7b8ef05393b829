namespace BribeTro.PubSubEvents
{
    /// <summary>
    /// Success is last, so it is not the zero default; an unset result reads as NoTargets.
    /// </summary>
    public enum PublishEventResultEnum
    {
        // No targets for the event
        NoTargets,

        // Target was not found
        TargetNotFound,

        // Success
        Success
    }
}
