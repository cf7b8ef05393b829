using System.IO;
using SystemWrapper.IO;

namespace EAEngine.SystemIO
{
    /// <summary>
    /// Interface Factory to create DirectoryInfo
    /// </summary>
    internal interface IDirectoryInfoFactory
    {
        #region Methods
        /// <summary>
        ///  Init instance of DirectoryInfoWrap
        /// </summary>
        /// <param name="directory">The directory path to init instance</param>
        /// <returns>An object to represent a DirectoryInfo</returns>
        IDirectoryInfoWrap CreateInstance(string directory);

        /// <summary>
        ///  Init instance of DirectoryInfoWrap
        /// </summary>
        /// <param name="directoryInfo">The DirectoryInfo to init instance</param>
        /// <returns>An object to represent a DirectoryInfo</returns>
        IDirectoryInfoWrap CreateInstance(DirectoryInfo directoryInfo);
        #endregion
    }
}
