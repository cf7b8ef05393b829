using System;
using BribeTro.Payloads;

namespace BribeTro.PubSubEvents
{
    /// <summary>
    /// Wraps the engine's event aggregator for string-keyed publish and subscribe using JSON
    /// payloads.
    /// </summary>
    public class EventAggregatorHelper
    {
        /// <summary>
        /// Constructor to use if we are not sure of IEAEngine's type
        /// </summary>
        public EventAggregatorHelper(IEAEngine engine)
        {
            // Engines without ISupportEventAggregator leave the helper invalid.
            var support = engine as ISupportEventAggregator;
            if (support != null)
            {
                _eventAggregator = support.EventAggregator;
            }
        }

        /// <summary>
        /// Check before other calls; every method dereferences the aggregator and throws if it is
        /// null.
        /// </summary>
        public bool IsValid => _eventAggregator != null;

        /// <summary>
        /// true is we are able to subscribe against the Id passed
        /// </summary>
        public bool SubscribeTo(string eventId, string uid, Action<string, string> handler)
        {
            // The uid identifies the subscription, so UnsubscribeFrom needs the same uid.
            return _eventAggregator.GetEvent(eventId).Subscribe(uid, handler);
        }

        /// <summary>
        /// true if uid was found and unsubscribed
        /// </summary>
        public bool UnsubscribeFrom(string eventId, string uid)
        {
            return _eventAggregator.GetEvent(eventId).Unsubscribe(uid);
        }

        /// <summary>
        /// Serializes the payload to Json format for json payload filter criteria and publish using serialized payload
        /// </summary>
        public PublishEventResult Publish<T>(string eventId, PayloadContainer<T> payload)
        {
            // A null uid publishes without a target subscriber.
            return _eventAggregator.GetEvent(eventId).Publish(null, payload.SerializeMe());
        }

        public PublishEventResult Publish<T>(string eventId, string uid, PayloadContainer<T> payload)
        {
            // The payload is serialized here, so subscribers receive JSON text and deserialize it
            // with PayloadContainer.
            return _eventAggregator.GetEvent(eventId).Publish(uid, payload.SerializeMe());
        }

        private IEventAggregator _eventAggregator;
    }
}
