/*
 * Implicit values run Immediate=0, High=1, Normal=2, Low=3.
 */
namespace EAEngine.Http
{
    public enum RequestPriority
    {
        Immediate,
        High,
        Normal,
        Low,
    }
}
