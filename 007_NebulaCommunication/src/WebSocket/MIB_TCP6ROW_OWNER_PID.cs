/*
 * Managed layout of one IPv6 TCP table row with its owning process id, matching a row filled by
 * GetExtendedTcpTable.
 */
using System.Runtime.InteropServices;

namespace NebulaCommunication.WebSocket
{
    public struct MIB_TCP6ROW_OWNER_PID
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] localAddr;
        public uint localScopeId;
        /// <summary>
        /// Ports stay as raw 4-byte arrays and are not converted to numbers here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] localPort;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] remoteAddr;
        public uint remoteScopeId;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] remotePort;
        public uint state;
        public uint owningPid;
    }
}
