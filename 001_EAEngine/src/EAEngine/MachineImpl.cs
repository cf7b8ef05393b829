using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BribeTro;
using EAEngine.DataContract;
using log4net;
using Microsoft.Win32;

namespace EAEngine
{
    /// <summary>
    /// Facts about this computer (name, network, OS, hardware) and its restart.
    /// </summary>
    internal class MachineImpl : MarshalByRefObject, IMachine
    {
        private static readonly ILog log = LogManager.GetLogger("MachineImpl");
        private readonly IEAEngineInternal engine;
        private readonly INetApi netApi;

        [Flags]
        public enum ProcessAccessFlags : uint
        {
            All = 0x001F0FFF,
            Terminate = 0x00000001,
            QueryInformation = 0x00000400,
            Synchronize = 0x00100000
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(ProcessAccessFlags processAccess, bool bInheritHandle, int processId);

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        public MachineImpl(IEAEngineInternal engine, INetApi netApi)
        {
            this.engine = engine;
            this.netApi = netApi;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Asks Windows to restart after the delay, showing the message; returns the exit code of
        /// the request (0 when it was taken).
        /// </summary>
        public uint Restart(int delaySeconds, string message)
        {
            log.Info($"Restarting the computer in {delaySeconds} s: {message}");
            var shutdown = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe");
            using (var process = Process.Start(new ProcessStartInfo(shutdown, $"/r /f /t {delaySeconds} /c \"{message?.Replace("\"", "'")}\"")
                   { UseShellExecute = false, CreateNoWindow = true }))
            {
                process.WaitForExit();
                return (uint)process.ExitCode;
            }
        }

        public string GetName()
        {
            return Environment.MachineName;
        }

        public NetInfo GetNameAndNics()
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            var info = new NetInfo
            {
                hostName = properties.HostName,
                domainName = properties.DomainName,
                nics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.OperationalStatus == OperationalStatus.Up)
                    .Select(n => new NicInfo
                    {
                        macAddress = string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                        description = n.Description,
                        ips = n.GetIPProperties().UnicastAddresses
                            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            .Select(a => a.Address.ToString()).ToArray()
                    }).ToArray()
            };
            try
            {
                var domainJoined = netApi.IsDomainJoined();
                log.Debug($"Domain joined: {domainJoined}");
                engine.AzureAdInfo = netApi.GetAzureAdInfo();
            }
            catch (Exception ex)
            {
                log.Debug("Join information is not available", ex);
            }
            return info;
        }

        /// <summary>
        /// The edition (e.g. "Windows 10 Pro") the registry names, when it names one.
        /// </summary>
        public void GetOSEdition(ref OSInfo osInfo)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var product = key?.GetValue("ProductName") as string;
                    if (!string.IsNullOrEmpty(product))
                    {
                        osInfo.osReleaseName = product;
                    }
                    var installation = key?.GetValue("InstallationType") as string;
                    if (!string.IsNullOrEmpty(installation))
                    {
                        osInfo.osType = installation;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("OS edition is not available", ex);
            }
        }

        public OSInfo GetOSInfo()
        {
            var os = Environment.OSVersion;
            var info = new OSInfo
            {
                osPlatform = os.Platform == PlatformID.Win32NT ? "windows" : os.Platform.ToString().ToLowerInvariant(),
                osVersion = os.Version.ToString(),
                osArchitecture = GetProcessorArchitecture(),
                osReleaseName = os.VersionString,
                osType = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"
            };
            GetOSEdition(ref info);
            return info;
        }

        /// <summary>
        /// Maker and model from WMI; empty where WMI cannot tell.
        /// </summary>
        public ComputerSystemInfo GetComputerSystemInfo()
        {
            var info = new ComputerSystemInfo();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    foreach (var item in searcher.Get())
                    {
                        info.Manufacturer = item["Manufacturer"]?.ToString();
                        info.Model = item["Model"]?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("Computer system information is not available", ex);
            }
            return info;
        }

        public string GetProcessorArchitecture()
        {
            return RuntimeInformation.OSArchitecture.ToString();
        }
    }

    /// <summary>
    /// Domain and Azure AD membership of this computer (netapi32).
    /// </summary>
    internal class NetApi : INetApi
    {
        private const int NetSetupDomainName = 3;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr domain, out int status);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetAadJoinInformation(string tenantId, out IntPtr joinInfo);

        [DllImport("netapi32.dll")]
        private static extern void NetFreeAadJoinInformation(IntPtr joinInfo);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DSREG_JOIN_INFO
        {
            public int joinType;
            public IntPtr pJoinCertificate;
            public string pszDeviceId;
            public string pszIdpDomain;
            public string pszTenantId;
            public string pszJoinUserEmail;
            public string pszTenantDisplayName;
        }

        public bool IsDomainJoined()
        {
            if (NetGetJoinInformation(null, out var domain, out var status) != 0)
            {
                return false;
            }
            NetApiBufferFree(domain);
            return status == NetSetupDomainName;
        }

        /// <summary>
        /// joinType 1 is an Azure AD join, 2 a workplace join; no information means not joined.
        /// </summary>
        public AadJoinedInfo GetAzureAdInfo()
        {
            if (NetGetAadJoinInformation(null, out var buffer) != 0 || buffer == IntPtr.Zero)
            {
                return new AadJoinedInfo { NotJoined = true };
            }
            try
            {
                var info = (DSREG_JOIN_INFO)Marshal.PtrToStructure(buffer, typeof(DSREG_JOIN_INFO));
                return new AadJoinedInfo
                {
                    DeviceId = info.pszDeviceId,
                    IdpDomain = info.pszIdpDomain,
                    TenantId = info.pszTenantId,
                    JoinUserEmail = info.pszJoinUserEmail,
                    TenantDisplayName = info.pszTenantDisplayName,
                    AzureAdJoined = info.joinType == 1,
                    WorkplaceJoined = info.joinType == 2,
                    NotJoined = info.joinType == 0
                };
            }
            finally
            {
                NetFreeAadJoinInformation(buffer);
            }
        }
    }
}
