/*
 * Holds a file version string and a product version string as one value.
 */
using System.Runtime.CompilerServices;

namespace EAEngine.Scheduler
{
    public struct FileVersionData
    {
        public string FileVersion { get; set; }

        public string ProductVersion { get; set; }
    }
}
