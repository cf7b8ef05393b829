/*
 * The values rise from 0 to 240, but Sixth is -1, so sorting by value does not follow member
 * order.
 */
namespace EAEngine.Utils
{
    public enum RetryThresholds
    {
        Zero = 0,
        First = 10,
        Second = 30,
        Third = 60,
        Fourth = 120,
        Fifth = 240,
        Sixth = -1
    }
}
