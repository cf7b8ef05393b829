/*
 * File system access for the exclusion store. Each file holds one length-prefixed string written
 * by BinaryWriter and read back by BinaryReader, both using UTF-8.
 */
using NebulaExclusions.Store;
using System.IO;

namespace EAEngine.Exclusions
{
    public class IOWrapperImpl : IOWrapper
    {
        public bool FileExists(string fileName)
        {
            return File.Exists(fileName);
        }

        public string ReadBinaryFile(string fileName)
        {
            string result;

            // FileMode.Open throws when the file is missing. Only the first string is read, so the
            // file must have been written by WriteBinaryFile.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open))
            {
                using (BinaryReader binaryReader = new BinaryReader(fileStream))
                {
                    result = binaryReader.ReadString();
                }
            }

            return result;
        }

        public void WriteBinaryFile(string fileName, string data)
        {
        // FileMode.Create truncates an existing file, so each write replaces the whole content.
        using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
            {
                using (BinaryWriter binaryWriter = new BinaryWriter(fileStream))
                {
                    binaryWriter.Write(data);
                }
            }
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public DirectoryInfo CreateDirectory(string path)
        {
            // Creates any missing parent folders, and returns the folder without error when it
            // already exists.
            return Directory.CreateDirectory(path);
        }
    }
}
