/*
 * Factory that produces a file-version wrapper for a given file name.
 */
namespace EACommon.Utils
{
    public interface IFileVersionInfoFactory
    {
        IFileVersionInfoWrap Create(string fileName);
    }
}
