/*
 * Deletes a directory tree bottom-up. CleanDirectory removes a directory's files through
 * CleanFiles, recurses into each subdirectory, then deletes the directory itself. Every delete
 * that fails is retried once after clearing the read-only bit, and a second failure is logged
 * instead of thrown, so one stubborn entry does not stop the rest.
 */
using log4net;
using IxleRel.Wrapper.Interface;
using System;

namespace IxleRel.Cleanup
{
    public class DirectoryCleaner : ICleanDirectory
    {
        private static readonly ILog _log = LogManager.GetLogger("DirectoryCleaner");

        public void CleanDirectory(IDirectoryInfo directoryInfo)
        {
            if (directoryInfo == null)
            {
                _log.Info("Directory to clean not specified");
                return;
            }

            if (!directoryInfo.Exists)
            {
                _log.Info("Directory " + directoryInfo.FullName + " does not exist or you do not have permission to view it");
                return;
            }

            _log.Debug("Delete directory " + directoryInfo.FullName);
            CleanFiles(directoryInfo);
            foreach (IDirectoryInfo subDir in directoryInfo.EnumerateDirectories())
            {
                CleanDirectory(subDir);
            }

            try
            {
                _log.Info("Clean complete, remove directory");
                directoryInfo.Delete(true);
            }
            catch (Exception)
            {
                // Clears only the read-only bit; for example, ReadOnly|Hidden becomes Hidden. Only
                // this directory's own attribute changes, so the second recursive delete still
                // fails if anything inside it resists.
                directoryInfo.Attributes &= ~System.IO.FileAttributes.ReadOnly;
                try
                {
                    directoryInfo.Delete(true);
                }
                catch (Exception deleteDirException)
                {
                    _log.Error("Unable to delete directory", deleteDirException);
                }
            }
        }

        /// <summary>
        /// Unlike CleanDirectory, this does not check for null and does not descend into
        /// subdirectories. Failures while enumerating the directory are not caught here.
        /// </summary>
        public void CleanFiles(IDirectoryInfo directory)
        {
            _log.Info("Begin clean files from " + directory.FullName);

            foreach (IFileInfo f in directory.EnumerateFiles())
            {
                _log.Debug("Delete " + f.FullName);
                try
                {
                    f.Delete();
                }
                catch (Exception)
                {
                    f.Attributes &= ~System.IO.FileAttributes.ReadOnly;
                    try
                    {
                        f.Delete();
                    }
                    catch (Exception deleteFileException)
                    {
                        _log.Error("Unable to delete file", deleteFileException);
                    }
                }
            }
        }
    }
}
