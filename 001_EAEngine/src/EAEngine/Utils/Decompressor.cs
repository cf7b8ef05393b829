/*
 * Extracts a whole zip file into a directory using ZipFile.ExtractToDirectory.
 */
using System.IO.Compression;

namespace EAEngine.Utils
{
    internal class Decompressor : IDecompressor
    {
        public void Extract(string zipFile, string destinationDir)
        {
            ZipFile.ExtractToDirectory(zipFile, destinationDir);
        }
    }
}
