namespace EAEngine.Communication
{
    using System.Collections.Generic;
    using BribeTro;

    /// <summary>
    /// The licence keys lent to tray clients over the licence pipe, with the process id each
    /// client gave when it subscribed. One set for the engine's AppDomain.
    /// </summary>
    internal sealed class LicenseManager
    {
        private readonly HashSet<LicenseInfo> licenses = new HashSet<LicenseInfo>(new LicenseInfoComparer());

        public static LicenseManager Instance { get; } = new LicenseManager();

        private LicenseManager()
        {
        }

        public void AddLicenseKey(string licenseKey)
        {
            lock (licenses)
            {
                licenses.Add(new LicenseInfo { LicenseKey = licenseKey });
            }
        }

        /// <summary>
        /// The lent key's record, or null for a key that was never lent.
        /// </summary>
        public LicenseInfo FindLicense(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey))
            {
                return null;
            }
            lock (licenses)
            {
                licenses.TryGetValue(new LicenseInfo { LicenseKey = licenseKey }, out var license);
                return license;
            }
        }
    }
}
