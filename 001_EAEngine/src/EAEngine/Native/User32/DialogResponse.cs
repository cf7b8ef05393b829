namespace EAEngine.Native.User32
{
    /// <summary>
    /// The button a message box was closed with (the MessageBox return codes of winuser.h).
    /// </summary>
    public enum DialogResponse
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Abort = 3,
        Retry = 4,
        Ignore = 5,
        Yes = 6,
        No = 7,
        TryAgain = 10,
        Continue = 11,
        Timeout = 32000
    }
}
