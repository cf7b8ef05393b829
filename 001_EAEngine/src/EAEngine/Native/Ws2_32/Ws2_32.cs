/*
 * Reads and sets the Winsock layered-provider category recorded for an application path. A nonzero
 * return from either call is a failure, turned into a Win32Exception built from the errno the
 * function reports, not from the thread's last error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EAEngine.Native.Ws2_32
{
    /// <summary>
    /// The Winsock layered-provider categories of applications (WSC*ApplicationCategory).
    /// </summary>
    internal class Ws2_32 : IWs2_32
    {
        [DllImport("ws2_32.dll", CharSet = CharSet.Unicode)]
        private static extern int WSCGetApplicationCategory(string path, uint pathLength, string extra, uint extraLength, out uint category, out int errno);

        [DllImport("ws2_32.dll", CharSet = CharSet.Unicode)]
        private static extern int WSCSetApplicationCategory(string path, uint pathLength, string extra, uint extraLength, uint category, out uint previous, out int errno);

        private const int WSANO_RECOVERY = 11003;

        public LspCategory? GetApplicationCategory(string path)
        {
            // The length passed is the path's count of UTF-16 characters, and no extra argument
            // string is given.
            if (WSCGetApplicationCategory(path, (uint)path.Length, null, 0, out var category, out var errno) != 0)
            {
                // WSANO_RECOVERY is treated as the path having no category and reported as null;
                // every other error code throws.
                if (errno == WSANO_RECOVERY)
                {
                    return null;
                }
                throw new Win32Exception(errno);
            }
            return (LspCategory)category;
        }

        public void SetApplicationCategory(string path, LspCategory category)
        {
            // The category the path had before the call is discarded.
            if (WSCSetApplicationCategory(path, (uint)path.Length, null, 0, (uint)category, out _, out var errno) != 0)
            {
                throw new Win32Exception(errno);
            }
        }

        public void RemoveApplicationCategory(string path)
        {
            SetApplicationCategory(path, LspCategory.NONE);
        }
    }
}
