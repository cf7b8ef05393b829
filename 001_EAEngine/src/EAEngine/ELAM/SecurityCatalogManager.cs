/*
 * Registers and unregisters catalog files in the driver-verification catalog database by calling
 * wintrust catalog-admin functions that are looked up by name at run time through IWinKernel32.
 * Two pieces of state are built lazily and shared by every call: the module handle, loaded from
 * wintrust.dll on the first lookup unless LoadLibrary ran earlier, and the catalog-admin context,
 * acquired on the first add or remove. A caller creates a manager, calls AddCatalog or
 * RemoveCatalog as often as needed, then disposes it, which releases the context and frees the
 * module.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using EAEngine.Native.WindowsKernel;

namespace EAEngine.ELAM
{
    /// <summary>
    /// Adds and removes security catalogs in the driver-verification catalog database
    /// (CatRoot\{DriverActionVerify}) through wintrust's catalog-admin calls, loaded from the
    /// library given to LoadLibrary.
    /// </summary>
    internal class SecurityCatalogManager : ISecurityCatalogManager
    {
        /// <summary>
        /// DRIVER_ACTION_VERIFY, the catalog subsystem for driver signing.
        /// </summary>
        public static readonly Guid DriverActionVerify = new Guid("F750E6C3-38EE-11D1-85E5-00C04FC295EE");

        /// <summary>
        /// Proc resolves each of these signatures by export name from the loaded module, and
        /// SetLastError lets the failure paths read the Win32 error through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, ref Guid pgSubsystem, [MarshalAs(UnmanagedType.LPWStr)] string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate IntPtr CryptCATAdminAddCatalog(IntPtr hCatAdmin, [MarshalAs(UnmanagedType.LPWStr)] string pwszCatalogFile, [MarshalAs(UnmanagedType.LPWStr)] string pwszSelectBaseName, uint dwFlags);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate bool CryptCATAdminRemoveCatalog(IntPtr hCatAdmin, [MarshalAs(UnmanagedType.LPWStr)] string pwszCatalogFile, uint dwFlags);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
        private delegate bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        private readonly IWinKernel32 winKernel32;
        /// <summary>
        /// Library handle, zero until LoadLibrary or the first Proc call sets it.
        /// </summary>
        private IntPtr module;
        /// <summary>
        /// Catalog-admin context shared by both operations; zero means it has not been acquired yet
        /// or was released in Dispose.
        /// </summary>
        private IntPtr catAdmin;

        public SecurityCatalogManager(IWinKernel32 winKernel32)
        {
            this.winKernel32 = winKernel32;
        }

        /// <summary>
        /// Lets the caller choose the library before any catalog call; if this is never called,
        /// Proc falls back to wintrust.dll.
        /// </summary>
        public void LoadLibrary(string libraryName)
        {
            module = winKernel32.LoadLibraryExA(libraryName);
        }

        public bool AddCatalog(string catalogFile, string selectBaseName)
        {
            var add = Proc<CryptCATAdminAddCatalog>("CryptCATAdminAddCatalog");
            // Admin() runs before the add and opens the context if needed, so catAdmin is already
            // set when the catalog context is released below.
            var catInfo = add(Admin(), catalogFile, selectBaseName, 0);
            if (catInfo == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to add catalog {catalogFile}");
            }
            // The catalog info handle is only used to confirm success, so it is released at once;
            // failure throws instead of returning false, so true is the only return value.
            Proc<CryptCATAdminReleaseCatalogContext>("CryptCATAdminReleaseCatalogContext")(catAdmin, catInfo, 0);
            return true;
        }

        public bool RemoveCatalog(string catalogFile)
        {
            // As with AddCatalog, a failed removal throws with the Win32 error rather than
            // returning false.
            if (!Proc<CryptCATAdminRemoveCatalog>("CryptCATAdminRemoveCatalog")(Admin(), catalogFile, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to remove catalog {catalogFile}");
            }
            return true;
        }

        public void Dispose()
        {
            // The context is released before the library is freed, while its release function can
            // still be resolved from the module; zeroing it keeps a second Dispose from releasing
            // it again.
            if (catAdmin != IntPtr.Zero)
            {
                Proc<CryptCATAdminReleaseContext>("CryptCATAdminReleaseContext")(catAdmin, 0);
                catAdmin = IntPtr.Zero;
            }
            winKernel32.FreeLibrary(ref module);
        }

        /// <summary>
        /// The catalog-admin context, opened on first use with SHA256 hashing.
        /// </summary>
        private IntPtr Admin()
        {
            if (catAdmin == IntPtr.Zero)
            {
                var subsystem = DriverActionVerify;
                // The context is opened for DRIVER_ACTION_VERIFY with SHA256 hashing, and a
                // failure throws with the Win32 error.
                if (!Proc<CryptCATAdminAcquireContext2>("CryptCATAdminAcquireContext2")(out catAdmin, ref subsystem, "SHA256", IntPtr.Zero, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open the catalog database");
                }
            }
            return catAdmin;
        }

        private T Proc<T>(string name) where T : class
        {
            if (module == IntPtr.Zero)
            {
                LoadLibrary("wintrust.dll");
            }
            // The as-cast yields null when GetProc returns something that is not a T.
            return winKernel32.GetProc<T>(module, name) as T;
        }
    }

    /// <summary>
    /// Each Create gives a new manager, to be disposed by the caller.
    /// </summary>
    internal class SecurityCatalogManagerFactory : ISecurityCatalogManagerFactory
    {
        public ISecurityCatalogManager Create(IWinKernel32 winKernel32) => new SecurityCatalogManager(winKernel32);
    }
}
