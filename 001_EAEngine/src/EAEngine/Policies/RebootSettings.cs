/*
 * Reboot options read from JSON. Every value is nullable, so "not given" stays distinct from false
 * or zero. Merge folds a second set into this one, and HasValue reports whether anything was
 * given.
 */
using Newtonsoft.Json;

namespace EAEngine.Policies
{
    public class RebootSettings
    {
        public const int DefaultRebootDelay = 60;

        [JsonProperty("allow_postpone_reboot")]
        public bool? AllowPostponeReboot { get; set; }

        [JsonProperty("no_reboot")]
        public bool? NoReboot { get; set; }

        [JsonProperty("reboot_delay")]
        public int? RebootDelay { get; set; }

        [JsonProperty("reboot_delay_rrule")]
        public string RebootDelayRRule { get; set; }

        [JsonProperty("reboot_message")]
        public string RebootMessage { get; set; }

        /// <summary>
        /// Non-null values in newSettings overwrite, except NoReboot. NoReboot only changes from
        /// null or from false to true: current true with new false stays true, while current null
        /// with new false becomes false. newSettings must not be null.
        /// </summary>
        public void Merge(RebootSettings newSettings)
        {
            if (NoReboot == null && newSettings.NoReboot != null ||
                (NoReboot == false && newSettings.NoReboot == true))
            {
                NoReboot = newSettings.NoReboot;
            }

            if (newSettings.AllowPostponeReboot != null)
            {
                AllowPostponeReboot = newSettings.AllowPostponeReboot;
            }

            if (newSettings.RebootDelay != null)
            {
                RebootDelay = newSettings.RebootDelay;
            }

            if (newSettings.RebootDelayRRule != null)
            {
                RebootDelayRRule = newSettings.RebootDelayRRule;
            }

            if (newSettings.RebootMessage != null)
            {
                RebootMessage = newSettings.RebootMessage;
            }
        }

        public bool HasValue
        {
            get
            {
                // Empty strings count as not given here, yet Merge copies an empty string over an
                // existing value because it only checks for null.
                return this.NoReboot != null ||
                    this.AllowPostponeReboot != null ||
                    this.RebootDelay != null ||
                    !string.IsNullOrEmpty(RebootDelayRRule) ||
                    !string.IsNullOrEmpty(RebootMessage);
            }
        }
    }
}
