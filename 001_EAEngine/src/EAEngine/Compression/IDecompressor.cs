/*
 * Extracts a zip file's contents into a destination directory.
 */
namespace EAEngine.Compression
{
    public interface IDecompressor
    {
        void Extract(string zipFile, string destinationDir);
    }
}
