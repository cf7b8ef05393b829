using System;

namespace BribeTro.PubSubEvents
{
    /// <summary>
    /// UId identifies the subscriber; the handler takes two strings, matching
    /// ISimpleEvent.Subscribe.
    /// </summary>
    public interface IEventSubscriber
    {
        /// <summary>
        /// The unique id of this event subscriber
        /// </summary>
        string UId { get; }

        /// <summary>
        /// Get the handler
        /// </summary>
        Action<string, string> Handler { get; }

        /// <summary>
        /// Execute the handler with the given payload.
        /// </summary>
        /// <param name="payload">The payload created by the event.</param>
        void Execute(string payload);
    }
}
