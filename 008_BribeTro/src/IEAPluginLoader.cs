/*
 * Factory contract whose single method returns an IEAPlugin instance to use.
 */
namespace BribeTro
{
    public interface IEAPluginLoader
    {
        IEAPlugin GetInstance();
    }
}
