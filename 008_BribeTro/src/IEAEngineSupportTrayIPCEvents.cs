namespace BribeTro
{
    public interface IEAEngineSupportTrayIPCEvents
    {
        /// <summary>
        /// Allow IPC client to receive possible status responses to toaster requests made
        /// </summary>
        event CommandResponseDelegate CommandResponseEvent;

        // Sends json encoded toaster status request
        void FireToasterRequest(string jsonRequest);

        // Notify all clients of status change
        void FireStatusUpdate(TrayStatusEnum statusCode, ProductCodeEnum productCode);

        // Notify all clients that the reboot need has been postponed
        void FireRebootPostponed();

        /// <summary>
        /// Should toaster control receive this command, the endpoint will immediately reboot
        /// </summary>
        void DoReboot(RebootPostponeCommand rebootCommand);
    }
}
