/*
 * Requests a service restart, with an overload that also passes a request message.
 */
namespace BribeTro
{
    public interface IEARestart
    {
        void RestartService();
        void RestartService(string requestMessage);
    }
}
