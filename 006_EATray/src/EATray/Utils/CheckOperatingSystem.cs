using EATray.Interfaces;
using System;

namespace EATray.Utils
{
    /// <summary>
    /// Windows version gate; off Windows (where OSVersion is the kernel's) no version qualifies.
    /// </summary>
    public class CheckOperatingSystem : ICheckOperatingSystem
    {
        public bool AtLeast(Version version)
        {
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= version;
        }
    }
}
