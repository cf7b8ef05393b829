using System.ServiceModel;

namespace BribeTro
{
    /// <summary>
    /// Sessions are required so callbacks reach the same client; SubscribeToEvents must be the
    /// first call on a session and UnsubscribeFromEvents ends it.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ITrayServiceCallback), SessionMode = SessionMode.Required)]
    public interface ITrayService
    {
        /// <summary>
        /// A top-down command (think EA --> UI or EA --> Plugin)
        /// </summary>
        /// <param name="jsonRequest"></param>
        [OperationContract(IsInitiating = false, IsTerminating = false)]
        void IssueCommand(string jsonRequest);

        /// <summary>
        /// Start subscription events
        /// </summary>
        /// <param name="licenseKey">License key</param>
        /// <param name="pid">The subscribers PID</param>
        /// <param name="eventSubscriptions">The list of subscribed events</param>
        /// <returns></returns>
        [OperationContract(IsOneWay = false, IsInitiating = true, IsTerminating = false)]
        bool SubscribeToEvents(string licenseKey, int pid, string eventSubscriptions);

        /// <summary>
        /// End subscription events
        /// </summary>
        /// <param name="licenseKey">License key</param>
        /// <param name="pid">The subscribers PID</param>
        /// <param name="eventSubscriptions">The list of subscribed events</param>
        /// <returns></returns>
        [OperationContract(IsOneWay = false, IsInitiating = false, IsTerminating = true)]
        bool UnsubscribeFromEvents(string licenseKey, int pid, string eventSubscriptions);
    }
}
