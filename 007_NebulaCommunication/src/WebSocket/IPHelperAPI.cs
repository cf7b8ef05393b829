/*
 * Declares the Windows iphlpapi GetExtendedTcpTable import, which fills a caller-supplied buffer
 * with a TCP connection table.
 */
using System;
using System.Runtime.InteropServices;
namespace NebulaCommunication.WebSocket
{
    public static class IPHelperAPI
    {
        /// <summary>
        /// SetLastError keeps the native error code available through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        internal static extern uint GetExtendedTcpTable(IntPtr tcpTable, ref int tcpTableLength, bool sort, int ipVersion, TCP_TABLE_CLASS tcpTableType, int reserved = 0);
    }   
}
