using System;
using System.Linq;

namespace EAEngine
{
    /// <summary>
    /// Versions as the update server writes them: "major.minor.build".
    /// </summary>
    public static class VersionFormatter
    {
        public static string GetSiriusFormat(this Version version)
        {
            if (version == null)
            {
                return string.Empty;
            }
            return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        }

        /// <summary>
        /// True when the server's version is above the current one in major.minor.build; a
        /// pre-release or build suffix ("-beta", "+5") is ignored and an unreadable one is never newer.
        /// </summary>
        public static bool IsSiriusVersionNewer(Version currentVersion, string siriusVersion)
        {
            if (currentVersion == null || string.IsNullOrWhiteSpace(siriusVersion))
            {
                return false;
            }
            var core = siriusVersion.Split('-', '+')[0];
            var parts = core.Split('.').Take(3).ToList();
            while (parts.Count < 3)
            {
                parts.Add("0");
            }
            if (!Version.TryParse(string.Join(".", parts), out var offered))
            {
                return false;
            }
            var current = new Version(currentVersion.Major, currentVersion.Minor, Math.Max(currentVersion.Build, 0));
            return offered > current;
        }
    }
}
