namespace EAEngine.Communication
{
    using BribeTro;

    /// <summary>
    /// The interface for WCF hosting.
    /// </summary>
    internal interface IWCFHosting
    {
        /// <summary>
        /// Start the WCF host.
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the WCF host.
        /// </summary>
        void Stop();

        /// <summary>
        /// Abort is not documented here. Stop is the documented way to shut down.
        /// </summary>
        void Abort();

        /// <summary>
        /// Gets the Tray IPC interface.
        /// </summary>
        ITrayIPC TrayIPC { get; }

        /// <summary>
        /// Gets the Update States interface.
        /// </summary>
        IUpdateStates UpdateStates { get; }
    }
}
