/*
 * Contract for a plugin uninstall step that receives the engine instance.
 */
namespace BribeTro
{
    public interface IUninstallPlugin
    {
        void UninstallPlugin(IEAEngine engine);
    }
}
