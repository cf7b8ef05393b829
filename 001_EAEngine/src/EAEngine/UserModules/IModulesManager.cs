/*
 * Holds the loaded modules and passes policy updates and session changes on to them.
 */
using BribeTro;
using System.Collections.Generic;

namespace EAEngine.UserModules
{
    internal interface IModulesManager : ISubscribeToResults, IFilterCommands
    {
        /// <summary>
        /// The property type is a mutable Dictionary keyed by string.
        /// </summary>
        Dictionary<string, IEAModule> Modules { get; }
        void LoadModule(IEAModule module);
        void UpdatePolicy(ServicePolicy policy);
        void SessionChanged(int sessionId);
    }
}
