/*
 * Pairs a module type, fixed at construction, with a settable domain and module instance.
 */
using System;

namespace EAEngine.UserModules
{
    class ModuleData
    {
        public ModuleData(Type moduleType)
        {
            ModuleType = moduleType;
        }

        /// <summary>
        /// Only the constructor assigns this.
        /// </summary>
        public Type ModuleType { get; private set; }
        public AppDomain Domain { get; set; }
        public IEAModule Module { get; set; }

    }
}
