/*
 * Lifecycle states of the info sender, from None=0 to Error=7.
 */
namespace EAEngine.InfoSenders
{
    public enum InfoSenderStatus
    {
        None,
        Initializing,
        Starting,
        Running,
        Stopping,
        Sending,
        Stopped,
        Error
    }
}
