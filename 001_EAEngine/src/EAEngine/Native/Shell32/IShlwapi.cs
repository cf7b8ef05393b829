namespace EAEngine.Native.Shell32
{
    /// <summary>
    /// Virtual container that represents Shlwapi.dll - a Windows OS library.
    /// </summary>
    public interface IShlwapi
    {
        /// <summary>
        /// Use IsOS to determine whether the current operating system is Windows Server.
        /// </summary>
        /// <returns>True if the Server OS is found, false if not</returns>
        bool IsWindowsServer();
    }
}
