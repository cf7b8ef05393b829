/*
 * Checks files and processes against signing rules through two native paths: Windows
 * WinVerifyTrust for Authenticode signatures, and the MbVerifyFile/MbVerifyProcess exports of
 * mbcut.dll, with mbcut32.dll tried when the first library cannot be loaded. For Authenticode, a
 * WINTRUST_FILE_INFO naming the file is copied into unmanaged memory owned by a WINTRUST_DATA.
 * That structure is then marshalled into a block held by an UnmanagedPointer, and WinVerifyTrust
 * reads it with the generic verify action. Verify turns a non-Success TrustResult into a
 * SecurityException, while VerifyWithRevocationList returns the result and adds whole-chain
 * revocation checking. Each file-based method throws FileNotFoundException before any native call
 * when the path does not exist.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using EACommon.Utils;
using log4net;

namespace EACommon.Security
{
    internal sealed class FileVerifier : IFileVerifier
    {
        /// <summary>
        /// The mbcut.dll and mbcut32.dll declarations bind the same entry points under different
        /// managed names, so callers try the first pair and switch to the _32 variant only when
        /// DllNotFoundException is raised.
        /// </summary>
        [DllImport("mbcut.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MbVerifyFile")]
        private static extern Boolean MbVerifyFile(String filePath);

        [DllImport("mbcut.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MbVerifyProcess")]
        private static extern Boolean MbVerifyProcess(UInt32 processId);

        [DllImport("mbcut32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MbVerifyFile")]
        private static extern Boolean MbVerifyFile_32(String filePath);

        [DllImport("mbcut32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MbVerifyProcess")]
        private static extern Boolean MbVerifyProcess_32(UInt32 processId);

        #region Authenticode Verification
        /// <summary>
        /// Action identifier passed to WinVerifyTrust that selects the generic Authenticode
        /// verification policy.
        /// </summary>
        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// PreserveSig returns the native status code directly as a TrustResult instead of
        /// throwing, and the GUID is marshalled as a pointer to a GUID, as the native signature
        /// expects.
        /// </summary>
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        private static extern TrustResult WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWinTrustData);

        /// <summary>
        /// Builds the default request: no UI, and no revocation checking. The WINTRUST_DATA block
        /// is sized from the managed struct layout and freed by the UnmanagedPointer when the using
        /// block ends, after WinVerifyTrust has returned.
        /// </summary>
        private static TrustResult WinVerifyTrust(String fileName)
        {
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            {
                WINTRUST_DATA wintrustData = new WINTRUST_DATA(fileInfo);
                IntPtr pWVTData = (IntPtr)guidPtr;
                // StructureToPtr copies the struct, including its pInfoStruct pointer, so the
                // native call sees the file info allocated in the WINTRUST_DATA constructor.
                Marshal.StructureToPtr(wintrustData, pWVTData, true);

                TrustResult result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWVTData);
                // Releases the unmanaged WINTRUST_FILE_INFO copy and its marshalled path string
                // that the WINTRUST_DATA constructor created.
                wintrustData.Dispose();
                return result;
            }
        }

        /// <summary>
        /// Sequential layout with the Unicode charset makes the path field marshal as a
        /// wide-character string pointer, matching the native WINTRUST_FILE_INFO layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WINTRUST_FILE_INFO : IDisposable
        {
            public UInt32 cbStruct;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;

            public WINTRUST_FILE_INFO(string fileName, Guid subject)
            {
                // cbStruct must hold the marshalled size so the native side can tell which
                // structure version it received.
                cbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                pcwszFilePath = fileName;

                if (subject != Guid.Empty)
                {
                    pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                    Marshal.StructureToPtr(subject, pgKnownSubject, true);
                }
                else
                {
                    pgKnownSubject = IntPtr.Zero;
                }
                hFile = IntPtr.Zero;

                pgKnownSubject = IntPtr.Zero;
            }

            public void Dispose()
            {
                Dispose(true);
            }

            /// <summary>
            /// Frees the GUID buffer only when pgKnownSubject is non-zero, so disposing an instance
            /// whose pointer is zero does nothing.
            /// </summary>
            private void Dispose(Boolean disposing)
            {
                if (pgKnownSubject != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                    Marshal.FreeHGlobal(pgKnownSubject);
                }
            }
        }

        /// <summary>
        /// Request block read by WinVerifyTrust by offset, so the field order must stay exactly as
        /// declared. The constructor allocates pInfoStruct with AllocHGlobal and copies the file
        /// info into it, and only Dispose releases that allocation.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA : IDisposable
        {
            private UInt32 cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPCallbackData;
            public UiChoice dwUIChoice;
            public RevocationCheckFlags fdwRevocationChecks;
            private UnionChoice dwUnionChoice;
            private IntPtr pInfoStruct;
            public StateAction dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public TrustProviderFlags dwProvFlags;
            public UIContext dwUIContext;

            public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
            {
                cbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_DATA));
                pInfoStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // structure to destroy.
                Marshal.StructureToPtr(fileInfo, pInfoStruct, false);

                // UnionChoice.File tells WinVerifyTrust to read pInfoStruct as a
                // WINTRUST_FILE_INFO, and Dispose relies on the same value to decide whether to
                // destroy that structure.
                dwUnionChoice = UnionChoice.File;
                pPolicyCallbackData = IntPtr.Zero;
                pSIPCallbackData = IntPtr.Zero;
                dwUIChoice = UiChoice.None;
                fdwRevocationChecks = RevocationCheckFlags.None;
                dwStateAction = StateAction.Ignore;
                hWVTStateData = IntPtr.Zero;
                pwszURLReference = IntPtr.Zero;
                // With RevocationCheckNone and fdwRevocationChecks set to None, the default
                // request validates the signature without consulting revocation lists.
                dwProvFlags = TrustProviderFlags.RevocationCheckNone;
                dwUIContext = UIContext.Execute;
            }

            public void Dispose()
            {
                Dispose(true);
            }

            private void Dispose(Boolean disposing)
            {
                // The file info is read back from unmanaged memory and disposed so that any GUID
                // buffer it owns is released. DestroyStructure then frees the marshalled path
                // string before the block itself is freed.
                if (dwUnionChoice == UnionChoice.File)
                {
                    WINTRUST_FILE_INFO info = new WINTRUST_FILE_INFO();
                    info = (WINTRUST_FILE_INFO)Marshal.PtrToStructure(this.pInfoStruct, typeof(WINTRUST_FILE_INFO));
                    info.Dispose();
                    Marshal.DestroyStructure(this.pInfoStruct, typeof(WINTRUST_FILE_INFO));
                }

                // and finally to clean up the memory being used to pass the data across...
                Marshal.FreeHGlobal(this.pInfoStruct);
                this.pInfoStruct = IntPtr.Zero;
            }
        }

        /// <summary>
        /// These enum values mirror numeric constants of the native WinTrust API and must not be
        /// renumbered.
        /// </summary>
        enum UiChoice : int
        {
            All = 1,
            None = 2,
            NoBad = 3,
            NoGood = 4
        }

        enum RevocationCheckFlags : int
        {
            None = 0x00000000,
            WholeChain = 0x00000001
        }

        enum UnionChoice : int
        {
            File = 1,
            Catalog = 2,
            Blob = 3,
            Signer = 4,
            Cert = 5
        }

        enum StateAction : int
        {
            Ignore = 0x00000000,
            Verify = 0x00000001,
            Close = 0x00000002,
            AutoCache = 0x00000003,
            AutoCacheFlush = 0x00000004
        }

        /// <summary>
        /// Marked as flags so provider options can be combined with |, as VerifyWithRevocationList
        /// does with CacheOnlyUrlRetrieval.
        /// </summary>
        [Flags()]
        enum TrustProviderFlags : int
        {
            UseIe4Trust = 0x00000001,
            NoIe4Chain = 0x00000002,
            NoPolicyUsage = 0x00000004,
            RevocationCheckNone = 0x00000010,
            RevocationCheckEndCert = 0x00000020,
            RevocationCheckChain = 0x00000040,
            RevocationCheckChainExcludeRoot = 0x00000080,
            Safer = 0x00000100,
            HashOnly = 0x00000200,
            UseDefaultOsverCheck = 0x00000400,
            LifetimeSigning = 0x00000800,
            CacheOnlyUrlRetrieval = 0x00001000, // affects CRL retrieval and AIA retrieval
            DisableMD2andMD4 = 0x00002000 // Win7 SP1+: Disallows use of MD2 or MD4 in the chain except for the root cert
        }

        enum UIContext : int
        {
            Execute = 0,
            Install = 1
        }
        #endregion

        /// <summary>
        /// Verifies the file the assembly was loaded from, so it throws the same exceptions as
        /// Verify(String).
        /// </summary>
        public void Verify(Assembly assembly)
        {
            Verify(assembly.Location);
        }

        /// <summary>
        /// Throws rather than returning a status: FileNotFoundException for a missing path, and
        /// SecurityException carrying the TrustResult code for any result other than Success.
        /// </summary>
        public void Verify(String file)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException(file);

            TrustResult errorCode = WinVerifyTrust(file);
            if (errorCode != TrustResult.Success)
                throw new SecurityException($"Issue with Authenticode signature Error:{errorCode} File:{file}");
        }

        /// <summary>
        /// Follows the same marshalling sequence as the private WinVerifyTrust helper, but turns on
        /// revocation checking for the whole chain and returns the raw TrustResult for the caller
        /// to judge.
        /// </summary>
        public TrustResult VerifyWithRevocationList(string file, bool checkOnlineRevocation)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException(file);

            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(file, Guid.Empty))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            {
                WINTRUST_DATA wintrustData = new WINTRUST_DATA(fileInfo);
                wintrustData.dwUIChoice = UiChoice.None;
                wintrustData.dwUIContext = UIContext.Execute;
                wintrustData.pPolicyCallbackData = IntPtr.Zero;
                wintrustData.pSIPCallbackData = IntPtr.Zero;
                // WholeChain together with RevocationCheckChain asks WinVerifyTrust to check
                // revocation for every certificate in the chain.
                wintrustData.fdwRevocationChecks = RevocationCheckFlags.WholeChain;
                wintrustData.dwStateAction = StateAction.Ignore;
                wintrustData.hWVTStateData = IntPtr.Zero;
                wintrustData.pwszURLReference = IntPtr.Zero;
                wintrustData.dwProvFlags = TrustProviderFlags.RevocationCheckChain;
                // When online checks are off, CacheOnlyUrlRetrieval limits CRL and AIA retrieval
                // to cached data. For example, false yields RevocationCheckChain |
                // CacheOnlyUrlRetrieval = 0x40 | 0x1000 = 0x1040.
                if(!checkOnlineRevocation)
                {
                    wintrustData.dwProvFlags |= TrustProviderFlags.CacheOnlyUrlRetrieval;
                }

                IntPtr pWVTData = (IntPtr)guidPtr;
                Marshal.StructureToPtr(wintrustData, pWVTData, true);

                TrustResult result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWVTData);
                wintrustData.Dispose();
                return result;
            }
        }

        /// <summary>
        /// Tries the mbcut.dll export first and uses the mbcut32.dll one only if that library is
        /// missing; any other exception from either call propagates. A false result becomes a
        /// SecurityException.
        /// </summary>
        public void SOLSALIXVerify(String file)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException(file);

            Boolean success = false;

            try
            {
                success = MbVerifyFile(file);
            }
            catch (DllNotFoundException)
            {
                success = MbVerifyFile_32(file);
            }

            if (!success)
                throw new SecurityException($"Failed to verify file {file}");
        }

        /// <summary>
        /// Returns the native verdict for the process ID instead of throwing, with the same library
        /// fallback as SOLSALIXVerify.
        /// </summary>
        public Boolean SOLSALIXVerifyProcess(UInt32 processID)
        {
            try
            {
                return MbVerifyProcess(processID);
            }
            catch (DllNotFoundException)
            {
                return MbVerifyProcess_32(processID);
            }
        }
    }
}
