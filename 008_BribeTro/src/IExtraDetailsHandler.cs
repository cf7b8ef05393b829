/*
 * Callback with one parameterless method, ExtraDetailsChanged, for handlers registered with the
 * engine.
 */
namespace BribeTro
{
    public interface IExtraDetailsHandler
    {
        void ExtraDetailsChanged();
    }
}
