/*
 * Interface for listing the files in a directory that match a search pattern.
 */
namespace EACommon.Utils
{
    public  interface IDirectoryWrapCommon
    {
        string[] GetFiles(string path, string searchPattern);
    }
}
