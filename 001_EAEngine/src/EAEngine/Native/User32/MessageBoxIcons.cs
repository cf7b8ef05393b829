/*
 * Icon values 0x10 to 0x40 lie above the button range, so Question|YesNo gives 0x24.
 */
using System;

namespace EAEngine.Native.User32
{
    [Flags]
    public enum MessageBoxIcons
    {
        Error = 0x00000010,
        Question = 0x00000020,
        Warning = 0x00000030,
        Info = 0x00000040
    }
}
