namespace EAEngine.Communication
{
    using BribeTro;

    /// <summary>
    /// The interface for Tray IPC. To talk to Tray, EAEngine use this interface.
    /// </summary>
    public interface ITrayIPC
    {
        /// <summary>
        /// Raised when a command is received from Tray.
        /// </summary>
        event CommandResponseDelegate CommandResponseEvent;

        /// <summary>
        /// Fire the <see cref="RebootPostponeCommand"/> event to Tray.
        /// </summary>
        /// <param name="command">The reboot postpone command</param>
        void FireRebootPostponeRequest(RebootPostponeCommand command);

        /// <summary>
        /// Fire the Status event to Tray.
        /// </summary>
        /// <param name="status">The <see cref="TrayStatusEnum"/></param>
        /// <param name="productCode">The <see cref="ProductCodeEnum"/></param>
        void FireStatusUpdate(TrayStatusEnum status, ProductCodeEnum productCode);

        /// <summary>
        /// Fire the Reboot Postponed event.
        /// </summary>
        /// <param name="command">The <see cref="RebootPostponeCommand"/></param>
        void FireRebootPostponed(RebootPostponeCommand command);
    }
}
