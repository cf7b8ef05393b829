/*
 * Recurrence rule for a schedule: a frequency, an optional interval, a start time, and an optional
 * end or count, with two text forms.
 */
namespace BribeTro
{
    using System;

    [Serializable]
    public class ScheduleRecurrence : MarshalByRefObject
    {
        public ScheduleRecurrence() : this(DateTime.Now)
        {
        }

        /// <summary>
        /// A null start falls back to the local current time, the same as the parameterless
        /// constructor.
        /// </summary>
        public ScheduleRecurrence(DateTime? defaultStart)
        {
            Start = defaultStart ?? DateTime.Now;
        }

        public int? Count { get; set; }
        public DateTime? End { get; set; }
        public ScheduleFrequency Frequency { get; set; }
        public int? Interval { get; set; }
        public DateTime Start { get; set; }

        public override string ToString()
        {
            // Null parts print as empty text between the ".." separators.
            return string.Format("{0}..{1}..{2}..{3}..{4}", Enum.GetName(typeof(ScheduleFrequency), Frequency),
                Start, Count, End, Interval);
        }

        public string ToRRuleString()
        {
            // Only frequency, interval and start are emitted, so Count and End are dropped. A null
            // Interval gives an empty "INTERVAL=" value. Start is local time with no zone suffix.
            return $"FREQ={Frequency};INTERVAL={Interval};DTSTART={Start.ToString("yyyyMMddTHHmmss")}";
        }
    }
}
