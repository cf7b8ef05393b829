/*
 * Registry path and value names for reading installed .NET Framework details under the NDP key.
 */
namespace EAEngine.Configuration
{
    public static class RegistryConstants
    {
        internal const string NetFrameworkRegistryPath = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";
        internal const string Version = "Version";
        internal const string ServicePack = "SP";
        internal const string Install = "Install";
    }
}
