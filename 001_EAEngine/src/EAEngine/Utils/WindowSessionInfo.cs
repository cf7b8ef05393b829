/*
 * Pairs a native WTS session info record with a user name string.
 */
namespace EAEngine.Utils
{
    internal struct WindowSessionInfo
    {
        internal global::EAEngine.Native.WindowSession.Native.WTS_SESSION_INFO SessionInfo;
        internal string UserName;
    }
}
