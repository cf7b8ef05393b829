/*
 * Contract for a service that switches protection on and off, returning nothing.
 */
namespace BribeTro
{
    public interface IProtectService 
    {
        void EnableProtection();

        void DisableProtection();
    }
}
