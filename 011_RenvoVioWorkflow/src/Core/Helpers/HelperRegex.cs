/*
 * Holds shared, case-insensitive compiled patterns that find time units in duration text. There is
 * a plain unit set and a w-prefixed set (wd, wh, wm and so on), lists of both, and a pattern
 * accepting a whole string built only from day, hour, minute, second and millisecond parts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenvoVio.Workflow.Core.Helpers
{
    public static class HelperRegex
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;

        #region TimeSpanRegex

        /// <summary>
        /// \d* lets a unit match without a number. The unit must be followed by a non-word
        /// character, a digit or the end, so "3d4h" and "3 days, 4 h" both end their day unit
        /// there.
        /// </summary>
        public static readonly Regex YearsRegex = new Regex(@"\d*\s*((years)|(year)|(y))(\W|\d|$)", Options);
        public static readonly Regex MonthsRegex = new Regex(@"\d*\s*((months)|(month)|(mm))(\W|\d|$)", Options);
        public static readonly Regex DaysRegex = new Regex(@"\d*\s*((days)|(day)|(d))(\W|\d|$)", Options);
        public static readonly Regex HoursRegex = new Regex(@"\d*\s*((hours)|(hour)|(h))(\W|\d|$)", Options);
        public static readonly Regex MinutesRegex = new Regex(@"\d*\s*((minutes)|(minute)|(m))(\W|\d|$)", Options);
        public static readonly Regex SecondsRegex = new Regex(@"\d*\s*((seconds)|(second)|(s))(\W|\d|$)", Options);

        public static readonly Regex MillisecondsRegex =
            new Regex(@"\d*\s*((milliseconds)|(millisecond)|(ms))(\W|\d|$)", Options);

        public static readonly Regex CalendarYearsRegex = new Regex(@"\d*\s*((wyears)|(wyear)|(wy))(\W|\d|$)", Options);

        public static readonly Regex CalendarMonthsRegex =
            new Regex(@"\d*\s*((wmonths)|(wmonth)|(wmm))(\W|\d|$)", Options);

        public static readonly Regex CalendarDaysRegex = new Regex(@"\d*\s*((wdays)|(wday)|(wd))(\W|\d|$)", Options);
        public static readonly Regex CalendarHoursRegex = new Regex(@"\d*\s*((whours)|(whour)|(wh))(\W|\d|$)", Options);

        public static readonly Regex CalendarMinutesRegex =
            new Regex(@"\d*\s*((wminutes)|(wminute)|(wm))(\W|\d|$)", Options);

        /// <summary>
        /// When the text does not begin with digits, Match succeeds with an empty value at index 0
        /// instead of finding later digits.
        /// </summary>
        public static readonly Regex CalendarValueRegex = new Regex(@"\d*", Options);

        /// <summary>
        /// These patterns use \d+, so a unit counts only with a number before it; this list holds
        /// the w-prefixed units, and CalendarCombinedRegexList holds the plain ones.
        /// </summary>
        public static readonly List<Regex> CombinedRegexList = new List<Regex>()
        {
            new Regex(@"\d+\s*((wyears)|(wyear)|(wy))(\W|\d|$)", Options),
            new Regex(@"\d+\s*((wmonths)|(wmonth)|(wmm))(\W|\d|$)", Options),
            new Regex(@"\d+\s*((wdays)|(wday)|(wd))(\W|\d|$)", Options),
            new Regex(@"\d+\s*((whours)|(whour)|(wh))(\W|\d|$)", Options),
            new Regex(@"\d+\s*((wminutes)|(wminute)|(wm))(\W|\d|$)", Options)
        };

        public static readonly List<Regex> CalendarCombinedRegexList = new List<Regex>()
        {
            new Regex(@"\d+\s*((years)|(year)|(y))(\W|\d|$)", Options),
            new Regex(@"\d+\s*((months)|(month)|(mm))(\W|\d|$)", Options),
            new Regex(@"\d+\s*((days)|(day)|(d))(\W|\d|$)", Options),
            new Regex(@"\d+\s*((hours)|(hour)|(h))(\W|\d|$)", Options),
            new Regex(@"\d+\s*((minutes)|(minute)|(m))(\W|\d|$)", Options)
        };

        /// <summary>
        /// Matches if any w-prefixed unit appears anywhere in the text.
        /// </summary>
        public static readonly Regex IsCalendarRegex =
            new Regex(
                @"\d*\s*((wyears)|(wyear)|(wy)|(wmonths)|(wmonth)|(wmm)|(wdays)|(wday)|(wd)|(whours)|(whour)|(wh)|(wminutes)|(wminute)|(wm))(\W|\d|$)",
                Options);

        #endregion

        /// <summary>
        /// Must stay above IsIntervalRegex, because static initializers run in textual order and
        /// this list would still be null when that pattern is built.
        /// </summary>
        private static readonly List<Regex> _intervalCombinedRegexList = new List<Regex>()
            {DaysRegex, HoursRegex, MinutesRegex, SecondsRegex, MillisecondsRegex};

        /// <summary>
        /// Built without Options, it is case-sensitive: "2h 30m" and "500ms" match, but "2H" does
        /// not.
        /// </summary>
        internal static readonly Regex IsIntervalRegex = new Regex(
            @"^(?:" + string.Join("|", _intervalCombinedRegexList.Select(regex => $@"\s*{regex}\s*")) + @")+$");
    }
}
