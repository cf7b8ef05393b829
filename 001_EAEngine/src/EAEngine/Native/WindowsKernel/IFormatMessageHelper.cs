using System.ComponentModel;
using System.Linq;

namespace EAEngine.Native.WindowsKernel
{
    /// <summary>
    /// Builds exceptions from Win32 error codes.
    /// </summary>
    interface IFormatMessageHelper
    {
        /// <summary>
        /// Creates Win32Exception from Win32 native error code obtained by GetLastError()
        /// </summary>
        /// <param name="nativeErrorCode">value returned by GetLastError()</param>
        /// <param name="customMessage">Custom message that may provide more context related to exception</param>
        /// <returns>Win32Exception with message from system</returns>
        Win32Exception CreateWin32Exception(int nativeErrorCode, string customMessage);
    }
}
