/*
 * Interface over single-file operations: copy, move, delete, existence check, getting and setting
 * attributes, and opening a read stream.
 */
using System.IO;

namespace EACommon.Utils
{
    public interface IFileWrapCommon {
        void Copy(string sourceFileName, string destFileName);
        void Delete(string path);
        FileAttributes GetAttributes(string path);
        bool Exists(string path);
        void Move(string sourceFileName, string destFileName);
        FileStream OpenRead(string path);
        void SetAttributes(string path, FileAttributes fileAttributes);
    }
}
