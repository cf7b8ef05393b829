// Stand-in for the SystemWrapper part of the SystemWrapper library (not served): thin wrappers
// over System.IO behind the SystemInterface interfaces.
using System.IO;
using SystemInterface.IO;

namespace SystemWrapper.IO
{
    public class FileWrap : IFile
    {
        public bool Exists(string path) => File.Exists(path);
        public void Delete(string path) => File.Delete(path);
        public void Move(string sourceFileName, string destFileName) => File.Move(sourceFileName, destFileName);
        public void Copy(string sourceFileName, string destFileName) => File.Copy(sourceFileName, destFileName);
        public void Copy(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);
        public string[] ReadAllLines(string path) => File.ReadAllLines(path);
        public void WriteAllLines(string path, string[] contents) => File.WriteAllLines(path, contents);
        public IFileStream Open(string path, FileMode mode, FileAccess access) => new FileStreamWrap(File.Open(path, mode, access));
        public IFileStream OpenRead(string path) => new FileStreamWrap(File.OpenRead(path));
        public IStreamReader OpenText(string path) => new StreamReaderWrap(File.OpenText(path));
        public IStreamWriter CreateText(string path) => new StreamWriterWrap(File.CreateText(path));
        public FileAttributes GetAttributes(string path) => File.GetAttributes(path);
        public void SetAttributes(string path, FileAttributes fileAttributes) => File.SetAttributes(path, fileAttributes);
    }

    public class DirectoryWrap : IDirectory
    {
        public bool Exists(string path) => Directory.Exists(path);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
        public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);
        public string[] GetFiles(string path) => Directory.GetFiles(path);
        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption) => Directory.GetFiles(path, searchPattern, searchOption);
    }

    public class PathWrap : IPath
    {
        public string GetDirectoryName(string path) => Path.GetDirectoryName(path);
    }

    public class DirectoryInfoWrap : IDirectoryInfoWrap
    {
        private readonly DirectoryInfo info;

        public DirectoryInfoWrap(string path) : this(new DirectoryInfo(path)) { }
        public DirectoryInfoWrap(DirectoryInfo directoryInfo) { info = directoryInfo; }

        public bool Exists { get { info.Refresh(); return info.Exists; } }
        public string FullName => info.FullName;
        public void Create() => info.Create();
        public void Delete(bool recursive) => info.Delete(recursive);
        public void MoveTo(string destDirName) => info.MoveTo(destDirName);
        public FileInfo[] GetFiles() => info.GetFiles();
    }

    public class FileStreamWrap : IFileStream
    {
        public FileStreamWrap(FileStream stream) { FileStreamInstance = stream; }
        public FileStream FileStreamInstance { get; }
        public Stream StreamInstance => FileStreamInstance;
    }

    public class StreamReaderWrap : IStreamReader
    {
        public StreamReaderWrap(StreamReader reader) { TextReaderInstance = reader; }
        public TextReader TextReaderInstance { get; }
    }

    public class StreamWriterWrap : IStreamWriter
    {
        public StreamWriterWrap(StreamWriter writer) { StreamWriterInstance = writer; }
        public StreamWriter StreamWriterInstance { get; }
    }
}
