namespace BribeTro
{
    /// <summary>
    /// When software updates are installed, certain services may need to be restarted, this is the interface
    /// for handling that.  Since the ELAM must be restarted after update; plugins can use this interface to 
    /// work around the need to restart the ELAM during a Software update.
    /// </summary>
    public interface IManageELAM
    {
        /// <summary>
        /// These two must be called as a pair around applying an update.
        /// </summary>
        void BeforeUpdateApplied();
        void AfterUpdateApplied();
    }
}
