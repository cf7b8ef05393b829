using System;

namespace BribeTro.Utils
{
    /// <summary>
    /// Helpers for enum cycling and schedule frequency period lengths.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Returns next value for the enum defined value set from the
        /// value passed as a paremeter. When the passed value is the max
        /// value in the set, the minimum value will be returned.
        /// 
        /// The simplest way to describe the behaviour of this method if to
        /// describe it as a state machine: There are n states, where each state
        /// is defined by its value in the set of values in the enum definition. For an 
        /// input i the next value is always i + 1, when it is in the last state and there
        /// is no state i + 1, the 0 state is next.
        /// 
        /// Assumptions, each enum definition starts with 0 and increments the value by one for
        /// all the values in the enum.
        /// 
        /// For example. Given an enum Color { Red, Green, Blue } the next colors of each values are
        /// Red.Next() == Green
        /// Green.Next() == Blue
        /// Blue.Next() == Red
        /// </summary>
        public static T Next<T>(this T src) where T : struct
        {
            // The struct constraint also admits non-enum value types, so this is checked at run
            // time.
            if (!typeof(T).IsEnum) throw new ArgumentException("Argumnent " + typeof(T).FullName + " is not an Enum");

            // GetValues returns values in ascending numeric order, not declaration order.
            T[] Arr = (T[])Enum.GetValues(src.GetType());
            // IndexOf finds the first match, so with aliased values Next always moves on from the
            // first alias.
            int j = Array.IndexOf<T>(Arr, src) + 1;
            // Wraps to the first value, e.g. the last of three values returns index 0.
            return (Arr.Length == j) ? Arr[0] : Arr[j];            
        }

        /// <summary>
        /// Returns the number of minutes in one period of the given schedule frequency,
        /// or -1 for an unknown frequency. Monthly frequency is not supported.
        /// 
        /// For example: for a given schedule frequency minutely its equivalent passed to this
        /// method would return 1. For hourly ScheduleFrequency passed to this method would return
        /// 60, daily would return 1440
        /// </summary>
        public static int ScheduleFrequencyToMultiplier(this ScheduleFrequency frequency)
        {
            // Minutes per period: minutely 1, hourly 60, daily 60 * 24 = 1440, weekly 1440 * 7 =
            // 10080.
            switch(frequency)
            {
                case ScheduleFrequency.DAILY:
                    return ScheduleFrequency.HOURLY.ScheduleFrequencyToMultiplier() * 24;
                case ScheduleFrequency.MINUTELY:
                    return 1;
                case ScheduleFrequency.HOURLY:
                    return 60;
                case ScheduleFrequency.WEEKLY:
                    return ScheduleFrequency.DAILY.ScheduleFrequencyToMultiplier() * 7;
                case ScheduleFrequency.MONTHLY:
                    throw new NotSupportedException("Monthly multiplier is not supported");
                default:
                    // -1 marks an unknown frequency; callers that multiply by it get a negative
                    // span.
                    return -1;
            }
        }
    }
}
