/*
 * Reports through one read-only flag whether a plugin is currently locked.
 */
namespace BribeTro
{
    public interface IEAPluginLockable
    {
        bool IsPluginLocked { get; }
    }
}
