using System;

namespace BribeTro.PubSubEvents
{
    /// <summary>
    /// Named event with subscriber list. Publish takes the publisher's uid and returns a
    /// PublishEventResult describing delivery. Freeze and Unfreeze toggle the frozen state;
    /// UnsubscribeAll removes every subscriber at once.
    /// </summary>
    public interface ISimpleEvent
    {
        /// <summary>
        /// Id of this event.
        /// </summary>
        string EventId { get; }

        /// <summary>
        /// Subscribe to the event.
        /// </summary>
        /// <param name="uid">The unique identifier of the subscriber.</param>
        /// <param name="handler">The EVENT handler.</param>
        bool Subscribe(string uid, Action<string, string> handler);

        /// <summary>
        /// Unsubscribe from the event.
        /// </summary>
        /// <param name="id">The id of the event.</param>
        bool Unsubscribe(string id);

        /// <summary>
        /// Publish a new payload for the given event instance.
        /// </summary>
        /// <param name="uid">The id of the subscriber who is publishing the event.</param>
        /// <param name="payload">The payload of the event..</param>
        /// <returns></returns>
        PublishEventResult Publish(string uid, string payload);

        /// <summary>
        /// Unsubscribe all event subscribers from this instance of Simple Event.
        /// </summary>
        void UnsubscribeAll();

        /// <summary>
        /// Freeze the event.
        /// </summary>
        void Freeze();

        /// <summary>
        /// Unfreeze the event.
        /// </summary>
        void Unfreeze();
    }
}
