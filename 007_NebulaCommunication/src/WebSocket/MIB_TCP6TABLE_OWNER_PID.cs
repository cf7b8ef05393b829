/*
 * Table header: the entry count, then rows. SizeConst = 1 marshals only the first row.
 */
using System.Runtime.InteropServices;

namespace NebulaCommunication.WebSocket
{
    public struct MIB_TCP6TABLE_OWNER_PID
    {
        public uint dwNumEntries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
        public MIB_TCP6ROW_OWNER_PID[] table;
    }
}
