/*
 * Interface giving the directory part and the file-name part of a path.
 */
namespace EACommon.Utils
{
    public interface IPathWrapCommon {
        string GetDirectoryName(string path);
        string GetFileName(string path);
    }
}
