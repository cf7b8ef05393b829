/*
 * Deletes a directory tree depth-first, removing children before their parent. Any item that
 * cannot be removed is logged and skipped instead of stopping the walk.
 */
using log4net;
using System;
using System.IO;

namespace EACommon.Utils
{
    /// <summary>
    /// DirectoryInfo extensions
    /// </summary>
    public static class DirectoryInfoExtensions
    {
        private static readonly ILog log = LogManager.GetLogger("DirectoryInfoExtensions");

        /// <summary>
        /// Delete a folder and files including any sub folders recursively
        /// </summary>
        public static void RecursiveDelete(this DirectoryInfo di, bool keepParent = false)
        {
            // A directory that does not exist is left alone without error.
            if (!di.Exists)
                return;

            RecursiveDeleteFileSystemInfo(di, keepParent);
        }

        /// <summary>
        /// keepParent affects only the item passed in from RecursiveDelete. The recursive calls use
        /// the default, so every descendant is deleted and only the top directory survives when
        /// keepParent is true.
        /// </summary>
        private static void RecursiveDeleteFileSystemInfo(FileSystemInfo fileSystemInfo, bool keepParent = false)
        {
            if (fileSystemInfo is DirectoryInfo d)
            {
                // Listing the top directory happens outside any try, so an error there reaches the
                // caller; errors in lower levels are caught by the loop.
                foreach (FileSystemInfo fileOrDir in d.GetFileSystemInfos())
                {
                    try
                    {
                        RecursiveDeleteFileSystemInfo(fileOrDir);
                    }
                    catch (Exception E)
                    {
                        log.Info("Unable to recursively delete the item: " + fileOrDir.ToString() + ". Error: " + E.ToString());
                    }
                }
            }

            if (keepParent == false)
            {
                try
                {
                    // Resetting attributes to Normal clears read-only, which would otherwise make
                    // Delete fail. A directory whose child could not be removed is still not
                    // empty, so its own Delete fails and is logged as well.
                    fileSystemInfo.Attributes = FileAttributes.Normal;
                    fileSystemInfo.Delete();
                }
                catch (Exception ex)
                {
                    log.Info("Error deleting the item: " + fileSystemInfo.Name + ". Error: " + ex.ToString());
                }
            }
        }
    }
}
