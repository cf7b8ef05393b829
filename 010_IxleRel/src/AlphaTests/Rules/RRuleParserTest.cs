/*
 * Feeds rrule strings to RRuleParser. A rule with every part set must parse, print back and parse
 * again to the same frequency, start and interval. A rule of bad parts falls back to the start
 * passed in, and a bad date or a blank rule throws.
 */
using System;
using BribeTro;
using BribeTro.Utils;
using NUnit.Framework;

namespace AlphaTests.Rules
{
    /// <summary>
    /// The scheduler turns the server's rrule strings into triggers through these rules.
    /// </summary>
    [TestFixture]
    public class RRuleParserTest
    {
        [Test]
        public void ParsesEveryPartAndPrintsTheSameRule()
        {
            // DTSTART and UNTIL use the compact yyyyMMddTHHmmss form, so 20250101T100000 is 1
            // January 2025 at 10:00.
            var rule = "FREQ=WEEKLY;DTSTART=20250101T100000;UNTIL=20250301T100000;COUNT=5;INTERVAL=2";
            var recurrence = new RRuleParser().ParseRRule(rule);

            Assert.That(recurrence.Frequency, Is.EqualTo(ScheduleFrequency.WEEKLY));
            Assert.That(recurrence.Start, Is.EqualTo(new DateTime(2025, 1, 1, 10, 0, 0)));
            Assert.That(recurrence.End, Is.EqualTo(new DateTime(2025, 3, 1, 10, 0, 0)));
            Assert.That(recurrence.Count, Is.EqualTo(5));
            Assert.That(recurrence.Interval, Is.EqualTo(2));
            var again = new RRuleParser().ParseRRule(recurrence.ToRRuleString());
            Assert.That(again.Frequency, Is.EqualTo(recurrence.Frequency));
            Assert.That(again.Start, Is.EqualTo(recurrence.Start));
            Assert.That(again.Interval, Is.EqualTo(recurrence.Interval));
        }

        [Test]
        public void SkipsUnknownAndBadPartsButRejectsBadDatesAndEmptyRules()
        {
            var start = new DateTime(2024, 6, 1);
            // COUNT=x and a bare INTERVAL leave Count and Interval null, and with no DTSTART the
            // start passed in is kept.
            var recurrence = new RRuleParser().ParseRRule("FREQ=NEVER;COUNT=x;freq=HOURLY;INTERVAL", ScheduleFrequency.DAILY, start);

            Assert.That(recurrence.Start, Is.EqualTo(start));
            Assert.That(recurrence.Count, Is.Null);
            Assert.That(recurrence.Interval, Is.Null);
            Assert.Throws<FormatException>(() => new RRuleParser().ParseRRule("FREQ=DAILY;DTSTART=yesterday"));
            // A rule of only white space counts as empty.
            Assert.Throws<ArgumentNullException>(() => new RRuleParser().ParseRRule(" "));
        }
    }
}
