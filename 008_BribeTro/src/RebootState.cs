/*
 * Reboot-pending flag exposed through static members, with every read and write taking the same
 * lock. Static fields belong to a single AppDomain, so each domain sees its own flag.
 */
namespace BribeTro
{
    public class RebootState
    {
        #region Properties

        protected static object s_lock = new object();
        protected static bool s_rebootPending = false;

        public static bool IsRebootPending
        {
            get
            {
                return InternalGetRebootPending();
            }
            set
            {
                InternalSetRebootPending(value);
            }
        }
        #endregion

        protected static bool InternalGetRebootPending()
        {
            lock (s_lock)
            {
                return s_rebootPending;
            }
        }

        protected static void InternalSetRebootPending(bool state)
        {
            lock (s_lock)
            {
                s_rebootPending = state;
            }
        }
    }
}
