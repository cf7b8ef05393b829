/*
 * Creates an IMachine from the engine's internal interface and a network API wrapper.
 */
using EAEngine.Native.Advapi32;
using EAEngine.Native.User32;
using BribeTro;

namespace EAEngine.Factory
{
    interface IMachineImplementationFactory
    {
        IMachine CreateInstance(IEAEngineInternal engine, INetApi netApi);
    }
}
