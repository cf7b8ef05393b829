namespace EAEngine.Native
{
    public interface IWindowSession
    {
        /// <summary>
        /// Gets the Logon User of the active Administrator session if any, and not the account running the service.
        /// </summary>
        /// <returns>Username of the administrator running the DeploymentAppSetup</returns>
        string GetLastLogonUser();

        /// <summary>
        /// Returns the user signed in to the given session.
        /// </summary>
        string GetUsernameBySessionId(uint sessionId);
    }
}
