using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RenvoVio.Workflow.Core.Helpers;

namespace RenvoVio.Workflow.Core.Runtime.Calendars
{
    /// <summary>
    /// Class that contains extensions for <see cref="ICalendar"/>
    /// </summary>
    public static class CalendarExtensions
    {
        internal static readonly TimeSpan Hours24 = TimeSpan.FromHours(24);

        /// <summary>
        /// Converts time interval string to the <see href="https://msdn.microsoft.com/en-us/library/system.timespan.aspx" cref="TimeSpan"/>.
        /// </summary>
        public static TimeSpan GetInterval(this ICalendar calendar, string value, DateTime startDateTime)
        {
            // Working-time strings are handled here; everything else is a plain interval.
            if (HelperRegex.IsCalendarRegex.IsMatch(value))
            {
                CheckValueCombined(value);
                return CalculateWorkingTimeInterval(calendar, value, startDateTime);
            }

            return HelperDateTime.GetInterval(value);
        }

        private static void CheckValueCombined(string value)
        {
            foreach (Regex regex in HelperRegex.CalendarCombinedRegexList)
            {
                if (regex.IsMatch(value))
                {
                    // Mixing working-time units with plain time units in one value is rejected.
                    throw new ArgumentException("It is impossible to combine time with working time");
                }
            }
        }

        private static int GetIntervalItemsCountByRegex(string val, Regex regex)
        {
            int result = 0;
            MatchCollection matches = regex.Matches(val);
            foreach (var match in matches)
            {
                var matchString = HelperRegex.CalendarValueRegex.Match(match.ToString()).Value;
                // Several matches of one unit are summed, so two day parts add up.
                int count = Int32.Parse(matchString);
                result += count;
            }

            return result;
        }

        private static TimeSpan CalculateWorkingTimeInterval(ICalendar calendar, string value, DateTime startDateTime)
        {
            int years = GetIntervalItemsCountByRegex(value, HelperRegex.CalendarYearsRegex);
            int months = GetIntervalItemsCountByRegex(value, HelperRegex.CalendarMonthsRegex);
            int days = GetIntervalItemsCountByRegex(value, HelperRegex.CalendarDaysRegex);
            int hours = GetIntervalItemsCountByRegex(value, HelperRegex.CalendarHoursRegex);
            int minutes = GetIntervalItemsCountByRegex(value, HelperRegex.CalendarMinutesRegex);

            TimeSpan sowt = calendar.GetStartOfWorkday(startDateTime);
            TimeSpan difference, restOfTheWorkingTime, lastDayOfWorkingWeek;
            DateTime startPlusYears, startPlusMonthsAndYears, result;
            TimeSpan timeSpan = startDateTime.TimeOfDay;
            difference = timeSpan.Subtract(sowt);
            // Years and months are turned into calendar days from midnight, so month lengths and
            // leap years are counted.
            DateTime start = new DateTime(startDateTime.Year, startDateTime.Month, startDateTime.Day);
            startPlusYears = start.AddYears(years);
            startPlusMonthsAndYears = startPlusYears.AddMonths(months);
            lastDayOfWorkingWeek = startPlusMonthsAndYears.Subtract(start);
            days = days + lastDayOfWorkingWeek.Days;
            timeSpan = calendar.WorkingHours;
            // Each day counts as WorkingHours, for example 3 days at 8 hours gives 24 working
            // hours.
            restOfTheWorkingTime = TimeSpan.FromTicks(timeSpan.Ticks * days);
            // The TimeSpan constructor carries minutes over 59 into hours.
            lastDayOfWorkingWeek = new TimeSpan(0, hours + (int)Math.Floor(restOfTheWorkingTime.TotalHours), minutes + restOfTheWorkingTime.Minutes, 0);
            // Starting before the day's start of work counts from the start of work; the early gap
            // is part of the interval.
            result = difference.TotalMilliseconds < 0 ? startDateTime.Subtract(difference) : startDateTime;
            while (lastDayOfWorkingWeek.TotalSeconds > 0)
            {
                while (!calendar.IsWorkday(result)) { result = GetNextDay(result, calendar); }
                TimeSpan reductionToEndOfWorkDayTimeSpan = calendar.GetRestOfWorkday(result);
                // After the end of the day's hours nothing of it is left; a negative rest would
                // count the time past the end as working time.
                double TotalRestOfTheWorkingTime = Math.Max(0, reductionToEndOfWorkDayTimeSpan.TotalSeconds);
                double reductionTimeIntervalTotalMilliseconds = lastDayOfWorkingWeek.TotalSeconds;
                // Positive means the interval runs past today's end of work and must continue on
                // the next workday.
                double remainder = reductionTimeIntervalTotalMilliseconds - TotalRestOfTheWorkingTime;
                if (remainder <= 0)
                {
                    // Whole seconds only; fractions are rounded by Convert.ToInt32.
                    result = result.Add(new TimeSpan(0, 0, Convert.ToInt32(reductionTimeIntervalTotalMilliseconds)));
                    return result.Subtract(startDateTime);
                }
                else lastDayOfWorkingWeek = lastDayOfWorkingWeek.Subtract(new TimeSpan(0, 0, Convert.ToInt32(TotalRestOfTheWorkingTime)));
                result = GetNextDay(result, calendar);
            }
            return result.Subtract(startDateTime);
        }

        private static DateTime GetNextDay(DateTime date, ICalendar calendar)
        {
            // The next day starts at its own start of work: a day listed in a year entry keeps its
            // own hours.
            var nextDay = date.Date.AddDays(1);
            return nextDay + calendar.GetStartOfWorkday(nextDay);
        }

        /// <summary>
        /// Sets the daily working hours.
        /// </summary>
        /// <param name="calendar">Calendar.</param>
        /// <param name="workingHours">Daily working hours.</param>
        public static Calendar SetWorkingHours(this Calendar calendar, TimeSpan workingHours)
        {
            // Floor is applied before the range check, so the stored value is the rounded one.
            workingHours = workingHours.Floor();
            if (workingHours > Hours24)
            {
                throw new ArgumentOutOfRangeException(nameof(workingHours), "There can be no more than 24 hours in a day");
            }

            // A start of zero skips the overflow check, so 24 hours from midnight passes.
            if (calendar.StartOfWork.TotalSeconds > 0)
            {
                if (calendar.StartOfWork.Add(workingHours) > Hours24)
                {
                    throw new ArgumentOutOfRangeException(nameof(workingHours), "Working hours go outside the day");
                }
            }

            calendar.WorkingHours = workingHours;
            return calendar;
        }

        /// <summary>
        /// Sets the start of the working hours.
        /// </summary>
        /// <param name="calendar">Calendar.</param>
        /// <param name="startTimeOfDay">Start of the working hours.</param>
        public static Calendar SetStartOfWork(this Calendar calendar, TimeSpan startTimeOfDay)
        {
            startTimeOfDay = startTimeOfDay.Floor();
            if (startTimeOfDay > Hours24)
            {
                throw new ArgumentOutOfRangeException(nameof(startTimeOfDay), "There can be no more than 24 hours in a day");
            }

            if (calendar.WorkingHours > TimeSpan.Zero)
            {
                if (calendar.WorkingHours.Add(startTimeOfDay) > Hours24)
                {
                    throw new ArgumentOutOfRangeException(nameof(startTimeOfDay), "Working hours go outside the day");
                }
            }

            calendar.StartOfWork = startTimeOfDay;
            return calendar;
        }

        /// <summary>
        /// Adds the days of the week that are free.
        /// </summary>
        /// <param name="calendar">Calendar.</param>
        /// <param name="weekends">Days of the week that are free.</param>
        public static Calendar SetWeekends(this Calendar calendar, params DayOfWeek[] weekends)
        {
            // Adds to the existing list; duplicates are kept and never removed.
            calendar.Weekends.AddRange(weekends);
            return calendar;
        }

        /// <summary>
        /// Sets information about individual years, if there are any.
        /// </summary>
        /// <param name="calendar">Calendar.</param>
        /// <param name="years">Years.</param>
        public static Calendar SetYears(this Calendar calendar, params Year[] years)
        {
            foreach (var year in years)
            {
                // Dictionary.Add throws if a year number is already present.
                calendar.Years.Add(year.YearNumber, year);
            }

            return calendar;
        }
    }
}
