using System.Collections.Concurrent;
using BribeTro;

namespace EAEngine
{
    /// <summary>
    /// The keys lent to local clients over the licence pipe; only a client holding a lent key may
    /// subscribe to the engine's tray events.
    /// </summary>
    internal class LicenseManager
    {
        public static LicenseManager Instance { get; } = new LicenseManager();

        private readonly ConcurrentDictionary<string, LicenseInfo> licenses = new ConcurrentDictionary<string, LicenseInfo>();

        public void AddLicenseKey(string licenseKey)
        {
            licenses[licenseKey] = new LicenseInfo { LicenseKey = licenseKey };
        }

        /// <summary>
        /// Null for a key that was never lent.
        /// </summary>
        public LicenseInfo FindLicense(string licenseKey)
        {
            return licenseKey != null && licenses.TryGetValue(licenseKey, out var license) ? license : null;
        }
    }
}
