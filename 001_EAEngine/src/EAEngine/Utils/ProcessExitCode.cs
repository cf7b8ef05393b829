/*
 * Because each value is explicit, an integer exit code cast to this enum gives a named member only
 * for -1, 0 or 258.
 */
namespace EAEngine.Utils
{
    public enum ProcessExitCode
    {
        UnknownError = -1,
        Success = 0,
        WaitTimeout = 258
    }
}
