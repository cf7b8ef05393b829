/*
 * P/Invoke declarations for the Service Control Manager in advapi32. They open the manager, open a
 * service through its handle, query or change extended configuration, and close handles.
 * SetLastError lets callers read the failure code with Marshal.GetLastWin32Error right after a
 * call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace EAEngine.Native.Advapi32
{
    struct Advapi32Imports
    {
        /// <summary>
        /// No CharSet is given, so strings marshal as ANSI and the runtime binds the A-suffixed
        /// entry points.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
        internal static extern IntPtr OpenSCManager(
            string machineName,
            string databaseName,
            ServiceControlAccessRights desiredAccess
        );

        /// <summary>
        /// Handles returned by OpenSCManager and OpenService are released through this call; a zero
        /// return signals failure.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
        internal static extern int CloseServiceHandle(
            IntPtr hSCObject
        );

        [DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
        internal static extern IntPtr OpenService(
            IntPtr hSCManager,
            string serviceName,
            ServiceAccessRights desiredAccess
        );

        /// <summary>
        /// Usual two-call use: call with a zero-size buffer to learn pcbBytesNeeded, allocate that
        /// many bytes, and call again. A zero return means failure.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2", SetLastError = true)]
        internal static extern int QueryServiceConfig2(
            IntPtr hService,
            ServiceConfig2InfoLevel dwInfoLevel,
            IntPtr lpBuffer,
            uint cbBufSize,
            out uint pcbBytesNeeded
        );

        /// <summary>
        /// ServiceConfig2InfoLevel here resolves to this namespace's enum, which includes the
        /// launch-protected level 12.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
        internal static extern int ChangeServiceConfig2(
            IntPtr hService,
            ServiceConfig2InfoLevel dwInfoLevel,
            IntPtr lpInfo
        );
    }
}
