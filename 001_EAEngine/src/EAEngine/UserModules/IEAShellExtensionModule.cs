/*
 * Sub-module that also reports a nullable context-menu setting, so it can return no setting at
 * all.
 */
namespace EAEngine.UserModules
{
    internal interface IEAShellExtensionModule : IEASubModule, IEAModule
    {
        bool? ShowWindowsContextMenu { get; }
    }
}
