namespace NebulaExclusions.Host
{
    /// <summary>
    /// Implemented by components that need to react when the exclusion list is replaced.
    /// </summary>
    public interface INotifyExclusionsChanged
    {
        /// <summary>
        /// Gets called when the exclusions change
        /// </summary>
        /// <param name="storage">The current exclusion storage</param>
        /// <see cref="IRegisterExclusionSubscriptions.UnsubscribeFromExclusionChanges(string)"/>
        void OnExclusionChanged(NebulaExclusions.Store.IExclusionStorage storage);
    }

    /// <summary>
    /// Lets a host expose its subscription registrar to other components.
    /// </summary>
    public interface IProvideExclusionsRegistrar
    {
        IRegisterExclusionSubscriptions ExclusionsRegistrar { get; }
    }
}
