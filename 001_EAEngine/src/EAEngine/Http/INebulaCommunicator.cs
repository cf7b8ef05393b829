/*
 * Lifecycle of a communicator: start with the network state, then pause, resume, stop or flush;
 * Status reports the current state.
 */
namespace EAEngine.Http
{
    public interface INebulaCommunicator
    {
        CommunicatorStatus Status { get; }
        void Start(bool networkAvailable);
        void Stop();
        void Pause();
        void Resume();
        bool Flush();
    }
}
