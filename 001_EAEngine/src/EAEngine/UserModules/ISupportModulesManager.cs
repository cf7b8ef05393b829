/*
 * Marks a type that exposes an IModulesManager.
 */
namespace EAEngine.UserModules
{
    internal interface ISupportModulesManager
    {
        IModulesManager ModulesManager { get; }
    }
}
