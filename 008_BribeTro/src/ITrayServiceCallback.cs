using System.ServiceModel;

namespace BribeTro
{
    public interface ITrayServiceCallback
    {
        /// <summary>
        /// One-way, so the service does not wait for the client and no failure comes back to the
        /// caller.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Toaster(string jsonRequest);

        /// <summary>
        /// One-way notification with no payload; the sender gets no confirmation that the client
        /// handled it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void RebootPostponed();

        /// <summary>
        /// A bottom-up event (think UI --> EA or Plugin --> EA)
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="payload"></param>
        [OperationContract(IsOneWay = true)]
        void NotifyClient(string eventId, string payload);
    }
}
