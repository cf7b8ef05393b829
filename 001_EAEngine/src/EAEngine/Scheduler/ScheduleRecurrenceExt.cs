/*
 * Extends a schedule recurrence with chosen weekdays and month days, then works out the first
 * matching dates and renders the rule as an iCalendar RRULE-style string. GetScheduleStartDates is
 * lazy and yields one date per selected weekday or month day for WEEKLY and MONTHLY. For other
 * frequencies, or an empty selection, it yields only Start. ToRRuleString reads the same
 * Frequency, Interval, Start, Count, End and selection lists, so both methods describe the same
 * recurrence.
 */
using BribeTro;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EAEngine.Scheduler
{
    public class ScheduleRecurrenceExt : ScheduleRecurrence
    {
        /// <summary>
        /// Read only when Frequency is WEEKLY; MonthDays is read only when it is MONTHLY.
        /// </summary>
        public List<DayOfWeek> WeekDays = new List<DayOfWeek>();
        public List<sbyte> MonthDays = new List<sbyte>();

        public ScheduleRecurrenceExt() : base()
        {

        }
        public ScheduleRecurrenceExt(DateTime? defaultStart) : base(defaultStart)
        {

        }
        /// <summary>
        /// Copies just these five properties, so WeekDays and MonthDays start empty.
        /// </summary>
        public ScheduleRecurrenceExt(ScheduleRecurrence sr)
        {
            Start = sr.Start;
            End = sr.End;
            Frequency = sr.Frequency;
            Count = sr.Count;
            Interval = sr.Interval;
        }
        public IEnumerable<DateTime> GetScheduleStartDates()
        {
            switch (Frequency)
            {
                case ScheduleFrequency.WEEKLY:
                    if (WeekDays.Count > 0)
                    {
                        foreach (DayOfWeek wd in WeekDays)
                        {
                            // Adding 7 keeps the value non-negative before the modulo: Start on
                            // Friday (5) with Monday (1) gives (1-5+7)%7 = 3 days ahead, and the
                            // same weekday gives 0.
                            int addDays = ((int)wd - (int)Start.DayOfWeek + 7) % 7;
                            yield return Start.AddDays(addDays);
                        }
                    }
                    else
                        yield return Start;
                    break;
                case ScheduleFrequency.MONTHLY:
                    if (MonthDays.Count>0)
                    {
                        foreach(sbyte md in MonthDays)
                        {
                            // Start already falls on this month day, so it is yielded unchanged,
                            // time of day included.
                            if (Start.Day == md && DateTime.DaysInMonth(Start.Year, Start.Month) >= md)
                            {
                                yield return Start;
                                continue;
                            }
                            var daysInMonth = DateTime.DaysInMonth(Start.Year, Start.Month);
                            // A later day in the same month is reached by a plain day offset, for
                            // example Jan 10 with md 20 adds 10 days.
                            if (daysInMonth >= md && Start.Day <= md)
                            {
                                yield return Start.AddDays(md - Start.Day);
                                continue;
                            }
                            // Otherwise it steps month by month, counting in iCount, until a month
                            // has at least md days, giving up the search at year 3000.
                            int iYear = Start.Year, iMonth = Start.Month, iCount = 0;
                            while (iYear < 3000)
                            {
                                if (iMonth < 12)
                                    iMonth++;
                                else // new year
                                {
                                    iMonth = 1;
                                    iYear++;
                                }
                                iCount++;
                                if (md <= DateTime.DaysInMonth(iYear, iMonth))
                                    break;
                            }
                            // It rewinds to day 1 first so AddMonths never clamps the day.
                            // Example: Start Jan 31 with md 30 skips February, so iCount is 2 and
                            // the result is Mar 30.
                            yield return Start.AddDays(1 - Start.Day).AddMonths(iCount).AddDays(md - 1);
                        }
                    }
                    else
                        yield return Start;
                    break;
                default:
                    yield return Start;
                    break;
            }
        }
        public string ToRRuleString()
        {
            // COUNT and UNTIL are appended only when set, and UNTIL uses the same compact
            // yyyyMMddTHHmmss form as DTSTART.
            string countRule = (Count.HasValue ? string.Format(";COUNT={0}", Count.Value) : string.Empty);
            string dateRule = (this.End.HasValue ? ";UNTIL=" + this.End.Value.ToString("yyyyMMddTHHmmss") : string.Empty);
            string specificRule = string.Empty;
            switch (Frequency)
            {
                case ScheduleFrequency.WEEKLY:
                    // Weekdays become two-letter codes joined by commas, and an empty list still
                    // emits the BYDAY key with no values.
                    specificRule = ";BYDAY=" + string.Join(",", WeekDays.Select(d
                        =>
                    {
                        switch (d)
                        {
                            case DayOfWeek.Sunday:
                                return "SU";
                            case DayOfWeek.Monday:
                                return "MO";
                            case DayOfWeek.Tuesday:
                                return "TU";
                            case DayOfWeek.Wednesday:
                                return "WE";
                            case DayOfWeek.Thursday:
                                return "TH";
                            case DayOfWeek.Friday:
                                return "FR";
                            case DayOfWeek.Saturday:
                                return "SA";
                            default:
                                return string.Empty;

                        }
                    }
                    ));
                    break;
                case ScheduleFrequency.MONTHLY:
                    specificRule = ";BYMONTHDAY=" + string.Join(",", MonthDays);
                    break;
            }
            // Parts come in fixed order: FREQ, INTERVAL and DTSTART, then COUNT, UNTIL and the
            // BYDAY or BYMONTHDAY part.
            return string.Format("FREQ={0};INTERVAL={1};DTSTART={2}{3}{4}{5}", Frequency, Interval, Start.ToString("yyyyMMddTHHmmss"), countRule, dateRule, specificRule);
        }
    }
}
