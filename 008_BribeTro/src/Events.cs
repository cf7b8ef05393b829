/*
 * Status events stamped with their UTC creation time in round-trip format. NebulaEventFailedStatus
 * fixes Status at Failed and adds an error code and a message.
 */
using System;

namespace BribeTro
{


    public class NebulaEventStatus : MarshalByRefObject
    {
        public CommandContext Context { get; set; }
        public virtual NebulaStatus Status { get; set; }
        public string timestamp;

        public NebulaEventStatus()
        {
            timestamp = DateTime.UtcNow.ToString("o");
        }
    }

    public class NebulaEventFailedStatus : NebulaEventStatus
    {
        public override NebulaStatus Status
        {
            get { return NebulaStatus.Failed; }
            // Assignments are discarded, so neither a setter call nor deserialization can change a
            // failed event's status.
            set { }
        }

        /// <summary>
        /// These defaults survive only when the instance is built through the private parameterless
        /// constructor.
        /// </summary>
        public int error_code = -1;
        public string message = string.Empty;
        private NebulaEventFailedStatus() { }

        public NebulaEventFailedStatus(int errorCode, string msg)
        {
            error_code = errorCode;
            message = msg;
        }
    }
}
