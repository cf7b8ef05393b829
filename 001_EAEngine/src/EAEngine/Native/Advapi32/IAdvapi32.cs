/*
 * Mirrors the advapi32 service imports as an interface, so callers can depend on an object rather
 * than on static externs.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace EAEngine.Native.Advapi32
{
    interface IAdvapi32
    {
        IntPtr OpenSCManager(
            string machineName,
            string databaseName,
            ServiceControlAccessRights desiredAccess
        );

        int CloseServiceHandle(
            IntPtr hSCObject
        );

        IntPtr OpenService(
            IntPtr hSCManager,
            string serviceName,
            ServiceAccessRights desiredAccess
        );

        /// <summary>
        /// This overload hands back the buffer through lpBuffer and returns nothing, unlike the
        /// five-argument form, which reports the bytes needed and a status code.
        /// </summary>
        void QueryServiceConfig2(
            IntPtr hService,
            ServiceConfig2InfoLevel dwInfoLevel,
            out IntPtr lpBuffer
        );

        int QueryServiceConfig2(
            IntPtr hService,
            ServiceConfig2InfoLevel dwInfoLevel,
            IntPtr lpBuffer,
            uint cbBufferSize,
            out uint dwBytesNeeded
        );

        /// <summary>
        /// Returns void where the import returns int, so no success code reaches the caller.
        /// </summary>
        void ChangeServiceConfig2(
            IntPtr hService,
            ServiceConfig2InfoLevel dwInfoLevel,
            IntPtr lpInfo
        );
    }
}
