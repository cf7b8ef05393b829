/*
 * Configuration info levels, including launch protection (12); the advapi32 declarations in this
 * namespace use this enum.
 */
namespace EAEngine.Native.Advapi32
{
    enum ServiceConfig2InfoLevel
    {
        SERVICE_CONFIG_DESCRIPTION = 1,
        SERVICE_CONFIG_FAILURE_ACTIONS = 2,
        SERVICE_CONFIG_LAUNCH_PROTECTED = 12,
    }
}
