/*
 * Answers the engine's questions about this machine: its name, the active non-loopback network
 * cards with their addresses, the operating system and hardware read from registry keys, and the
 * processor architecture. Restart asks Windows for a planned, forced reboot through
 * InitiateSystemShutdownEx. As a MarshalByRefObject with no lease, the object can be called from
 * another application domain for as long as the process lives.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BribeTro;
using EAEngine.Configuration;
using Microsoft.Win32;

namespace EAEngine
{
    /// <summary>
    /// The engine's facts about this machine: names, network cards, OS and hardware, and the
    /// restart call. The process helpers (OpenProcess, GetLastError) serve the user-agent kill paths.
    /// </summary>
    internal class MachineImpl : MarshalByRefObject, IMachine
    {
        /// <summary>
        /// Read for ProductName and InstallationType by GetOSEdition.
        /// </summary>
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// Read for the system manufacturer and model by GetComputerSystemInfo.
        /// </summary>
        private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
        private readonly IEAEngineInternal engine;
        private readonly INetApi netApi;

        [Flags]
        public enum ProcessAccessFlags : uint
        {
            Terminate = 0x00000001,
            CreateThread = 0x00000002,
            VirtualMemoryOperation = 0x00000008,
            VirtualMemoryRead = 0x00000010,
            VirtualMemoryWrite = 0x00000020,
            DuplicateHandle = 0x00000040,
            CreateProcess = 0x00000080,
            SetQuota = 0x00000100,
            SetInformation = 0x00000200,
            QueryInformation = 0x00000400,
            QueryLimitedInformation = 0x00001000,
            Synchronize = 0x00100000,
            All = 0x001F0FFF
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(ProcessAccessFlags processAccess, bool bInheritHandle, int processId);

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InitiateSystemShutdownEx(string lpMachineName, string lpMessage, uint dwTimeout, bool bForceAppsClosed, bool bRebootAfterShutdown, uint dwReason);

        public MachineImpl(IEAEngineInternal engine, INetApi netApi)
        {
            this.engine = engine;
            this.netApi = netApi;
        }

        /// <summary>
        /// Null means no lease, so a remote proxy to this object does not expire while the process
        /// runs.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Asks Windows to restart after the delay, showing the message; 0 when the request was
        /// taken, else the Windows error code.
        /// </summary>
        public uint Restart(int delaySeconds, string message)
        {
            const uint SHTDN_REASON_MAJOR_APPLICATION = 0x00040000, SHTDN_REASON_FLAG_PLANNED = 0x80000000, ERROR_NOT_SUPPORTED = 50;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Only Windows is restarted by the agent: elsewhere the request is refused.
                return ERROR_NOT_SUPPORTED;
            }
            // Negative delays are clamped to 0, so -5 restarts at once; apps are closed without
            // asking, and the machine reboots rather than powering off.
            if (InitiateSystemShutdownEx(null, message, (uint)Math.Max(0, delaySeconds), true, true, SHTDN_REASON_MAJOR_APPLICATION | SHTDN_REASON_FLAG_PLANNED))
            {
                return 0;
            }
            // This works because the import sets SetLastError, so the call's failure code survives
            // until it is read here.
            return (uint)Marshal.GetLastWin32Error();
        }

        public string GetName() => Environment.MachineName;

        public NetInfo GetNameAndNics()
        {
            // Only cards that are up and not loopback are kept; each MAC is shown as hex bytes
            // joined by colons, so bytes 00 1A 2B become "00:1A:2B", and only IPv4 and IPv6
            // unicast addresses are listed.
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                .Select(n => new NicInfo
                {
                    macAddress = string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                    description = n.Description,
                    ips = n.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        .Select(a => a.Address.ToString()).ToArray()
                }).ToArray();
            return new NetInfo
            {
                hostName = Dns.GetHostName(),
                domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName,
                objectGuid = engine?.Settings?.GetSetting(EASettingsKeys.ADGuid),
                objectSid = engine?.Settings?.GetSetting(EASettingsKeys.ADSid),
                nics = nics
            };
        }

        /// <summary>
        /// Release name and workstation/server type from the Windows version key; left as they
        /// are where the key has no value.
        /// </summary>
        public void GetOSEdition(ref OSInfo osInfo)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey))
            {
                // Missing values, or values that are not strings, leave the given fields as they
                // were; ref lets the caller's defaults survive.
                osInfo.osReleaseName = key?.GetValue("ProductName") as string ?? osInfo.osReleaseName;
                osInfo.osType = key?.GetValue("InstallationType") as string ?? osInfo.osType;
            }
        }

        public OSInfo GetOSInfo()
        {
            var osInfo = new OSInfo
            {
                osPlatform = "windows",
                osVersion = Environment.OSVersion.Version.ToString(),
                osArchitecture = GetProcessorArchitecture(),
                osReleaseName = Environment.OSVersion.VersionString,
                osType = string.Empty
            };
            GetOSEdition(ref osInfo);
            return osInfo;
        }

        public ComputerSystemInfo GetComputerSystemInfo()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(BiosKey))
            {
                return new ComputerSystemInfo
                {
                    Manufacturer = key?.GetValue("SystemManufacturer") as string ?? string.Empty,
                    Model = key?.GetValue("SystemProductName") as string ?? string.Empty
                };
            }
        }

        public string GetProcessorArchitecture()
        {
            // OSArchitecture describes the operating system, not this process, so a 32-bit process
            // on 64-bit Windows reports x64.
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X86: return "x86";
                case Architecture.Arm64: return "arm64";
                case Architecture.Arm: return "arm";
                // X64 and any other value fall back to "x64".
                default: return "x64";
            }
        }
    }
}
