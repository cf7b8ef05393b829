/*
 * Launch protection levels for a service, 0 to 3; each Description attribute gives a text name for
 * its value.
 */
using System.ComponentModel;

namespace EAEngine.Native.Advapi32
{
    enum SERVICE_LAUNCH_PROTECTED : uint
    {
        [Description("NONE")]
        NONE = 0,

        [Description("WINDOWS")]
        WINDOWS = 1,

        [Description("LIGHT")]
        LIGHT = 2,

        [Description("ANTIMALWARE_LIGHT")]
        ANTIMALWARE_LIGHT = 3,
    }
}
