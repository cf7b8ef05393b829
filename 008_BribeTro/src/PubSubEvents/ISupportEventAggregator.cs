/*
 * Contract for objects that expose an IEventAggregator for publish/subscribe events.
 */
namespace BribeTro.PubSubEvents
{
    public interface ISupportEventAggregator
    {
        IEventAggregator EventAggregator { get; }
    }
}
