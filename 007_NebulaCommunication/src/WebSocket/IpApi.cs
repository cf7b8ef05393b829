using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Net.Sockets;

namespace NebulaCommunication.WebSocket {
    public class IpApi
    {
        public static bool TooManyConnectionsAvailable(int limit)
        {
            try
            {

#if !__MonoCS__
                int pid = Process.GetCurrentProcess().Id;

                IPHelperWrapper wrapper = new IPHelperWrapper();

                var tableIpV4 = wrapper.GetAllTCPv4Connections();
                if ((from x in tableIpV4
                     where x.owningPid == pid
                     select x).Count() > limit)
                {
                    return true;
                }

                var tableIpV6 = wrapper.GetAllTCPv6Connections();
                if ((from x in tableIpV6
                     where x.owningPid == pid
                     select x).Count() > limit)
                {
                    return true;
                }
#endif
            }
            catch
            {
            }
            return false;
        }

    }
}
