/*
 * Forwards to Directory.GetFiles, which returns the matching file paths in the top directory only.
 */
using System.IO;

namespace EACommon.Utils
{
    public class DirectoryWrapCommon : IDirectoryWrapCommon
    {
        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }
    }
}
