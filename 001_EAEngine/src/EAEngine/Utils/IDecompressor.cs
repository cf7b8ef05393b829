/*
 * Extracts a named zip file's contents into a destination directory.
 */
namespace EAEngine.Utils
{
    public interface IDecompressor
    {
        void Extract(string zipFile, string destinationDir);
    }
}
