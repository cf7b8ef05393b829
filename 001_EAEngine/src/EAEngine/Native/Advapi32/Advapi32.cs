/*
 * Wraps the advapi32 service-manager calls for the engine: opening the manager and a service,
 * closing handles, and reading or changing a service's extended configuration. Most wrappers pass
 * results straight through; QueryServiceConfig2 with an out buffer and ChangeServiceConfig2 turn a
 * failure into Win32Exception with the Windows error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EAEngine.Native.Advapi32
{
    /// <summary>
    /// The service control manager calls of advapi32; failures raise Win32Exception.
    /// </summary>
    internal class Advapi32 : IAdvapi32
    {
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        public IntPtr OpenSCManager(string machineName, string databaseName, ServiceControlAccessRights desiredAccess)
        {
            return Advapi32Imports.OpenSCManager(machineName, databaseName, desiredAccess);
        }

        public int CloseServiceHandle(IntPtr hSCObject)
        {
            return Advapi32Imports.CloseServiceHandle(hSCObject);
        }

        public IntPtr OpenService(IntPtr hSCManager, string serviceName, ServiceAccessRights desiredAccess)
        {
            return Advapi32Imports.OpenService(hSCManager, serviceName, desiredAccess);
        }

        /// <summary>
        /// Allocates the buffer the configuration needs; the caller frees it with Marshal.FreeHGlobal.
        /// </summary>
        public void QueryServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, out IntPtr lpBuffer)
        {
            lpBuffer = IntPtr.Zero;
            // The first call, with no buffer, learns the size; failing with
            // ERROR_INSUFFICIENT_BUFFER is the expected outcome, and any other error is thrown.
            if (Advapi32Imports.QueryServiceConfig2(hService, dwInfoLevel, IntPtr.Zero, 0, out var needed) == 0
                && Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Allocated from the size the first call reported; from here the buffer belongs to the
            // caller unless the second call fails.
            lpBuffer = Marshal.AllocHGlobal((int)needed);
            if (Advapi32Imports.QueryServiceConfig2(hService, dwInfoLevel, lpBuffer, needed, out needed) == 0)
            {
                // The error is read before FreeHGlobal so the code thrown is the query's, and
                // lpBuffer is zeroed so a caller's cleanup does not free it again.
                var error = Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(lpBuffer);
                lpBuffer = IntPtr.Zero;
                throw new Win32Exception(error);
            }
        }

        public int QueryServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpBuffer, uint cbBufferSize, out uint dwBytesNeeded)
        {
            // Returns the raw result, leaving the zero check and error reading to the caller.
            return Advapi32Imports.QueryServiceConfig2(hService, dwInfoLevel, lpBuffer, cbBufferSize, out dwBytesNeeded);
        }

        public void ChangeServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpInfo)
        {
            if (Advapi32Imports.ChangeServiceConfig2(hService, dwInfoLevel, lpInfo) == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
