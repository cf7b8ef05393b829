// Stand-in for the SystemInterface part of the SystemWrapper library (not served): the
// interfaces the engine calls, with only the members it uses.
using System.IO;

namespace SystemInterface.IO
{
    public interface IFile
    {
        bool Exists(string path);
        void Delete(string path);
        void Move(string sourceFileName, string destFileName);
        void Copy(string sourceFileName, string destFileName);
        void Copy(string sourceFileName, string destFileName, bool overwrite);
        string[] ReadAllLines(string path);
        void WriteAllLines(string path, string[] contents);
        IFileStream Open(string path, FileMode mode, FileAccess access);
        IFileStream OpenRead(string path);
        IStreamReader OpenText(string path);
        IStreamWriter CreateText(string path);
        FileAttributes GetAttributes(string path);
        void SetAttributes(string path, FileAttributes fileAttributes);
    }

    public interface IDirectory
    {
        bool Exists(string path);
        void CreateDirectory(string path);
        void Delete(string path, bool recursive);
        string[] GetFiles(string path);
        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
    }

    public interface IPath
    {
        string GetDirectoryName(string path);
    }

    public interface IFileStream
    {
        FileStream FileStreamInstance { get; }
        Stream StreamInstance { get; }
    }

    public interface IStreamReader
    {
        TextReader TextReaderInstance { get; }
    }

    public interface IStreamWriter
    {
        StreamWriter StreamWriterInstance { get; }
    }
}

namespace SystemWrapper.IO
{
    public interface IDirectoryInfoWrap
    {
        bool Exists { get; }
        string FullName { get; }
        void Create();
        void Delete(bool recursive);
        void MoveTo(string destDirName);
        FileInfo[] GetFiles();
    }
}
