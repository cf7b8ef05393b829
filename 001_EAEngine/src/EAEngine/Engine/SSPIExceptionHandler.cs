/*
 * Decides whether an exception came from a missing SSPI security package and, if so, asks the
 * engine to restart the service. Only a top-level AggregateException or Win32Exception is
 * examined.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Linq;

namespace EAEngine.Engine
{
    internal static class SSPIExceptionHandler
    {
        /// <summary>
        /// Signed 32-bit form of the SEC_E_SECPKG_NOT_FOUND status, compared with
        /// Win32Exception.NativeErrorCode.
        /// </summary>
        private const long SEC_E_SECPKG_NOT_FOUND = -2146893051L;
        /// <summary>
        /// Returns true after requesting the restart. Any other exception type, e.g. an
        /// InvalidOperationException wrapping the Win32Exception, returns false without its inner
        /// exceptions being checked.
        /// </summary>
        public static bool IssueRestartWhenSSPIFailureDueToMissingSecurityPackage(Exception e, IEAEngineInternal engine, ILog log)
        {
            if (e is AggregateException)
            {
                if (((AggregateException)e).InnerExceptions.Any(ie => IsSecPkgNotFound(ie)))
                {
                    log.Info("SSPI error found... Restarting service");
                    engine.RestartService("SSPI ERROR Reset", false);
                    return true;
                }
            }
            else if (e is Win32Exception)
            {
                if (IsSecPkgNotFound(e))
                {
                    log.Info("Win32 SSPI error found... Restarting service");
                    engine.RestartService("SSPI ERROR Reset", false);
                    return true;
                }
            }
            return false;
        }

        private static bool IsSecPkgNotFound(Exception e)
        {

            // GetBaseException follows inner exceptions down to the innermost one, so a
            // Win32Exception nested under wrappers still matches.
            return e.GetBaseException() is Win32Exception baseException && baseException.NativeErrorCode == SEC_E_SECPKG_NOT_FOUND;
        }
    }
}
