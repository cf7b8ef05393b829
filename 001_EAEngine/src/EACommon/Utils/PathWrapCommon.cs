/*
 * Exposes Path.GetDirectoryName and Path.GetFileName as instance methods behind IPathWrapCommon.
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
