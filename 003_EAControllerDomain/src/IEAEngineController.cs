namespace EAControllerDomain
{
    /// <summary>
    /// Interface for an Engine Controller.
    /// </summary>
    public interface IEAEngineController
    {
        /// <summary>
        /// Async Initialization of the Engine
        /// </summary>
        ITaskWaitable InitializeAsync(IEAHost host);

        /// <summary>
        /// Configure the controller
        /// </summary>
        void Configure(ISettingsParser settings, string dataFolder, string rootFolder);

        /// <summary>
        /// Stop the engine.
        /// </summary>
        ITaskWaitable StopAsync();

        /// <summary>
        /// Execution has ended, got to shutdown now.
        /// </summary>
        void OnShutdown();
    }

    /// <summary>
    /// Interface for a Controller.
    /// </summary>
    public interface IEAEngineControllerV2 : IEAEngineController
    {
        /// <summary>
        /// Configure the controller
        /// </summary>
        void Configure(IEAHost host, ISettingsParser settings, string dataFolder, string rootFolder);
    }

    /// <summary>
    /// Interface for a Controller that reports windows session events.
    /// </summary>
    public interface IEAEngineHandlesSessionChanges
    {
        /// <summary>
        /// Event handler for a session change notification.
        /// </summary>
        void OnSessionChanged(int sessionId);
    }

    /// <summary>
    /// Interface for A controller that reports windows session events.
    /// </summary>
    public interface IEAEngineHandlesSessionChangesV2 : IEAEngineHandlesSessionChanges
    {
        /// <summary>
        /// Event handler for a session change notification.
        /// </summary>
        /// <param name="sender">sender of the change event.</param>
        /// <param name="description">ssession event details.</param>
        void OnSessionChanged(object sender, SessionChangeDetails description);
    }

    /// <summary>
    /// Each numbered version extends the one before it, so an engine implementing a later version
    /// also satisfies every earlier contract a host may check for.
    /// </summary>
    public interface IEAEngineControllerV3 : IEAEngineControllerV2
    {
        /// <summary>
        /// Returns the password tied to uninstall protection of the service.
        /// </summary>
        string GetUninstallPassword();
    }

    public interface IEAEngineControllerV4 : IEAEngineControllerV3
    {
        /// <summary>
        /// Returns an account token kept by the engine.
        /// </summary>
        string GetAccountToken();
    }

    public interface IEAEngineControllerV5 : IEAEngineControllerV4
    {
        /// <summary>
        /// Reports whether the service runs as a protected service.
        /// </summary>
        bool IsProtectedService { get; }
    }

    public interface IEAEngineControllerV6 : IEAEngineControllerV5
    {
        /// <summary>
        /// Takes a timeout in minutes, not the milliseconds used by ITaskWaitable.Wait.
        /// </summary>
        void SetServicesPipeTimeout(int minutes);
    }

    public interface IEAEngineControllerV7 : IEAEngineControllerV6
    {
        /// <summary>
        /// Returns whether the service monitor was started.
        /// </summary>
        bool StartServiceMonitor();
    }

    public interface IEAEngineControllerV8 : IEAEngineControllerV7
    {
        /// <summary>
        /// Returns whether a support tool uninstall is in progress.
        /// </summary>
        bool IsSupportToolUninstalling();
    }

    /// <summary>
    /// Separate from the versioned controller chain, so an engine can take resume notifications
    /// without implementing any particular controller version.
    /// </summary>
    public interface IEAEngineHandlesResume
    {
        /// <summary>
        /// Notify the engine that is time to Wake up!
        /// </summary>
        void Resume();
    }

}
