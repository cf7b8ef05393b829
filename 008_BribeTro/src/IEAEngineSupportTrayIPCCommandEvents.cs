/*
 * Lets the engine fire a command-cancelled event, with details carried in a payload.
 */
using BribeTro.Payloads;

namespace BribeTro
{
    public interface IEAEngineSupportTrayIPCCommandEvents
    {
        void FireCommandCancelled(CancelledCommandPayload cancelledInformation);
    }
}
