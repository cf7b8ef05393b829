/*
 * Unwraps an exception to its base exception and reports true only for a Win32Exception carrying
 * one of three native error codes. A null exception returns false.
 */
namespace BribeTro
{
    using System;
    using System.ComponentModel;

    public static class ExceptionExtensions
    {
        public static bool IsSystemShutdownInProgress(this Exception e)
        {
            var win32Ex = e?.GetBaseException() as Win32Exception;

            // ERROR_SHUTDOWN_IN_PROGRESS etc.
            return win32Ex != null && (win32Ex.NativeErrorCode == 1115 || win32Ex.NativeErrorCode == 641 || win32Ex.NativeErrorCode == unchecked((int) 0x8009033F));
        }
    }
}
