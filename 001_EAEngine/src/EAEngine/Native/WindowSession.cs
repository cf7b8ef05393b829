/*
 * Lists the Windows terminal-service sessions, reads each session's user and domain, gets a
 * session user's SID, and starts a program as that user on the interactive desktop. Session
 * queries go through WTS calls whose returned buffers are freed in finally blocks. Starting a
 * process duplicates the user token, builds a merged environment block and calls
 * CreateProcessAsUser. Off Windows, listing and name queries answer for one local session with id
 * 0 and the current user, while the SID lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using EAEngine.Utils;

namespace EAEngine.Native
{
    /// <summary>
    /// The Windows terminal-service sessions: lists them, names their users and starts processes
    /// in them. Windows only (wtsapi32, advapi32, userenv, kernel32).
    /// </summary>
    public class WindowSession : IWindowSession
    {
        // Off Windows there are no terminal-service sessions: this machine's one session, that of the
        // user the agent runs as, stands in for them. Its user has no SID; the user token and the process
        // start stay Windows calls.
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// Session id reported off Windows for the agent's own session; QuerySessionString answers
        /// only for this id there.
        /// </summary>
        private const uint ThisMachinesSession = 0;

        /// <summary>
        /// The interface members forward to the statics, so instance and static callers share one
        /// path.
        /// </summary>
        string IWindowSession.GetLastLogonUser() => GetLastLogonUser();

        string IWindowSession.GetUsernameBySessionId(uint sessionId) => GetUsernameBySessionId(sessionId);

        /// <summary>
        /// The user of the active console session, as DOMAIN\user; empty when none is signed in.
        /// </summary>
        public static string GetLastLogonUser()
        {
            // Off Windows this is session 0, so the result is built from the current user's domain
            // and name.
            var sessionId = IsWindows ? Native.WTSGetActiveConsoleSessionId() : ThisMachinesSession;
            // All ones is what WTSGetActiveConsoleSessionId returns when no session is attached to
            // the console.
            if (sessionId == 0xFFFFFFFF)
            {
                return string.Empty;
            }
            var user = GetUsernameBySessionId(sessionId);
            var domain = QuerySessionString(sessionId, Native.WTS_INFO_CLASS.WTSDomainName);
            return string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(user) ? user : $"{domain}\\{user}";
        }

        public static string GetUsernameBySessionId(uint sessionId)
        {
            return QuerySessionString(sessionId, Native.WTS_INFO_CLASS.WTSUserName);
        }

        /// <summary>
        /// The SID of the user signed in to the session, or null when there is none.
        /// </summary>
        public static string GetSidForSessionId(uint sessionId)
        {
            if (!IsWindows)
            {
                return null;
            }
            // This fails when no user is signed in to the session or the caller lacks the right to
            // take its token; either way the answer is null.
            if (!Native.WTSQueryUserToken(sessionId, out var token))
            {
                return null;
            }
            try
            {
                using (var identity = new WindowsIdentity(token))
                {
                    return identity.User?.Value;
                }
            }
            finally
            {
                // The token is closed after the identity is disposed, on every path past a
                // successful query.
                Native.CloseHandle(token);
            }
        }

        internal static List<Native.WTS_SESSION_INFO> ListSessionsInfo()
        {
            var sessions = new List<Native.WTS_SESSION_INFO>();
            if (!IsWindows)
            {
                sessions.Add(new Native.WTS_SESSION_INFO { SessionID = ThisMachinesSession, pWinStationName = "Console", State = Native.WTS_CONNECTSTATE_CLASS.WTSActive });
                return sessions;
            }
            // Queries the local server with reserved 0 and version 1; on failure the list comes
            // back empty rather than throwing.
            if (!Native.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count))
            {
                return sessions;
            }
            try
            {
                // The buffer is a packed array of count structures, so entry i starts i times size
                // bytes past its base.
                var size = Marshal.SizeOf(typeof(Native.WTS_SESSION_INFO));
                for (var i = 0; i < count; i++)
                {
                    // PtrToStructure reads the station name into a managed string, which is why
                    // freeing the buffer afterwards is fine.
                    sessions.Add((Native.WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(Native.WTS_SESSION_INFO)));
                }
            }
            finally
            {
                Native.WTSFreeMemory(buffer);
            }
            return sessions;
        }

        /// <summary>
        /// Starts the program as the user of the session, with that user's environment plus the
        /// given variables. Returns null when the process could not be created.
        /// </summary>
        internal static Process CreateProcess(uint sessionId, string fileName, string commandLine, IDictionary<string, string> environmentVars)
        {
            // Zero marks a handle not yet obtained, which lets the finally block close only what
            // was opened.
            IntPtr userToken = IntPtr.Zero, primaryToken = IntPtr.Zero, envBlock = IntPtr.Zero;
            try
            {
                if (!Native.WTSQueryUserToken(sessionId, out userToken))
                {
                    return null;
                }
                var sa = new Native.SECURITY_ATTRIBUTES();
                sa.nLength = Marshal.SizeOf(sa);
                // CreateProcessAsUser needs a primary token, so the session's token is duplicated
                // as one; sa has no descriptor, which gives default security.
                if (!Native.DuplicateTokenEx(userToken, Native.MAXIMUM_ALLOWED, ref sa, 1 /* SecurityIdentification */, 1 /* TokenPrimary */, out primaryToken))
                {
                    return null;
                }
                var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // If the user's environment block cannot be built, the process gets only the given
                // variables.
                if (Native.CreateEnvironmentBlock(out envBlock, primaryToken, false))
                {
                    foreach (var entry in ReadEnvironmentBlock(envBlock))
                    {
                        // The search starts at 1 so names that begin with '=' keep it, so
                        // "=C:=C:\x" splits into "=C:" and "C:\x"; entries with no later '=' are
                        // dropped.
                        var split = entry.IndexOf('=', 1);
                        if (split > 0)
                        {
                            environment[entry.Substring(0, split)] = entry.Substring(split + 1);
                        }
                    }
                }
                if (environmentVars != null)
                {
                    foreach (var pair in environmentVars)
                    {
                        // The dictionary ignores case, so a given "path" replaces the value of the
                        // user's "Path".
                        environment[pair.Key] = pair.Value;
                    }
                }
                var block = new StringBuilder();
                foreach (var pair in environment)
                {
                    // Each entry ends with a NUL and one more NUL ends the block;
                    // CREATE_UNICODE_ENVIRONMENT tells Windows the block is UTF-16, which the
                    // import's Unicode string marshaling supplies.
                    block.Append(pair.Key).Append('=').Append(pair.Value).Append('\0');
                }
                block.Append('\0');

                var startup = new Native.STARTUPINFO();
                startup.cb = Marshal.SizeOf(startup);
                // This is the interactive desktop of the console window station, so the user can
                // see the program's windows.
                startup.lpDesktop = @"winsta0\default";
                var threadSa = new Native.SECURITY_ATTRIBUTES();
                threadSa.nLength = Marshal.SizeOf(threadSa);
                // The path is quoted so that a path with spaces stays the first argument:
                // C:\Program Files\a.exe with -x becomes "C:\Program Files\a.exe" -x.
                var commandText = string.IsNullOrEmpty(commandLine) ? $"\"{fileName}\"" : $"\"{fileName}\" {commandLine}";
                // The new process starts in the program's own folder, without inheriting handles,
                // at normal priority.
                if (!Native.CreateProcessAsUser(primaryToken, fileName, commandText, ref sa, ref threadSa, false,
                        Native.CREATE_UNICODE_ENVIRONMENT | Native.NORMAL_PRIORITY_CLASS, block.ToString(),
                        System.IO.Path.GetDirectoryName(fileName), ref startup, out var processInfo))
                {
                    return null;
                }
                // The native handles are closed here, and the returned Process is looked up again
                // by id.
                Native.CloseHandle(processInfo.hThread);
                Native.CloseHandle(processInfo.hProcess);
                return Process.GetProcessById(processInfo.dwProcessId);
            }
            finally
            {
                // Freed in reverse order of creation; each guard skips what an early return never
                // obtained.
                if (envBlock != IntPtr.Zero) Native.DestroyEnvironmentBlock(envBlock);
                if (primaryToken != IntPtr.Zero) Native.CloseHandle(primaryToken);
                if (userToken != IntPtr.Zero) Native.CloseHandle(userToken);
            }
        }

        private static IEnumerable<string> ReadEnvironmentBlock(IntPtr block)
        {
            var offset = 0;
            while (true)
            {
                // Offsets are in bytes and each UTF-16 character takes two, plus one terminator,
                // so after "A=1" the next entry starts 8 bytes on.
                var entry = Marshal.PtrToStringUni(new IntPtr(block.ToInt64() + offset));
                // The empty string read at the final NUL ends the block.
                if (string.IsNullOrEmpty(entry))
                {
                    yield break;
                }
                yield return entry;
                offset += (entry.Length + 1) * 2;
            }
        }

        private static string QuerySessionString(uint sessionId, Native.WTS_INFO_CLASS infoClass)
        {
            if (!IsWindows)
            {
                // Off Windows only session 0 answers: the user name and domain come from the
                // current user, and other info classes or sessions give an empty string.
                return sessionId != ThisMachinesSession ? string.Empty
                    : infoClass == Native.WTS_INFO_CLASS.WTSUserName ? Environment.UserName
                    : infoClass == Native.WTS_INFO_CLASS.WTSDomainName ? Environment.UserDomainName : string.Empty;
            }
            // Queries the local server; a failed query yields an empty string rather than an
            // exception.
            if (!Native.WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            {
                return string.Empty;
            }
            try
            {
                return Marshal.PtrToStringUni(buffer) ?? string.Empty;
            }
            finally
            {
                // The WTS buffer is freed whether or not reading it succeeded.
                Native.WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// The imports and structures of the session and process calls.
        /// </summary>
        public static class Native
        {
            /// <summary>
            /// Desired access for DuplicateTokenEx: whatever the caller may be granted.
            /// </summary>
            public const uint MAXIMUM_ALLOWED = 0x02000000;
            /// <summary>
            /// Creation flags ORed together for CreateProcessAsUser: a UTF-16 environment block and
            /// normal priority.
            /// </summary>
            public const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
            public const uint NORMAL_PRIORITY_CLASS = 0x00000020;

            /// <summary>
            /// The members are numbered by position and must stay in the order Windows uses, since
            /// the values go straight to and from the WTS calls.
            /// </summary>
            public enum WTS_CONNECTSTATE_CLASS
            {
                WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit
            }

            /// <summary>
            /// Inserting a member here would shift WTSUserName and WTSDomainName and query the
            /// wrong information.
            /// </summary>
            public enum WTS_INFO_CLASS
            {
                WTSInitialProgram, WTSApplicationName, WTSWorkingDirectory, WTSOEMId, WTSSessionId, WTSUserName, WTSWinStationName, WTSDomainName
            }

            /// <summary>
            /// Field order and types mirror the native structure, so PtrToStructure can read the
            /// entries of the enumerated array.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct WTS_SESSION_INFO
            {
                public uint SessionID;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string pWinStationName;
                public WTS_CONNECTSTATE_CLASS State;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct SECURITY_ATTRIBUTES
            {
                public int nLength;
                public IntPtr lpSecurityDescriptor;
                public bool bInheritHandle;
            }

            /// <summary>
            /// cb must be set to the marshaled size before use, and the fields follow the native
            /// layout in order.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct STARTUPINFO
            {
                public int cb;
                public string lpReserved;
                public string lpDesktop;
                public string lpTitle;
                public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
                public short wShowWindow, cbReserved2;
                public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct PROCESS_INFORMATION
            {
                public IntPtr hProcess;
                public IntPtr hThread;
                public int dwProcessId;
                public int dwThreadId;
            }

            [DllImport("wtsapi32.dll", SetLastError = true)]
            public static extern bool WTSTerminateProcess(IntPtr hServer, int processId, int exitCode);

            [DllImport("wtsapi32.dll", SetLastError = true)]
            public static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

            [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

            [DllImport("wtsapi32.dll")]
            public static extern void WTSFreeMemory(IntPtr pMemory);

            [DllImport("wtsapi32.dll", SetLastError = true)]
            public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

            [DllImport("kernel32.dll")]
            public static extern uint WTSGetActiveConsoleSessionId();

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr handle);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);

            [DllImport("userenv.dll", SetLastError = true)]
            public static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

            [DllImport("userenv.dll", SetLastError = true)]
            public static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, string lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);
        }
    }
}
