/*
 * Sub-module that reports a nullable tray-icon setting, which may be left unset.
 */
namespace EAEngine.UserModules
{
    internal interface IEATrayModule : IEASubModule, IEAModule
    {
        bool? ShowTrayIcon { get; }
    }
}
