namespace EAControllerDomain
{
    /// <summary>
    /// Represents the interface for service control.
    /// </summary>
    public interface IServiceControl
    {
        /// <summary>
        /// Stops the service.
        /// </summary>
        void StopService();

        /// <summary>
        /// Starts the service.
        /// </summary>
        void StartService();

        /// <summary>
        /// Check whether service exists or not.
        /// </summary>
        /// <returns>True if service is exists, else false.</returns>
        bool DoesServiceExist();
    }
}
