/*
 * Creates a new MachineImpl on every call, passing it the engine and network API it is given.
 */
using BribeTro;

namespace EAEngine.Factory
{
    class MachineImplementationFactory : IMachineImplementationFactory
    {
        public IMachine CreateInstance(IEAEngineInternal engine, INetApi netApi)
        {
            return new MachineImpl(engine, netApi);
        }    
    }
}
