/*
 * Remotable pair of a license key and a process id, with a comparer that treats two infos as equal
 * on the key alone.
 */
namespace BribeTro
{
    using System;
    using System.Collections.Generic;

    public class LicenseInfo : MarshalByRefObject
    {
        public string LicenseKey { get; set; }
        public int Pid { get; set; }
    }

    // license infos with the same license key are considered equal
    public class LicenseInfoComparer : IEqualityComparer<LicenseInfo>
    {
        /// <summary>
        /// Pid is ignored, so two processes with the same key compare equal. Null arguments throw,
        /// so this comparer cannot be used with collections that hold nulls.
        /// </summary>
        public bool Equals(LicenseInfo x, LicenseInfo y)
        {
            if (x == null || y == null)
            {
                throw new ArgumentNullException();
            }

            return string.Equals(x.LicenseKey, y.LicenseKey, StringComparison.InvariantCulture);
        }

        public int GetHashCode(LicenseInfo obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException();
            }

            // A null LicenseKey throws here.
            return obj.LicenseKey.GetHashCode();
        }
    }
}
