/*
 * Button layouts take values 0 to 6; choose one, since for example OKCancel|AbortRetryIgnore
 * equals YesNoCancel.
 */
using System;

namespace EAEngine.Native.User32
{
    [Flags]
    public enum MessageBoxButtons
    {
        OK = 0x00000000,
        OKCancel = 0x00000001,
        AbortRetryIgnore = 0x00000002,
        YesNoCancel = 0x00000003,
        YesNo = 0x00000004,
        RetryCancel = 0x00000005,
        CancelRetryContinue = 0x00000006
    }
}
