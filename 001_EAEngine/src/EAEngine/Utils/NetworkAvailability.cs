/*
 * Reports whether the machine has a usable network connection. The constructor records that result
 * and the time it was taken, and both properties stay settable so callers can update them later.
 * The check first asks the platform whether any network is available. It then looks for at least
 * one interface that is up, is neither loopback nor tunnel, is fast enough, and does not match two
 * excluded adapter descriptions.
 */
using System;
using System.Net.NetworkInformation;
namespace EAEngine.Utils
{
    internal class NetworkAvailability
    {
        public NetworkAvailability()
        {
            Available = IsNetworkAvailable();
            LastChanged = DateTime.Now;
        }

        public bool Available { get; set; }
        public DateTime LastChanged { get; set; }

        public static bool IsNetworkAvailable()
        {
            // The argument is compared against NetworkInterface.Speed, which the platform reports
            // in bits per second.
            return IsNetworkAvailable(10000000);
        }

        public static bool IsNetworkAvailable(long minimumSpeed)
        {
            // If the platform reports no network at all, this returns early without enumerating
            // interfaces.
            if (!NetworkInterface.GetIsNetworkAvailable())
                return false;

            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // The first interface that meets every condition returns true. The description
                // checks are exact case-insensitive matches, so an adapter whose description
                // merely contains one of these strings still counts.
                if ((ni.OperationalStatus == OperationalStatus.Up)
                    && (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    && (ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    && (ni.Speed >= minimumSpeed)
                    && !ni.Description.Equals("VMware Network", StringComparison.OrdinalIgnoreCase)
                    && !ni.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase)
                    )
                    return true;
            }

            return false;
        }
    }
}
