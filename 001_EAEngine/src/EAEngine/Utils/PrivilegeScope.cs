/*
 * Turns named Windows privileges on for the current process token and turns back off, on Dispose,
 * only those this scope turned on. The private constructor opens the token with adjust and query
 * rights. For each name it looks up the LUID and enables it with a single-entry
 * AdjustTokenPrivileges call. It records the LUID only when the call succeeded and reports the
 * privilege as previously off. Dispose disables each recorded LUID and closes the token handle, so
 * each Create should be paired with one Dispose, for example through a using block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EAEngine.Utils
{
    /// <summary>
    /// Enables the named privileges on the process token for the life of the scope; on Dispose
    /// the ones that were off before are switched off again. A privilege the token lacks is
    /// skipped (the later call then fails as it would without the scope).
    /// </summary>
    internal sealed class PrivilegeScope : IDisposable
    {
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020, TOKEN_QUERY = 0x0008, SE_PRIVILEGE_ENABLED = 0x0002;
        /// <summary>
        /// AdjustTokenPrivileges can return true even when the token does not hold the privilege;
        /// the last error is 1300 in that case, so success also needs this check.
        /// </summary>
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;
        private readonly IntPtr token;
        /// <summary>
        /// Only LUIDs in this list are disabled on Dispose, which leaves privileges that were
        /// already on as they were.
        /// </summary>
        private readonly List<LUID> enabled = new List<LUID>();

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID { public uint LowPart; public int HighPart; }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public LUID Luid; public uint Attributes; }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TOKEN_PRIVILEGES newState, int bufferLength, out TOKEN_PRIVILEGES previousState, out int returnLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public static PrivilegeScope Create(params string[] privileges) => new PrivilegeScope(privileges);

        private PrivilegeScope(string[] privileges)
        {
            // A failure throws before any privilege is touched, and there is no handle to close.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            foreach (var privilege in privileges)
            {
                // An unrecognised privilege name is skipped without error and is never recorded.
                if (!LookupPrivilegeValue(null, privilege, out var luid))
                {
                    continue;
                }
                var state = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                // The last error is read right after the call, before any other interop call can
                // overwrite it.
                if (AdjustTokenPrivileges(token, false, ref state, Marshal.SizeOf(typeof(TOKEN_PRIVILEGES)), out var previous, out _)
                    && Marshal.GetLastWin32Error() != ERROR_NOT_ALL_ASSIGNED
                    && (previous.PrivilegeCount == 0 || (previous.Attributes & SE_PRIVILEGE_ENABLED) == 0))
                {
                    enabled.Add(luid);
                }
            }
        }

        public void Dispose()
        {
            foreach (var luid in enabled)
            {
                var state = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = 0 };
                // A failed restore is not reported; the loop goes on to the next LUID.
                AdjustTokenPrivileges(token, false, ref state, Marshal.SizeOf(typeof(TOKEN_PRIVILEGES)), out _, out _);
            }
            enabled.Clear();
            // The handle is closed only after the restores, because they need it.
            CloseHandle(token);
        }
    }
}
