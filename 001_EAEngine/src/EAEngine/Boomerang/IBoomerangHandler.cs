using NebulaCommunication.WebSocket;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EAEngine.Policies;
using BribeTro;

namespace EAEngine.Boomerang
{
    public interface IBoomerangHandler 
    {
        /// <summary>
        /// Routes the listed command names to the plugin; syncResponse is passed on per
        /// subscription.
        /// </summary>
        void Subscribe(string plugInName, IEnumerable<string> cmds, bool syncResponse);

        /// <summary>
        /// Remove a plugin's handling (during shutdown)
        /// </summary>
        /// <param name="name"></param>
        void Unsubscribe(string name);

        void UnsubscribeAll();

        void NebulaEvent(string eventName, CommandContext context);

        void NebulaPolicyRefreshEvent(string eventName, int errorCode, string errorMessage, string etag, PolicyType policyType);

        /// <summary>
        /// Connect to the bus, initiates the consumer thread to
        /// begin processing incoming requests.  Call after all
        /// plugins are registered with the system.
        /// </summary>
        Task<bool> Startup();

        /// <summary>
        /// cleanly shuts down the boomerang client, you can restart it using startup later
        /// if you wish
        /// </summary>
        /// <returns></returns>
        Task Shutdown();

        event EventHandler<SocketConnectionStateChangedEvent> OnConnectionStateChanged;

        /// <summary>
        /// Dispatches a command locally, as Boomerang would.
        /// </summary>
        void FireCommand(CommandContext context);

        /// <summary>
        /// Retrieve all of the plugins that wish to use the scheduler
        /// </summary>
        /// <returns>List of scheduleable plugins</returns>
        IEnumerable<IScheduleablePlugin> GetScheduleablePlugins();

        bool IsProxySet { get; set; }

        Uri Endpoint { get; }

        bool IsRunning { get; }

        void SetEngineSubscriptions();

        string SyncJson { get; }
    }
}
