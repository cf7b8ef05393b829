/*
 * Publish/subscribe hub: GetEvent creates one event per id on first use, each event keeps its
 * subscribers by uid, and Publish calls their handlers synchronously on the caller's thread. The
 * types derive from MarshalByRefObject and give no lease, so they can be reached across
 * application domains without expiring. EventAggregatorFactory hands every caller the same
 * aggregator.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using log4net;

namespace BribeTro.PubSubEvents
{
    /// <summary>
    /// The engine's publish/subscribe hub: events by id, each with its subscribers by id.
    /// </summary>
    internal class EventAggregator : MarshalByRefObject, IEventAggregator
    {
        /// <summary>
        /// GetOrAdd returns the stored event for an id, so concurrent callers asking for the same
        /// id end up with one instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, SimpleEvent> events = new ConcurrentDictionary<string, SimpleEvent>();

        /// <summary>
        /// Returning null gives the remoted object an unlimited lifetime, so its proxies keep
        /// working for as long as the object exists.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public ISimpleEvent GetEvent(string eventId)
        {
            return events.GetOrAdd(eventId, id => new SimpleEvent(id, this));
        }

        /// <summary>
        /// Only subscribers are removed; the events stay in the dictionary and keep their frozen
        /// state.
        /// </summary>
        public void RevokeAllSubscriptions()
        {
            foreach (var simpleEvent in events.Values)
            {
                simpleEvent.UnsubscribeAll();
            }
        }

        public IEventSubscriber CreateEventSubscriber(string id, Action<string, string> handler)
        {
            return new EventSubscriber(id, handler);
        }
    }

    /// <summary>
    /// One event: Publish with no uid reaches every subscriber, with a uid only that one. While
    /// frozen, publishing reaches nobody.
    /// </summary>
    internal class SimpleEvent : MarshalByRefObject, ISimpleEvent
    {
        private static readonly ILog log = LogManager.GetLogger("EventAggregator");
        private readonly ConcurrentDictionary<string, IEventSubscriber> subscribers = new ConcurrentDictionary<string, IEventSubscriber>();
        private readonly IEventAggregator aggregator;
        private volatile bool frozen;

        public SimpleEvent(string eventId, IEventAggregator aggregator)
        {
            EventId = eventId;
            this.aggregator = aggregator;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string EventId { get; }

        public bool Subscribe(string uid, Action<string, string> handler)
        {
            // The indexer replaces an existing subscriber with the same uid, so this always
            // returns true.
            subscribers[uid] = aggregator.CreateEventSubscriber(uid, handler);
            return true;
        }

        public bool Unsubscribe(string id)
        {
            return subscribers.TryRemove(id, out _);
        }

        public PublishEventResult Publish(string uid, string payload)
        {
            var result = new PublishEventResult { EventId = EventId, UId = uid, Payload = payload };
            // Frozen gives no targets; a null uid gives all current subscribers; a uid gives that
            // one subscriber, or null when it is not subscribed.
            var targets = frozen ? new IEventSubscriber[0]
                : uid == null ? subscribers.Values.ToArray()
                : subscribers.TryGetValue(uid, out var one) ? new[] { one } : null;
            // TargetNotFound is only reported for a uid that isn't subscribed, and then no handler
            // runs.
            if (targets == null)
            {
                result.Result = PublishEventResultEnum.TargetNotFound;
                return result;
            }
            // Zero targets report NoTargets; otherwise Success is reported even if a handler then
            // throws.
            result.Result = targets.Length == 0 ? PublishEventResultEnum.NoTargets : PublishEventResultEnum.Success;
            foreach (var subscriber in targets)
            {
                try
                {
                    subscriber.Execute(payload);
                }
                catch (Exception ex)
                {
                    // A failing handler is logged at info level and the remaining subscribers are
                    // still called.
                    log.Info($"Subscriber {subscriber.UId} of {EventId} failed", ex);
                }
            }
            return result;
        }

        public void UnsubscribeAll()
        {
            subscribers.Clear();
        }

        public void Freeze()
        {
            // The flag is volatile, so a Publish on another thread sees the change; subscriptions
            // are kept while frozen.
            frozen = true;
        }

        public void Unfreeze()
        {
            frozen = false;
        }
    }

    /// <summary>
    /// A subscriber's handler gets the event id and the payload.
    /// </summary>
    internal class EventSubscriber : MarshalByRefObject, IEventSubscriber
    {
        public EventSubscriber(string uid, Action<string, string> handler)
        {
            UId = uid;
            Handler = handler;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string UId { get; }

        public Action<string, string> Handler { get; }

        public void Execute(string payload)
        {
            // The handler receives the subscriber's uid, not the event id, with the payload; a
            // null handler makes this do nothing.
            Handler?.Invoke(UId, payload);
        }
    }

    /// <summary>
    /// Every caller of Create gets the same aggregator, so publishers and subscribers meet.
    /// </summary>
    internal class EventAggregatorFactory : IEventAggregatorFactory
    {
        /// <summary>
        /// Lazy's default thread-safe mode builds only one aggregator even when Create is called
        /// concurrently.
        /// </summary>
        private readonly Lazy<EventAggregator> aggregator = new Lazy<EventAggregator>(() => new EventAggregator());

        public IEventAggregator Create()
        {
            return aggregator.Value;
        }
    }
}
