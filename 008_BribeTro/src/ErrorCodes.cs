/*
 * Negative numeric codes that tell apart a general error, a busy state and a retry request.
 */
namespace BribeTro
{
    public enum ErrorCodes
    {
        Error = -1,
        Busy = -2,
		Retry = -3
    }
}
