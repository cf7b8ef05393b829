/*
 * Writes a new zip file at the given path, overwriting any existing one, and adds files either at
 * the archive root or under a given folder path. Dispose must be called to finish the archive; the
 * archive is disposed before its file stream so the zip's closing directory is written first.
 */
using System.IO;
using System.IO.Compression;

namespace EAEngine.Utils
{
    internal class Compressor : ICompressor
    {
        private FileStream fileOutputStream;
        ZipArchive zipOutputFile;

        internal Compressor(string filePath)
        {
            this.fileOutputStream = new FileStream(filePath, FileMode.Create);
            this.zipOutputFile = new ZipArchive(fileOutputStream, ZipArchiveMode.Create);
        }

        public void AddFile(FileInfo file, string parentDir)
        {
            if (string.IsNullOrEmpty(parentDir))
            {
                zipOutputFile.CreateEntryFromFile(file.FullName, file.Name);
            }
            else
            {
                zipOutputFile.CreateEntryFromFile(file.FullName, Path.Combine(parentDir, file.Name));
            }
        }

        public void Dispose()
        {
            if (this.zipOutputFile != null)
                this.zipOutputFile.Dispose();
            if (fileOutputStream != null)
                this.fileOutputStream.Dispose();
        }
    }
}
