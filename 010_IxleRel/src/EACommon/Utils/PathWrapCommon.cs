/*
 * Forwards directory-name and file-name extraction to System.IO.Path behind IPathWrapCommon, so
 * callers can substitute their own path handling.
 */
using System.IO;

namespace EACommon.Utils
{
    public class PathWrapCommon : IPathWrapCommon
    {
        public string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public string GetFileName(string path)
        {
            return Path.GetFileName(path);
        }
    }
}
