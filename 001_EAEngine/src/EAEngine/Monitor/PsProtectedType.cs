/*
 * Process protection levels with fixed values 0, 1 and 2.
 */
namespace EAEngine.Monitor
{
    public enum PsProtectedType
    {
        None = 0,
        Light = 1,
        Protected = 2
    }
}
