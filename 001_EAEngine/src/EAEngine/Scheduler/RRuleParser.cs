using System;
using System.Collections.Generic;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Reads an RRULE into a ScheduleRecurrenceExt: FREQ, DTSTART, UNTIL, COUNT and INTERVAL as
    /// BribeTro's parser reads them, plus BYDAY (SU..SA) into WeekDays and BYMONTHDAY into
    /// MonthDays, the parts ToRRuleString writes. Unknown day names and unparsable numbers are
    /// skipped.
    /// </summary>
    public class RRuleParser
    {
        private static readonly Dictionary<string, DayOfWeek> Days = new Dictionary<string, DayOfWeek>
        {
            { "SU", DayOfWeek.Sunday }, { "MO", DayOfWeek.Monday }, { "TU", DayOfWeek.Tuesday }, { "WE", DayOfWeek.Wednesday },
            { "TH", DayOfWeek.Thursday }, { "FR", DayOfWeek.Friday }, { "SA", DayOfWeek.Saturday }
        };

        public ScheduleRecurrenceExt ParseRRule(string rrule)
        {
            var recurrence = new ScheduleRecurrenceExt(new BribeTro.Utils.RRuleParser().ParseRRule(rrule));
            foreach (var part in rrule.Split(';'))
            {
                var keyValue = part.Split('=');
                if (keyValue.Length < 2)
                {
                    continue;
                }
                switch (keyValue[0])
                {
                    case "BYDAY":
                        foreach (var day in keyValue[1].Split(','))
                        {
                            if (Days.TryGetValue(day.Trim(), out var weekDay) && !recurrence.WeekDays.Contains(weekDay))
                            {
                                recurrence.WeekDays.Add(weekDay);
                            }
                        }
                        break;
                    case "BYMONTHDAY":
                        foreach (var day in keyValue[1].Split(','))
                        {
                            if (sbyte.TryParse(day.Trim(), out var monthDay) && !recurrence.MonthDays.Contains(monthDay))
                            {
                                recurrence.MonthDays.Add(monthDay);
                            }
                        }
                        break;
                }
            }
            return recurrence;
        }
    }
}
