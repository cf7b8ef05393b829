/*
 * Forwards file searches to Directory.GetFiles behind IDirectoryWrapCommon so callers can
 * substitute it.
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
