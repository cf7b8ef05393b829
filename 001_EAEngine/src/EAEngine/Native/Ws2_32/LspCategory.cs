using System;

namespace EAEngine.Native.Ws2_32
{
    /// <summary>
    /// Specifies how an application receives Winsock service providers, and determines which Winsock service providers can process data for an application.
    /// </summary>
    /// <remarks>
    /// https://msdn.microsoft.com/en-us/library/windows/desktop/hh447303.aspx
    /// </remarks>
    [Flags]
    enum LspCategory : uint
    {
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/hh447303.aspx
        /// Applications are not routed through any LSPs and program is unrestricted.
        /// Program is not added to the protected applications list.
        /// </summary>
        NONE = 0x00000000,
        /// <summary>
        /// Windows Vista and later.
        /// Application uses legacy extensions for application control.
        /// </summary>
        LSP_INSPECTOR = 0x00000001,
        /// <summary>
        /// Windows Vista and later.
        /// Application uses legacy extensions for application control.
        /// </summary>
        LSP_REDIRECTOR = 0x00000002,
        /// <summary>
        /// Windows Vista and later.
        /// Application uses legacy extensions for application control.
        /// </summary>
        LSP_PROXY = 0x00000004,
        /// <summary>
        /// Windows Vista and later.
        /// Application uses legacy extensions for application control.
        /// </summary>
        LSP_FIREWALL = 0x00000008,
        ///<summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/hh447303.aspx
        /// Application only routed to the following providers, and program is restricted:
        /// 1.Delegating Framing LSP For Windows 8.
        /// 2.Delegating Non-Framing LSP For Windows 8.
        /// 3.Delegating Framing LSP For Windows 8.1.
        /// 4.Delegating Non-Framing LSP For Windows 8.1.
        /// 5.Qualcomm Atheros AR9382 Wireless Network Adapter Virtual Miniport.
        /// 6.Loopback Miniport 
        ///
        /// Host not routed through any LSPs and program is restricted.
        /// </summary>
        LSP_INBOUND_MODIFY = 0x00000010,
        /// <summary>
        /// Bit values combine; LSP_SYSTEM uses the top bit.
        /// </summary>
        LSP_OUTBOUND_MODIFY = 0x00000020,
        LSP_CRYPTO_COMPRESS = 0x00000040,
        LSP_LOCAL_CACHE = 0x00000080,
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/hh447303.aspx
        /// Application is whitelisted and program is unrestricted.  
        /// Program is added to the protected applications list. 
        /// </summary>
        LSP_SYSTEM = 0x80000000,
    }
}
