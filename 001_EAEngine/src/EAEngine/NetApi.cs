/*
 * Reports whether the computer is joined to a Windows domain and, separately, its Azure AD join
 * state. Each buffer netapi32 allocates is freed once the needed values have been read, so neither
 * method leaks native memory on the success path.
 */
using System;
using System.Runtime.InteropServices;
using EAEngine.DataContract;

namespace EAEngine
{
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

        /// <summary>
        /// Field order and types mirror the native structure under sequential layout, so
        /// pJoinCertificate must stay even though it is never read, or each later string would be
        /// read from the wrong offset.
        /// </summary>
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
            // A failed call counts as not joined. The domain name buffer is freed unread, since
            // only the join status decides the result.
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
            // Both a failure code and a null buffer mean there is no join information, which is
            // reported as not joined.
            if (NetGetAadJoinInformation(null, out var buffer) != 0 || buffer == IntPtr.Zero)
            {
                return new AadJoinedInfo { NotJoined = true };
            }
            try
            {
                // PtrToStructure copies the native strings into managed strings, so the values
                // stay valid after the buffer is freed in finally.
                var info = (DSREG_JOIN_INFO)Marshal.PtrToStructure(buffer, typeof(DSREG_JOIN_INFO));
                // A joinType other than 0, 1 or 2 leaves all three flags false.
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
