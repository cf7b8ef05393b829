namespace EAEngine.Http
{
    /// <summary>
    /// Run state of the communicator's service client thread.
    /// </summary>
    public enum CommunicatorStatus
    {
        /// <summary>
        /// The thread that hosts the process for the service client stops
        /// </summary>
        Stopped,
        /// <summary>
        /// The thread that hosts the process for the service client is running
        /// </summary>
        Running,
        /// <summary>
        /// The thread that hosts the process for the service client is paused
        /// </summary>
        Paused,
    }
}
