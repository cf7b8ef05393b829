using System.ServiceProcess;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Wrapper of class FileVersionInfo
    /// </summary>
    public interface IFileVersionInfoWrap
    {
        /// <summary>
        /// Gets all the file version information for the specified file
        /// </summary>
        /// <param name="fileName">The fully qualified path and file name</param>
        /// <returns>All the file version information</returns>
        FileVersionData GetFileVersionInfo(string fileName);
    }
}
