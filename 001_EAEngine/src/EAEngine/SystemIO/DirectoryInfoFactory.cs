using System.IO;
using SystemWrapper.IO;

namespace EAEngine.SystemIO
{
    /// <summary>
    /// Factory to create DirectoryInfo
    /// </summary>
    internal class DirectoryInfoFactory : IDirectoryInfoFactory
    {
        #region Methods
        /// <summary>
        ///  Init instance of DirectoryInfoWrap
        /// </summary>
        /// <param name="directory">The directory path to init instance</param>
        /// <returns>An object to represent a DirectoryInfo</returns>
        IDirectoryInfoWrap IDirectoryInfoFactory.CreateInstance(string directory)
        {
            // Explicit interface implementation, so callers reach this only through
            // IDirectoryInfoFactory; tests can substitute a fake factory and avoid touching the
            // real file system.
            return new DirectoryInfoWrap(directory);
        }

        /// <summary>
        ///  Init instance of DirectoryInfoWrap
        /// </summary>
        /// <param name="directoryInfo">The DirectoryInfo to init instance</param>
        /// <returns>An object to represent a DirectoryInfo</returns>
        IDirectoryInfoWrap IDirectoryInfoFactory.CreateInstance(DirectoryInfo directoryInfo)
        {
            // Wraps an existing DirectoryInfo rather than a path, letting code that already holds
            // one keep it behind the same testable interface.
            return new DirectoryInfoWrap(directoryInfo);
        }
        #endregion
    }
}
