/*
 * Holds shared setting key names, and each key string equals its constant's name.
 */
namespace BribeTro
{
    public static class SharedAppSettingsKeys
    {
        public const string LastCleanScan = "LastCleanScan";
    }
}
