/*
 * Interface over basic System.IO.File operations: copying, moving, deleting, checking existence,
 * opening for reading, and getting or setting attributes.
 */
using System.IO;

namespace EACommon.Utils
{
    public interface IFileWrapCommon
    {
        void Copy(string sourceFileName, string destFileName);
        void Delete(string path);
        FileAttributes GetAttributes(string path);
        bool Exists(string path);
        void Move(string sourceFileName, string destFileName);
        FileStream OpenRead(string path);
        void SetAttributes(string path, FileAttributes fileAttributes);
    }
}
