/*
 * Passes path combining, extension lookup and extension-free file names unchanged to
 * System.IO.Path behind the IPath interface.
 */
using System.IO;

namespace NebulaCommunication.IOWrappers
{
    public class PathWrapper : IPath
    {
        public string Combine(params string[] paths) => Path.Combine(paths);

        public string GetExtension(string path) => Path.GetExtension(path);

        public string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
    }
}
