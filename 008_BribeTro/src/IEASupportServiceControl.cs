/*
 * Starts or stops the service on behalf of a user given by name.
 */
namespace BribeTro
{
    public interface IEASupportServiceControl
    {
        void UserStopService(string userName);
        void UserStartService(string userName);
    }
}
