/*
 * Interface for listing a directory's files that match a search pattern.
 */
namespace EACommon.Utils
{
    public interface IDirectoryWrapCommon
    {
        string[] GetFiles(string path, string searchPattern);
    }
}
