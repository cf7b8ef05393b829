/*
 * Job state bit flags, one bit per value, combinable; Unknown is zero.
 */
using System;

namespace NebulaCommunication.Contract
{
    [Flags]
    public enum JobStatus
    {
        Unknown = 0,
        Created = 1,
        Sent = 2,
        Received = 4,
        Started = 8,
        TimedOut = 16,
        Completed = 32,
        Expired = 64,
        Failed = 128
    }
}
