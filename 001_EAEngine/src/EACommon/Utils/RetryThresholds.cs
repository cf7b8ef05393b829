namespace EACommon.Utils
{
    /// <summary>
    /// Enum to hold the different retry threshold values
    /// </summary>
    public enum RetryThresholds
    {
        /// <summary>
        /// The order matters to Next(), which steps through these values in declaration order.
        /// </summary>
        Zero = 0,
        First = 10,
        Second = 30,
        Third = 60,
        Fourth = 120,
        Fifth = 240,
        Sixth = -1
    }
}
