/*
 * On construction, passes the running program's path to SOLSALIXVerify, taking the entry
 * assembly's location if one exists, else the main module's file.
 */
using System.Diagnostics;

namespace EACommon.Security
{
    sealed class HostProcessVerifier
    {
        public HostProcessVerifier(IFileVerifier verifier)
        {
            var location = System.Reflection.Assembly.GetEntryAssembly() != null ?
                System.Reflection.Assembly.GetEntryAssembly().Location : Process.GetCurrentProcess().MainModule.FileName;
            verifier.SOLSALIXVerify(location);
        }
    }
}
