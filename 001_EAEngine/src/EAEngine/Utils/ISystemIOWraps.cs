/*
 * Groups the directory, file and path wrappers behind one interface.
 */
using SystemInterface.IO;

namespace EAEngine.Utils
{
    public interface ISystemIOWraps
    {
        IDirectory DirectoryWrap { get; }
        IFile FileWrap { get; }
        IPath PathWrap { get; }
    }
}
