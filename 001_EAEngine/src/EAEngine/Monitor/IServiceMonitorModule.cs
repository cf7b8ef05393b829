/*
 * A user module that also subscribes to results and filters commands, adding install, registration
 * and running checks plus EnableService.
 */
using EAEngine.UserModules;

namespace EAEngine.Monitor
{
    interface IServiceMonitorModule: IEAModule, BribeTro.ISubscribeToResults, IFilterCommands
    {
        bool EnableService();
        bool IsInstalled { get; }
        bool IsServiceRegistered { get; }
        bool IsServiceRunning { get; }
    }
}
