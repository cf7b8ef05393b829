/*
 * Fires a service control status change using a ServiceControlStatusEnum value.
 */
namespace BribeTro
{
    public interface IEASupportServiceControlStatusUpdates
    {
        void FireServiceControlStatusUpdate(ServiceControlStatusEnum status);
    }
}
