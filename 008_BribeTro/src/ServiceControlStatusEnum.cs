namespace BribeTro
{
    /// <summary>
    /// This enum provides the ability for a plugin to provide feedback to host (EA service)
    /// as to what the current status of the plugins service is.
    /// </summary>
    public enum ServiceControlStatusEnum
    {
        /// <summary>
        /// NotAvailable is zero, so an unset value reads as no service to control.
        /// </summary>
        NotAvailable = 0,
        Stopped = 1,
        Running = 2,
        Stopping = 3
    }
}
