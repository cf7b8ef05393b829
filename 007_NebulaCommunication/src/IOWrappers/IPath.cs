/*
 * Interface over path combination and extension and file-name extraction.
 */
namespace NebulaCommunication.IOWrappers
{
    public interface IPath
    {
        string Combine(params string[] paths);

        string GetExtension(string path);

        string GetFileNameWithoutExtension(string path);
    }
}
