/*
 * Remotable reboot-postpone request, with a copy constructor that takes an independent snapshot of
 * an earlier request.
 */
using System;
using Newtonsoft.Json;

namespace BribeTro
{
    public class RebootPostponeCommand : MarshalByRefObject
    {
        public RebootPostponeCommand()
        {
        }

        /// <summary>
        /// A null previous leaves every property at its default. Strings go through string.Copy to
        /// get new instances. The interval array is cloned, so later edits to either command's
        /// array do not show in the other, and a null array stays null.
        /// </summary>
        public RebootPostponeCommand(RebootPostponeCommand previous)
        {
            if (previous != null)
            {
                AllowPostponeReboot = previous.AllowPostponeReboot;

                CommandId = previous.CommandId;

                NotifyAllUsers = previous.NotifyAllUsers;

                RemindMe = previous.RemindMe;

                TimeUntilRestart = previous.TimeUntilRestart;

                Product = previous.Product != null ? string.Copy(previous.Product) : null;

                Message = previous.Message != null ? string.Copy(previous.Message) : null;

                InitiatingUuId = previous.InitiatingUuId != null ? string.Copy(previous.InitiatingUuId) : null;

                InitiatingScheduleId = previous.InitiatingScheduleId != null ? string.Copy(previous.InitiatingScheduleId) : null;

                // Deep copy value types
                RemindMeIntervals = (int[])previous.RemindMeIntervals?.Clone();
            }
        }

        /// <summary>
        /// A null lease keeps the remoted command alive for as long as its hosting domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        [JsonProperty("command_id")]
        public Guid CommandId { get; set; }

        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("allow_postpone_reboot")]
        public bool AllowPostponeReboot { get; set; }

        [JsonProperty("remind_me")]
        public bool RemindMe { get; set; }

        /// <summary>
        /// Null when the key is missing from JSON. The copy constructor keeps it null rather than
        /// producing an empty array.
        /// </summary>
        [JsonProperty("remind_me_intervals")]
        public int[] RemindMeIntervals { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("time_until_restart")]
        public int TimeUntilRestart { get; set; }

        [JsonProperty("notify_all_users")]
        public bool NotifyAllUsers { get; set; }

        [JsonProperty(PropertyName = "initiating_uuid")]
        public string InitiatingUuId { get; set; }

        [JsonProperty(PropertyName = "initiating_schedule_id")]
        public string InitiatingScheduleId { get; set; }

        [JsonProperty(PropertyName = "reboot_reasons")]
        public RebootReasons RebootReasons { get; set; }
    }
}
