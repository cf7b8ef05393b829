/*
 * Interface for splitting a path into its directory and file-name parts.
 */
namespace EACommon.Utils
{
    public interface IPathWrapCommon
    {
        string GetDirectoryName(string path);
        string GetFileName(string path);
    }
}
