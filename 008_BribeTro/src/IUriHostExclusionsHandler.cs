/*
 * Contract notified, with no arguments, when URI host exclusions change.
 */
namespace BribeTro
{
    public interface IUriHostExclusionsHandler
    {
        void UriHostExclusionsChanged();
    }
}
