/*
 * Decides whether the current Windows user may interact with the endpoint agent. When the limit
 * flag is off, every user may. Otherwise only a user whose token claims contain the SID string in
 * builtInAdminKey may; the log messages call that group builtin\administrators. The identity is
 * read afresh on every call.
 */
using System.Security.Principal;
using EATray.Logging;
using Microsoft.Extensions.Logging;

namespace EATray.Utils
{
    public class LimitEndpointControlHelper
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<LimitEndpointControlHelper>();

        /// <summary>
        /// A false flag returns true at once, so the user's identity is only examined when limiting
        /// is on.
        /// </summary>
        public static bool IsUserAllowedToInteract(bool limitEndpointAgentControl)
        {
            if (!limitEndpointAgentControl) { return true; }

            return IsUserAdmin();
        }

        private static bool IsUserAdmin()
        {
            string builtInAdminKey = "S-1-5-32-544";

            var windowsIdentity = WindowsIdentity.GetCurrent();
            AppLog.Debug(log, $"Determine if {windowsIdentity.Name} has admin rights on this machine");

            // Group memberships appear among the token's claims with SID strings as their values.
            // The first case-insensitive match returns true. An exception on one claim is logged
            // and the loop moves on, so a bad claim cannot abort the check.
            foreach (var claim in windowsIdentity.Claims)
            {
                try
                {
                    if (claim.Value == windowsIdentity.Name) { continue; }
                    if (claim.Value.Equals(builtInAdminKey, System.StringComparison.InvariantCultureIgnoreCase))
                    { 
                        AppLog.Debug(log, $"{windowsIdentity.Name} is a member of builtin\\administrators");
                        return true;
                    }
                }
                catch (System.Exception ex)
                {
                    AppLog.Debug(log, $"Unable to process user claim {claim} - ", ex);
                }
            }

            AppLog.Debug(log, $"{windowsIdentity.Name} is not a member of builtin\\administrators");
            return false;
        }

    }
}
