/*
 * Unpacks a whole zip file into a destination directory with the framework's ZipFile helper.
 */
using System.IO.Compression;

namespace EAEngine.Compression
{
    class Decompressor : IDecompressor
    {
        public void Extract(string zipFile, string destinationDir)
        {
            ZipFile.ExtractToDirectory(zipFile, destinationDir);
        }
    }
}
