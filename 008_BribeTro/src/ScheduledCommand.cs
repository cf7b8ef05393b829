/*
 * Remotable pairing of a command name and its data with the schedule id, etag and recurrence
 * attached to it.
 */
namespace BribeTro
{
    using System;

    [Serializable]
    public class ScheduledCommand : MarshalByRefObject
    {
        public ScheduledCommand()
        {
        }

        public string ScheduleId { get; set; }
        public string ScheduleEtag { get; set; }
        public ScheduleRecurrence Recurrence { get; set; }
        public string Command { get; set; }
        public string CommandData { get; set; }
    }
}
