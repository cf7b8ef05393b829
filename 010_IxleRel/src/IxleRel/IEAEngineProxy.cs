/*
 * Combines the engine controller and handler interfaces with engine loading, which reports a
 * missing assembly through an out flag, and unloading.
 */
using EAControllerDomain;

namespace IxleRel
{
    public interface IEAEngineProxy
        : IEAEngineControllerV8, IEAEngineHandlesResume, IEAEngineHandlesSessionChangesV2, IEAEngineHandlesSessionChanges
    {
        void LoadEngine(out bool engineAssemblyNotFound);
        void UnloadEngine();
    }
}
