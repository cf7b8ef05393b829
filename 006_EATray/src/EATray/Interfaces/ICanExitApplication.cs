/*
 * Lets a caller exit the tray application or stop the service.
 */
namespace EATray.Interfaces
{
    public interface ICanExitApplication
    {
        void ExitApplication();

        void StopService();
    }
}
