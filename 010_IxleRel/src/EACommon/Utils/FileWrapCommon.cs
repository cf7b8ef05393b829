/*
 * Forwards copy, delete, move, existence, attribute and open-for-read calls to System.IO.File
 * behind IFileWrapCommon, adding no checks or handling of its own.
 */
using System.IO;

namespace EACommon.Utils
{
    public class FileWrapCommon : IFileWrapCommon
    {

        /// <summary>
        /// Copy and Move do not overwrite, so an existing destination makes them throw IOException.
        /// </summary>
        public void Copy(string sourceFileName, string destFileName)
        {
            File.Copy(sourceFileName, destFileName);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public FileAttributes GetAttributes(string path)
        {
            return File.GetAttributes(path);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public void Move(string sourceFileName, string destFileName)
        {
            File.Move(sourceFileName, destFileName);
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public FileStream OpenRead(string path)
        {
            return File.OpenRead(path);
        }

        public void SetAttributes(string path, FileAttributes fileAttributes)
        {
            File.SetAttributes(path, fileAttributes);
        }
    }
}
