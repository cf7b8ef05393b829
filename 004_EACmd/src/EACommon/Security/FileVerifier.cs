using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

namespace EACommon.Security
{
    /// <summary>
    /// Utilities to check executables for valid signatures.
    /// </summary>
    [SuppressMessage("Microsoft.Style", "CÄ141:Local members in alpha order", Justification = "<Pending>")]
    internal sealed class FileVerifier : IFileVerifier
    {
        #region file verifier

        /// <summary>
        /// The value is taken from [MSDN](http://msdn.microsoft.com/en-us/library/windows/desktop/aa388208.aspx)
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// The mbcut.dll entry points are tried first. The runtime binds a DllImport on its first
        /// call, so a missing library only shows up as DllNotFoundException at that call.
        /// </summary>
        [DllImport("mbcut.dll", CharSet = CharSet.Auto, SetLastError = false, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MbVerifyFile")]
        private static extern bool MbVerifyFile(string filePath);

        /// <summary>
        /// Same binding rule as MbVerifyFile. The caller falls back to mbcut32.dll only when this
        /// library cannot be found.
        /// </summary>
        [DllImport("mbcut.dll", CharSet = CharSet.Auto, SetLastError = false, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MbVerifyProcess")]
        private static extern bool MbVerifyProcess(UInt32 processId);

        /// <summary>
        /// Checks for Draberia Authenticode signature result. This is a wrapping for MbVerifyFile native function from mbcut32.dll.
        /// </summary>
        [DllImport("mbcut32.dll", CharSet = CharSet.Auto, SetLastError = false, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MbVerifyFile")]
        private static extern bool MbVerifyFile_32(string filePath);

        /// <summary>
        /// Checks for Draberia Authenticode signature result. This is a wrapping for MbVerifyProcess native function from mbcut32.dll.
        /// </summary>
        [DllImport("mbcut32.dll", CharSet = CharSet.Auto, SetLastError = false, CallingConvention = CallingConvention.Cdecl, EntryPoint = "MbVerifyProcess")]
        private static extern bool MbVerifyProcess_32(UInt32 processId);

        /// <summary>
        /// Learn more about Wintrust [here](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382384.aspx)
        /// </summary>
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        private static extern TrustResult WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWinTrustData);

        /// <summary>
        /// Enumeration of UI choices to show when validating a file. Learn more about possible options
        /// [here](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382813.aspx#_WIZARDPAGE_HEADERBITMAPPATH)
        /// </summary>
        private enum UiChoice
        {
            /// <summary>
            /// These values are passed to WinVerifyTrust as they are, so they must keep the numbers
            /// the Win32 API defines.
            /// </summary>
            All = 1, None = 2, NoBad = 3, NoGood = 4
        }

        /// <summary>
        /// Enumeration of revocation check flags. More information is available
        /// [here](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382816.aspx)
        /// </summary>
        private enum RevocationCheckFlags
        {
            /// <summary>
            /// WholeChain asks for revocation checks on every certificate in the chain, not only
            /// the signer's.
            /// </summary>
            None = 0, WholeChain = 1
        }

        /// <summary>
        /// Enumeration of trust provider flags described [here](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382818.aspx)
        /// </summary>
        [Flags]
        private enum TrustProviderFlags
        {
            /// <summary>
            /// These are bit flags and are combined with |. For example, RevocationCheckChain
            /// (0x40) | CacheOnlyUrlRetrieval (0x1000) gives 0x1040.
            /// </summary>
            UseIe4Trust = 0x00000001, NoIe4Chain = 0x00000002, NoPolicyUsage = 0x00000004, RevocationCheckNone = 0x00000010,
            RevocationCheckEndCert = 0x00000020, RevocationCheckChain = 0x00000040, RevocationCheckChainExcludeRoot = 0x00000080,
            Safer = 0x00000100, HashOnly = 0x00000200, UseDefaultOsverCheck = 0x00000400, LifetimeSigning = 0x00000800,
            CacheOnlyUrlRetrieval = 0x00001000, DisableMD2andMD4 = 0x00002000
        }

        /// <summary>
        /// Enumeration of union choices. This dictates the type of data that is passed to the WinVerifyTrust function.
        /// [Source](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382818.aspx)
        /// </summary>
        private enum UnionChoice
        {
            /// <summary>
            /// Only File is set explicitly. The rest follow implicitly: Catalog = 2, Blob = 3,
            /// Signer = 4, Cert = 5.
            /// </summary>
            File = 1, Catalog, Blob, Signer, Cert
        }

        /// <summary>
        /// Enumeration of actions to take. [MSDN](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382822.aspx)
        /// </summary>
        private enum StateAction
        {
            /// <summary>
            /// Ignore means no state handle is kept between calls, so no Close call is needed
            /// afterwards.
            /// </summary>
            Ignore = 0x00000000, Verify = 0x00000001, Close = 0x00000002, AutoCache = 0x00000003, AutoCacheFlush = 0x00000004
        }

        /// <summary>
        /// UI Context [MSDN](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382824.aspx)
        /// </summary>
        private enum UIContext
        {
            Execute = 0, Install = 1
        }

        /// <summary>
        /// Structure for validating a single file using WinVerifyTrust. [MSDN](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382827.aspx)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WINTRUST_FILE_INFO : IDisposable
        {
            /// <summary>
            /// Win32 reads cbStruct to know which layout of the structure it was given, so it must
            /// be set before the structure is marshaled.
            /// </summary>
            public UInt32 cbStruct;

            /// <summary>
            /// With CharSet.Unicode, LPTStr marshals as a wide string, which is the form the native
            /// path field expects.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pcwszFilePath;

            public IntPtr hFile;
            public IntPtr pgKnownSubject;

            /// <summary>
            /// Initializes a new instance of the FileVerifier.WINTRUST_FILE_INFO struct
            /// </summary>
            /// <param name="fileName">A string specifying file name</param>
            /// <param name="subject">A GUID structure specifying a subject</param>
            public WINTRUST_FILE_INFO(string fileName, Guid subject)
            {
                this.cbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

                this.pcwszFilePath = fileName;
                if (subject != Guid.Empty)
                {
                    this.pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                    Marshal.StructureToPtr(subject, this.pgKnownSubject, true);
                }
                else
                {
                    this.pgKnownSubject = IntPtr.Zero;
                }

                // A zero handle makes WinVerifyTrust open the file itself from pcwszFilePath.
                this.hFile = IntPtr.Zero;
                this.pgKnownSubject = IntPtr.Zero;
            }

            /// <summary>
            /// Releases all resources used by the FileVerifier.WINTRUST_FILE_INFO struct
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
            }

            /// <summary>
            /// Release unmanaged resources allocated for the WINTRUST_FILE_INFO struct before program termination
            /// </summary>
            /// <param name="disposing">A flag specifying that is it a valid call of the method</param>
            private void Dispose(bool disposing)
            {
                if (this.pgKnownSubject != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
                    Marshal.FreeHGlobal(this.pgKnownSubject);
                }
            }
        }

        /// <summary>
        /// Representation of data structure for calling WinVerifyTrust that verifies signatures in files,
        /// catalogs, and objects. [MSDN](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382827.aspx)
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA : IDisposable
        {
            /// <summary>
            /// Field order and types must match the native WINTRUST_DATA exactly, because the
            /// structure is copied field by field into unmanaged memory.
            /// </summary>
            private UInt32 cbStruct;

            /// <summary>
            /// An optional pointer to a structure used by a policy provider to pass information between sequential
            /// WinVerifyTrust calls. Should be null if a struct is not used.
            /// </summary>
            public IntPtr pPolicyCallbackData;

            /// <summary>
            /// An optional pointer to a structure used by SIP providers during a signature verification
            /// (in contrast to policy providers). Should be null if a struct is not used. Learn more [here](http://msdn.microsoft.com/en-us/library/windows/desktop/aa387252.aspx)
            /// </summary>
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

            /// <summary>
            /// Initializes a new instance of the FileVerifier.WINTRUST_DATA struct
            /// </summary>
            /// <param name="fileInfo">A FileVerifier.WINTRUST_FILE_INFO struct</param>
            public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
            {
                this.cbStruct = (UInt32)Marshal.SizeOf(typeof(WINTRUST_DATA));

                // The native structure holds a pointer to the file info, so the file info is
                // copied into its own unmanaged block. That block is owned by this struct and
                // released in Dispose.
                this.pInfoStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                // fDeleteOld is false because the block was just allocated and holds nothing to
                // destroy.
                Marshal.StructureToPtr(fileInfo, this.pInfoStruct, false);

                this.dwUnionChoice = UnionChoice.File;

                this.pPolicyCallbackData = IntPtr.Zero;
                this.pSIPCallbackData = IntPtr.Zero;
                this.dwUIChoice = UiChoice.None;
                this.fdwRevocationChecks = RevocationCheckFlags.None;
                this.dwStateAction = StateAction.Ignore;
                this.hWVTStateData = IntPtr.Zero;
                this.pwszURLReference = IntPtr.Zero;
                // By default no revocation check is done. VerifyWithRevocationList overrides this.
                this.dwProvFlags = TrustProviderFlags.RevocationCheckNone;
                this.dwUIContext = UIContext.Execute;
            }

            /// <summary>
            /// Releases all resources used by the FileVerifier.WINTRUST_DATA struct
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
            }

            /// <summary>
            /// Releases unmanaged resources allocated for the WINTRUST_DATA struct before program termination
            /// </summary>
            /// <param name="disposing">A flag specifying that is it a valid call of the method</param>
            private void Dispose(bool disposing)
            {
                // Only the File union choice points at a WINTRUST_FILE_INFO whose nested data
                // needs releasing.
                if (this.dwUnionChoice == UnionChoice.File)
                {
                    WINTRUST_FILE_INFO wtfiInfo = new WINTRUST_FILE_INFO();
                    wtfiInfo = (WINTRUST_FILE_INFO)Marshal.PtrToStructure(this.pInfoStruct, typeof(WINTRUST_FILE_INFO));
                    wtfiInfo.Dispose();

                    // DestroyStructure frees the unmanaged copy of the path string that
                    // StructureToPtr allocated.
                    Marshal.DestroyStructure(this.pInfoStruct, typeof(WINTRUST_FILE_INFO));
                }

                // The block itself is freed whatever the union choice, and the pointer is cleared
                // so it is not used again.
                Marshal.FreeHGlobal(this.pInfoStruct);
                this.pInfoStruct = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Verifies file using WinVerifyTrust
        /// </summary>
        /// <param name="fileName">Name of the file to verify</param>
        private static TrustResult WinVerifyTrust(string fileName)
        {
            // Guid.Empty means no known subject type is given, so Windows determines the subject
            // type itself.
            using(WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            {
                using(var data = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
                {
                    var wtdData = new WINTRUST_DATA(fileInfo);
                    try
                    {
                        // The implicit conversion only hands out the raw pointer. The UnmanagedPointer
                        // keeps ownership and frees it when the using block ends.
                        IntPtr pWtd = data;
                        Marshal.StructureToPtr(wtdData, pWtd, true);

                        // The return sits inside both using blocks, so the unmanaged buffers stay
                        // alive until the native call has returned.
                        return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWtd);
                    }
                    finally
                    {
                        wtdData.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Checks if file has valid Authenticode signature. This inteface returns result that is described on WIN32 API
        /// [documentation](http://msdn.microsoft.com/en-us/library/windows/desktop/aa382384.aspx). When result is not zero
        /// it throws exception.
        /// </summary>
        /// <param name="assembly">File to check</param>
        public void Verify(Assembly assembly)
        {
            // The check runs against the assembly's file on disk, so the same existence check and
            // exceptions as for a path apply.
            this.Verify(assembly.Location);
        }

        public void Verify(string file)
        {
            // File.Exists also returns false for a null or invalid path, so those cases throw
            // FileNotFoundException too.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(file);
            }

            var result = WinVerifyTrust(file);

            // Zero is the only success result. Any other code fails the check and is placed in the
            // exception message.
            if (result != 0)
            {
                throw new SecurityException($"Issue with Authenticode signature Error:{result} File:{file}");
            }
        }

        /// <summary>
        /// Unlike Verify, this returns the raw trust result instead of throwing, so callers must
        /// check it. Only a missing file throws.
        /// </summary>
        public TrustResult VerifyWithRevocationList(string file, bool checkOnlineRevocation)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(file);
            }

            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(file, Guid.Empty))
            {
                using (var data = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
                {
                    var wtdData = new WINTRUST_DATA(fileInfo);
                    try
                    {
                        wtdData.dwUIChoice = UiChoice.None;
                        wtdData.dwUIContext = UIContext.Execute;
                        wtdData.pPolicyCallbackData = IntPtr.Zero;
                        wtdData.pSIPCallbackData = IntPtr.Zero;
                        // The revocation status of the whole certificate chain is checked, not just
                        // the signer.
                        wtdData.fdwRevocationChecks = RevocationCheckFlags.WholeChain;
                        wtdData.dwStateAction = StateAction.Ignore;
                        wtdData.hWVTStateData = IntPtr.Zero;
                        wtdData.pwszURLReference = IntPtr.Zero;

                        // Assigned, not combined, so this replaces the RevocationCheckNone default set
                        // by the constructor.
                        wtdData.dwProvFlags = TrustProviderFlags.RevocationCheckChain;
                        if (!checkOnlineRevocation)
                        {
                            // Cache-only retrieval means no network fetch is made, so revocation data
                            // must already be in the local cache for the check to use it.
                            wtdData.dwProvFlags |= TrustProviderFlags.CacheOnlyUrlRetrieval;
                        }

                        IntPtr pWtd = data;
                        Marshal.StructureToPtr(wtdData, pWtd, true);

                        return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, pWtd);
                    }
                    finally
                    {
                        wtdData.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Checks if file has valid Authenticode signature by Draberia. Failed file verification leads to exception.
        /// The method from mbcut32.dll is used for verification. 
        /// </summary>
        /// <param name="file">File to check</param>
        public void SOLSALIXVerify(string file)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(file);
            }

            // The result starts as failure, so only a true return from the native check lets the
            // file pass.
            bool result = false;
            try
            {
                result = FileVerifier.MbVerifyFile(file);
            }
            catch (DllNotFoundException)
            {
                // Only a missing DLL triggers this fallback. Any other exception from the first
                // call propagates.
                result = FileVerifier.MbVerifyFile_32(file);
            }

            // A false result from either library is reported as a SecurityException, not returned.
            if (!result)
            {
                throw new SecurityException($"Failed to verify file {file}");
            }
        }

        /// <summary>
        /// Checks if process has valid Authenticode signature by Draberia. Returns True if the executable file of 
        /// the process' main module has valid signature, otherwise returns false.
        /// </summary>
        /// <param name="processID">Process Id for checking</param>
        public bool SOLSALIXVerifyProcess(UInt32 processID)
        {
            // The same fallback rule as in SOLSALIXVerify applies, but here the result is returned
            // instead of throwing.
            try
            {
                return FileVerifier.MbVerifyProcess(processID);
            }
            catch (DllNotFoundException)
            {
                // Exceptions other than DllNotFoundException from the first library are not caught
                // and reach the caller.
                return FileVerifier.MbVerifyProcess_32(processID);
            }
        }

        #endregion file verifier
    }
}
