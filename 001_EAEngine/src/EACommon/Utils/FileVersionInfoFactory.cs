/*
 * Reads a file's version resource with FileVersionInfo.GetVersionInfo and returns it wrapped as
 * IFileVersionInfoWrap.
 */
using System.Diagnostics;

namespace EACommon.Utils
{
    public class FileVersionInfoFactory : IFileVersionInfoFactory
    {
        public IFileVersionInfoWrap Create(string fileName)
        {
            return new FileVersionInfoWrap(FileVersionInfo.GetVersionInfo(fileName));
        }
    }
}
