using System;

namespace BribeTro.PubSubEvents
{
    /// <summary>
    /// Looks up events by id, creates subscribers, and can revoke every subscription.
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Find an existing event.
        /// </summary>
        /// <param name="eventId">The identifier of the event to find.</param>
        /// <returns>The event instance.</returns>
        ISimpleEvent GetEvent(string eventId);

        /// <summary>
        /// Unsubscribe all matching subscribers for the UId claimed by the given subscriber
        /// </summary>
        void RevokeAllSubscriptions();

        /// <summary>
        /// Create a subscriber instance
        /// </summary>
        /// <param name="id"></param>
        /// <param name="handler"></param>
        /// <returns></returns>
        IEventSubscriber CreateEventSubscriber(string id, Action<string, string> handler);
    }
}
