/*
 * Native failure-actions layout in field order: reset period, ANSI reboot message and command,
 * then cActions SC_ACTION entries at lpsaActions. For example, three entries span 24 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace EAEngine.Monitor
{
    struct SERVICE_FAILURE_ACTIONS
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint dwResetPeriod;

        [MarshalAs(UnmanagedType.LPStr)]
        public string lpRebootMsg;

        [MarshalAs(UnmanagedType.LPStr)]
        public string lpCommand;

        [MarshalAs(UnmanagedType.U4)]
        public UInt32 cActions;
        public IntPtr lpsaActions;
    }
}
