/*
 * Lists the active network interfaces and reads the DHCP scope name.
 */
using BribeTro;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace EAEngine.Monitor
{
    public interface INetworkInfrastructure
    {
        IList<NicInfo> GetActiveNics();
        string GetDhcpScopeName();
    }
}
