namespace IxleRel.AntiTamper
{
    /// <summary>
    /// Decides whether an uninstall of the agent may go on.
    /// </summary>
    internal interface IProtectUnauthorizedUninstall
    {
        /// <summary>
        /// Minutes to wait for the password check.
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// True when the uninstall is allowed.
        /// </summary>
        bool ProcessUninstallCall(bool isSilent);
    }
}
