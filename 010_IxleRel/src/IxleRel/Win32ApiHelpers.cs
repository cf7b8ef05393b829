/*
 * Holds an internal stop hook and the service failure-action types. SC_ACTION pairs an action with
 * a delay, each field marshalled as a 4-byte unsigned value like the native structure.
 */
using System;
using System.Runtime.InteropServices;

namespace IxleRel
{
    interface ISupportInternalStop // Hack used to facilitate convenient failure testing
    { 
        void InternalOnlyStop();
    }
    enum SC_ACTION_TYPE : uint
    {
        SC_ACTION_NONE = 0,
        SC_ACTION_RESTART = 1,
        SC_ACTION_REBOOT = 2,
        SC_ACTION_RUN_COMMAND = 3,
    }

    struct SC_ACTION
    {
        [MarshalAs(UnmanagedType.U4)]
        public SC_ACTION_TYPE Type;

        [MarshalAs(UnmanagedType.U4)]
        public UInt32 Delay;
    }
}
