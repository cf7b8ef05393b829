namespace BribeTro
{
    /// <summary>
    /// Defines types of value, when the settings handling class should defer saving its obtained settings
    /// </summary>
    public enum DeferSaveSettings
    {
        /// <summary>
        /// Never defer saving this value to later time, possibly we may try to save the
        /// value immediately
        /// </summary>
        NoDefer,

        /// <summary>
        /// No matter if this value is modified, or not, always defer its save to later time
        /// </summary>
        DeferAlways,

        /// <summary>
        /// Defer an value only if it has not been saved last time. If the value, after read, does not differ from the value stored
        /// physically in storage, we shouldn't be defering its save to later time.
        /// </summary>
        DeferOnlyIfNotSaved,
    }
}
