using System;
using System.Linq;

namespace EAEngine.Native.WindowsKernel
{
    /// <summary>
    /// Interface representation of the Windows OS library: kernel32.dll.
    /// </summary>
    interface IWinKernel32
    {
        /// <summary>
        /// This function loads the specified module into the address space of the calling process.
        /// </summary>
        /// <param name="libraryName">The name of the module to load. To enable or disable redirection</param>
        IntPtr LoadLibraryExA(string libraryName);

        /// <summary>
        /// Frees the loaded dynamic-link library (DLL) module and, if necessary, decrements its reference count
        /// </summary>
        /// <param name="hModule">Handle to the loaded DLL module</param>
        void FreeLibrary(ref IntPtr hModule);

        /// <summary>
        /// Retrieves the address of an exported function or variable from the specified dynamic-link library (DLL).
        /// </summary>
        /// <param name="hModule">Handle to the DLL module that contains the function or variable</param>
        /// <param name="lpProcName">The function or variable name, or the function's ordinal value. If this parameter is an ordinal value, it must be in the low-order word; the high-order word must be zero.</param>
        IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// Looks up an export and wraps it as a delegate of type T.
        /// </summary>
        Delegate GetProc<T>(IntPtr hModuleDLL, 
            String procName);
    }
}
