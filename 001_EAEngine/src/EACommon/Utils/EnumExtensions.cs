/*
 * Extension helpers for enums: stepping to the next declared value, and turning a schedule
 * frequency into a count of MINUTES units.
 */
using BribeTro;
using System;

namespace EACommon.Utils
{
    /// <summary>
    /// Extension methods for enumerations.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Get next value of this enum with the given value, or the given value if it is the last one
        /// </summary>
        public static T Next<T>(this T src) where T : struct
        {
            // Checked at run time because the struct constraint alone also allows non-enum types
            // such as int.
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException($"Argumnent {typeof(T).FullName} is not an Enum");
            }

            var enumArray = (T[])Enum.GetValues(src.GetType());
            // A value not found gives IndexOf -1, so future is 0 and the first value is returned;
            // the last value returns itself.
            var future = Array.IndexOf(enumArray, src) + 1;

            return (enumArray.Length == future) ? enumArray[future - 1] : enumArray[future];
        }

        public static int ScheduleFrequencyToMultiplier(this ScheduleFrequency frequency)
        {
            // Each case builds on a smaller one: HOURLY is 60, DAILY 60*24 = 1440, WEEKLY 1440*7 =
            // 10080; MONTHLY throws and any other value gives -1.
            switch (frequency)
            {
                case ScheduleFrequency.DAILY:
                    return (ScheduleFrequency.HOURLY.ScheduleFrequencyToMultiplier() * 24);
                case ScheduleFrequency.MINUTES:
                    return 1;
                case ScheduleFrequency.HOURLY:
                    return 60;
                case ScheduleFrequency.WEEKLY:
                    return (ScheduleFrequency.DAILY.ScheduleFrequencyToMultiplier() * 7);
                case ScheduleFrequency.MONTHLY:
                    throw new NotSupportedException("Monthly multiplier is not supported");
                default:
                    return -1;
            }
        }
    }
}
