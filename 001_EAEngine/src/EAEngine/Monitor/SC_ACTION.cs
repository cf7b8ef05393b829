/*
 * One service failure action: an action type and a delay in milliseconds, each marshaled as 4
 * bytes, so one entry is 8 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace EAEngine.Monitor
{
    public struct SC_ACTION
    {
        [MarshalAs(UnmanagedType.U4)]
        public SC_ACTION_TYPE Type;

        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Delay;
    }
}
