/*
 * Factory contract whose Create method returns an IEventAggregator instance.
 */
namespace BribeTro.PubSubEvents
{
    public interface IEventAggregatorFactory
    {
        IEventAggregator Create();
    }
}
