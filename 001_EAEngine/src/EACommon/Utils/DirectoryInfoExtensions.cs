/*
 * Deletes a directory tree bottom-up, continuing past items that fail and logging them at Info
 * level instead of throwing. RecursiveDelete returns early for a missing directory and passes
 * keepParent to the recursive worker, which applies it only to the top directory.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using log4net;
using log4net.Core;

namespace EACommon.Utils
{
    public static class DirectoryInfoExtensions
    {
        private static readonly ILog log = LogManager.GetLogger(nameof(DirectoryInfoExtensions));

        public static void RecursiveDelete(this DirectoryInfo di, bool keepParent = false)
        {
            if (!di.Exists)
            {
                return;
            }

            RecursiveDeleteFileSystemInfo(di, keepParent);
        }

        private static void RecursiveDeleteFileSystemInfo(FileSystemInfo fileSystemInfo, bool keepParent = false)
        {
            var dirInfo = fileSystemInfo as DirectoryInfo;
            if (dirInfo != null)
            {
                // Children are always removed with keepParent false. A child that fails is logged
                // and skipped, and its parent's own delete then fails and is logged too, because a
                // non-recursive directory delete needs an empty folder. Listing the top directory
                // is not inside a try, so that failure reaches the caller.
                foreach (FileSystemInfo childInfo in dirInfo.GetFileSystemInfos())
                {
                    try
                    {
                        RecursiveDeleteFileSystemInfo(childInfo);
                    }
                    catch (Exception e)
                    {
                        log.Info($"Unable to recursively delete the item: {childInfo.ToString()}. Error: {e.ToString()}");
                    }

                }
            }

            if (!keepParent)
            {
                try
                {
                    // Resetting the attributes to Normal first clears ReadOnly, which would
                    // otherwise make the delete fail.
                    fileSystemInfo.Attributes = FileAttributes.Normal;
                    fileSystemInfo.Delete();
                }
                catch (Exception e)
                {
                    log.Info($"Error deleting the item: {fileSystemInfo.Name}. Error: {e.ToString()}");
                }
            }
        }
    }
}
