namespace NebulaExclusions.Host
{
    using NebulaExclusions.Store;

    /// <summary>
    /// Subscribers are keyed by caller id, so the same key must be used to unsubscribe.
    /// </summary>
    public interface IRegisterExclusionSubscriptions
    {
        /// <summary>
        /// Returns the storage currently in effect, holding the etag and the exclusion list.
        /// </summary>
        IExclusionStorage GetExclusionStorage();

        /// <summary>
        /// Allows any exclusion change to be informed to a set of subscribers
        /// </summary>
        /// <param name="key">The caller uid</param>
        /// <param name="subscriber">Any object, that implements <c>INotifyExclusionsChanged</c>. See <seealso cref="NebulaExclusions.Host.IRegisterExclusionSubscriptions.UnsubscribeFromExclusionChanges(string)"/></param>
        void SubscribeToExclusionChanges(string key, INotifyExclusionsChanged subscriber);

        /// <summary>
        /// Removes the subscription to the exclusion changes
        /// </summary>
        /// <param name="key">The caller uid, used in <see cref="NebulaExclusions.Host.IRegisterExclusionSubscriptions.SubscribeToExclusionChanges(string, INotifyExclusionsChanged)"/></param>
        void UnsubscribeFromExclusionChanges(string key);
    }
}
