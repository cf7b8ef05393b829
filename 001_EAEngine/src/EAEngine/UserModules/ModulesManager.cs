using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using BribeTro;
using EAEngine.Rpc;

namespace EAEngine.UserModules
{
    /***
     * Manager of all loaded modules
     */
    internal class ModulesManager : MarshalByRefObject, IModulesManager, ISubscribeToResults, IFilterCommands
    {
        // LOGGER FOR CLASS
        static readonly ILog _log = LogManager.GetLogger("ModulesManager");

        /***
         * Dictionary that holds all loaded modules. Key is the full type name of the module and the Value is the instance of module
         */
        public Dictionary<string, IEAModule> Modules
        {
            get;
        }

        // Instance of engine
        public IEAEngineInternal Engine
        {
            get;
            protected set; 
        }
        /// <summary>
        /// Subscription list.
        /// </summary>
        public IEnumerable<ResultType> Subscriptions
        {
            get
            {
                var subscriptions = new List<ResultType>();
                foreach (var module in Modules.Values)
                {
                    if (module.Subscriptions.Any())
                        subscriptions.AddRange(module.Subscriptions);
                }
                return subscriptions.Distinct();
            }
        }

        public ModulesManager(IEAEngineInternal engine)
        {
            Engine = engine;
            Modules = new Dictionary<string, IEAModule>();
        }


        /// <summary>
        /// Used to obtain a lifetime service object to control the lifetime policy for this instance. 
        /// </summary>
        /// <returns>null, to cause the MarshalByRefObject to be resident for lifetime of EAEngine. </returns>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;    //MBR for ModulesManager.
        }

        /***
         * Load and initialise module
         * @param {module} Instance of module
         */
        public void LoadModule(IEAModule module)
        {
            try
            {
                module.Initialize(Engine);
                Modules.Add(module.GetType().FullName, module);
            }
            catch (Exception e)
            {
                _log.Info("LoadModule error", e);
            }
            
        }

        /// <summary>
        /// Unload a module
        /// </summary>
        /// <param name="type">Full name of the module</param>
        public void UnloadModule(string type)
        {
            if (Modules.ContainsKey(type))
            {
                Modules[type].Close();
                Modules.Remove(type);
            }
        }

        /***
         * Update the policy of all modules
         * @param {policy} New instance of Policy
         */
        public void UpdatePolicy(ServicePolicy policy)
        {
            foreach (var module in Modules.Values)
            {
                module.Policy = policy;
            }
        }

        /***
         * Notify all modules of session change
         * @param {sessionId} SessionId
         */
        public void SessionChanged(int sessionId)
        {
            foreach (var module in Modules.Values)
            {
                module.SessionChanged(sessionId);
            }
        }

        /// <summary>
        ///  Invoked to handle results using results, the ResultType and the result json data.
        /// </summary>
        /// <param name="commandContext"></param>
        /// <param name="resultType"></param>
        /// <param name="jsonData"></param>
        public void HandleResult(CommandContext commandContext, ResultType resultType, string jsonData)
        {
            foreach (var module in Modules.Values)
            {
                if (!module.IsCommandSupported(commandContext)) continue;
                try
                {
                    module.HandleResult(commandContext, resultType, jsonData);
                }
                catch (Exception e)
                {
                    _log.Error($"Module {module.Name} had an exception in its handle result", e);
                }
            }
        }

        /// <summary>
        /// Invoked to inquire if modules support the command.
        /// </summary>
        /// <param name="command">The command to check.</param>
        /// <returns>True if a module supports the command, otherwise false.</returns>
        public bool IsCommandSupported( CommandContext command )
        {
            return Modules.Values.Any(m => m.IsCommandSupported(command));
        }

        /// <summary>
        /// Invoked to inquire if modules exclude the command.
        /// </summary>
        /// <param name="command">The command to check.</param>
        /// <returns>True if a module excludes the command, otherwise false.</returns>
        public bool IsCommandExcluded( CommandContext command )
        {
            return Modules.Values.Any(m => m.IsCommandExcluded(command));
        }

    }
}
