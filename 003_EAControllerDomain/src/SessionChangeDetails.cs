using System;
using System.ServiceProcess;

namespace EAControllerDomain
{
    /// <summary>
    /// Contains windows user session event details.
    /// </summary>
    [Serializable]
    public class SessionChangeDetails : MarshalByRefObject
    {
        /// <summary>
        /// Reflects the reason for the session change.
        /// </summary>
        public SessionChangeReason Reason { get; set; }

        /// <summary>
        /// Identifies the user session
        /// </summary>
        public int SessionId { get; set; }
    }
}
