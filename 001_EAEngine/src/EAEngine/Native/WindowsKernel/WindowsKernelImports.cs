using System;
using System.Runtime.InteropServices;

namespace EAEngine.Native.WindowsKernel
{
    /// <summary>
    /// kernel32 calls used directly by the engine.
    /// </summary>
    internal static class WindowsKernelImports
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);
    }
}
