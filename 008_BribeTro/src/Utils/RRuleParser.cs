/*
 * Turns an iCalendar-style recurrence rule such as FREQ=DAILY;INTERVAL=2;COUNT=5 into a
 * ScheduleRecurrence. The rule is split on semicolons and each part on the equals sign. Only FREQ,
 * DTSTART, UNTIL, COUNT and INTERVAL are applied; other keys and malformed parts are skipped
 * silently.
 */
using System;
using System.Linq;
using System.Globalization;

namespace BribeTro.Utils
{
    public class RRuleParser
    {

        /// <summary>
        /// ParseExact tries each pattern in turn, so a value can carry a zzz or zz offset, a
        /// literal Z, or no suffix at all, which matches the last pattern.
        /// </summary>
        private static readonly string[] ISO_DATE_FORMATS = new[] { "yyyyMMddTHHmmsszzz", "yyyyMMddTHHmmsszz", "yyyyMMddTHHmmssZ", "yyyyMMddTHHmmss" };
        private const string FREQ = "FREQ";
        private const string DTSTART = "DTSTART";
        private const string UNTIL = "UNTIL";
        private const string COUNT = "COUNT";
        private const string INTERVAL = "INTERVAL";
        private const char KEY_VALUE_DELIMITER = '=';
        private const string KEY_VALUE_DELIMIETER_STRING = "=";
        private const char RULE_PART_DELIMITER = ';';

        public ScheduleRecurrence ParseRRule(string rrule, ScheduleFrequency defaultScheduleFrequency = ScheduleFrequency.DAILY, DateTime? defaultStart = null)
        {
            // Null, empty or whitespace-only input throws ArgumentNullException before any parsing
            // starts.
            if (string.IsNullOrWhiteSpace(rrule))
            {
                throw new ArgumentNullException();
            }

            var rruleKeyValuePairStrings = rrule.Split(RULE_PART_DELIMITER);
            // The recurrence is seeded with defaultStart, and a later DTSTART part overwrites its
            // Start.
            var scheduleRecurrence = new ScheduleRecurrence(defaultStart);
            foreach (var rruleKeyValuePairString in rruleKeyValuePairStrings)
            {
                if (rruleKeyValuePairString.Contains(KEY_VALUE_DELIMIETER_STRING))
                {
                    // Splits on every '=' but reads only the first two pieces; a part such as
                    // FREQ= with a blank value is ignored.
                    var ruleKeyValueParts = rruleKeyValuePairString.Split(KEY_VALUE_DELIMITER);
                    if (ruleKeyValueParts.Length >= 2 && !string.IsNullOrWhiteSpace(ruleKeyValueParts[1]))
                    {
                        switch (ruleKeyValueParts[0])
                        {
                            case FREQ:
                                var frequency = defaultScheduleFrequency;
                                // Enum.TryParse here is case-sensitive, so an unknown or
                                // differently cased name leaves Frequency as it already was.
                                if (!Enum.TryParse(ruleKeyValueParts[1], out frequency)) break;
                                scheduleRecurrence.Frequency = frequency;
                                break;
                            case DTSTART:
                                // Unlike the numeric keys, a badly formatted date throws
                                // FormatException here and aborts the whole parse.
                                scheduleRecurrence.Start = DateTime.ParseExact(ruleKeyValueParts[1],
                                    ISO_DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None);
                                break;
                            case UNTIL:
                                scheduleRecurrence.End = DateTime.ParseExact(ruleKeyValueParts[1],
                                    ISO_DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None);
                                break;
                            case COUNT:
                                int count;
                                // A non-numeric COUNT or INTERVAL is skipped, which leaves the
                                // earlier value in place.
                                if (!int.TryParse(ruleKeyValueParts[1], out count)) break;
                                scheduleRecurrence.Count = count;
                                break;
                            case INTERVAL:
                                int interval;
                                if (int.TryParse(ruleKeyValueParts[1], out interval))
                                {
                                    scheduleRecurrence.Interval = interval;
                                }
                                break;
                        }
                    }
                }
            }
            return scheduleRecurrence;
        }
    }
}
