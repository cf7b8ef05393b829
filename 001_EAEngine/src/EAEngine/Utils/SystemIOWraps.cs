using SystemInterface.IO;
using SystemWrapper.IO;

namespace EAEngine.Utils
{
    /// <summary>
    /// The file, directory and path wrappers over System.IO.
    /// </summary>
    public class SystemIOWraps : ISystemIOWraps
    {
        public IDirectory DirectoryWrap { get; } = new DirectoryWrap();
        public IFile FileWrap { get; } = new FileWrap();
        public IPath PathWrap { get; } = new PathWrap();
    }
}
