/*
 * Puts file and directory operations behind an interface. ExclusionStore calls only its directory
 * members, before writing the encrypted file.
 */
using System.IO;

namespace NebulaExclusions.Store
{
    public interface IOWrapper
    {
        bool FileExists(string fileName);
        string ReadBinaryFile(string fileName);
        void WriteBinaryFile(string fileName, string data);

        bool DirectoryExists(string path);
        DirectoryInfo CreateDirectory(string path);
    }
}
