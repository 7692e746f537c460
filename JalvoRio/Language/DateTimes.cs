using System;

namespace Language
{
    /// <summary>
    /// Date texts.
    /// </summary>
    public static class DateTimes
    {
        private static readonly string[] _DaysOfWeek = { "нд", "пн", "вт", "ср", "чт", "пт", "сб" };

        /// <summary>
        /// Short Ukrainian name of the day of the week, e.g. "пн" for Monday.
        /// </summary>
        public static string DateDayOfWeek(DateTime date)
        {
            return _DaysOfWeek[(int)date.DayOfWeek];
        }
    }
}
