/*
 * Wraps kernel32's LoadLibraryEx, FreeLibrary and GetProcAddress so callers can load a system DLL,
 * look up its exports as delegates and release it again. Load and lookup failures become a
 * Win32Exception carrying the last Win32 error, which SetLastError = true on the imports keeps
 * available to Marshal.GetLastWin32Error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EAEngine.Native.WindowsKernel
{
    /// <summary>
    /// kernel32's library loading, behind IWinKernel32.
    /// </summary>
    internal class WinKernel32 : IWinKernel32
    {
        // Only System32 is searched, so a planted DLL elsewhere is not picked up.
        private const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr LoadLibraryExA(string lpLibFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        public IntPtr LoadLibraryExA(string libraryName)
        {
            var module = LoadLibraryExA(libraryName, IntPtr.Zero, LOAD_LIBRARY_SEARCH_SYSTEM32);
            if (module == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to load {libraryName}");
            }
            return module;
        }

        /// <summary>
        /// Taking the handle by ref lets the method zero the caller's variable, so calling it again
        /// on the same variable does nothing instead of freeing the module twice.
        /// </summary>
        public void FreeLibrary(ref IntPtr hModule)
        {
            if (hModule != IntPtr.Zero)
            {
                FreeLibrary(hModule);
                hModule = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The explicit interface member passes the raw address through and returns IntPtr.Zero on
        /// a missing export without throwing, unlike GetProc.
        /// </summary>
        IntPtr IWinKernel32.GetProcAddress(IntPtr hModule, string lpProcName) => GetProcAddress(hModule, lpProcName);

        /// <summary>
        /// The exported function as a delegate of type T.
        /// </summary>
        public Delegate GetProc<T>(IntPtr hModuleDLL, string procName)
        {
            var address = GetProcAddress(hModuleDLL, procName);
            if (address == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Unable to find {procName}");
            }
            // T must be a delegate type matching the export's signature; the result is typed
            // Delegate, so the caller casts it to T.
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T));
        }
    }
}
