/*
 * Service and process names used to build the default service manager, plus the name of an upgrade
 * signal.
 */
namespace EACmd
{
    public static class EACmdConstants
    {
        public const string ServiceName = "MBEndpointAgent";
        public const string ProcessName = "IxleRel";
        public const string ServiceUpgradingSignalName = "Global\\MBEndpointAgent_Upgrading";
    }
}
