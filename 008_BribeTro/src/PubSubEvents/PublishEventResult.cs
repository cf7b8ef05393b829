using System;

namespace BribeTro.PubSubEvents
{
    /// <summary>
    /// Return by publish calls with event id and results
    /// </summary>
    public class PublishEventResult : MarshalByRefObject
    {
        /// <summary>
        /// Returned across the remoting boundary by reference, so each property read is a remote
        /// call.
        /// </summary>
        public PublishEventResultEnum Result { get; set; }
        public string EventId { get; set; }
        public string UId { get; set; }
        public string Payload { get; set; }
    }
}
