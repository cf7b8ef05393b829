/*
 * Tracks reboot state in which reasons only accumulate and postponing, once disallowed, stays
 * disallowed.
 */
using BribeTro;

namespace EAEngine
{
    public class RebootStatus
    {
        private bool allowPostpone = true;

        public bool TimerRunning { get; set; }
        public int Seconds { get; set; }

        private RebootReasons reasons;
        public RebootReasons Reasons
        {
            get
            {
                return reasons;
            }

            set
            {
                // A value that shares any flag with the current reasons is skipped whole, even if
                // it also carries new flags.
                if (value != RebootReasons.NoReboot)
                {
                    if ((reasons & value) == RebootReasons.NoReboot)
                    {
                        reasons = reasons | value;
                    }
                }
            }
        }

        public bool AllowPostpone
        {
            get
            {
                return allowPostpone;
            }
            set
            {
                // Only a change from true to false takes effect, so assigning true never
                // re-enables postponing.
                if (allowPostpone == true && value == false)
                {
                    allowPostpone = false;
                }
            }
        }
        public bool CanReboot { get; set; } = true;
    }
}
