/*
 * Holds per-date data for a calendar year. MonthDay is a month and day with no year, compared by
 * value, so a calendar can find a date's entry by building MonthDay.Create(date) and matching it
 * against each Workday.Date. Workday pairs a MonthDay with its own start of work and working
 * hours. Its factory checks that they fit inside 24 hours, so any Workday built through Create has
 * a valid span.
 */
using System;
using System.Linq;
using RenvoVio.Workflow.Core.Helpers;

namespace RenvoVio.Workflow.Core.Runtime.Calendars
{
    /// <summary>
    /// A type that represents a MonthDay.
    /// </summary>
    public class MonthDay
    {
        /// <summary>
        /// Month.
        /// </summary>
        public Months Month { get; set; }

        /// <summary>
        /// Day.
        /// </summary>
        public int DayNumber { get; set; }

        /// <summary>
        /// Creates a new copy of <see cref="MonthDay"/> from the parameter <paramref name="date"/>.
        /// </summary>
        public static MonthDay Create(DateTime date)
        {
            if (date.Day <= 0)
            {
                throw new ArgumentException($"The date {date.Day} must be positive", nameof(date));
            }

            if (DateTime.DaysInMonth(date.Year, date.Month) < date.Day)
            {
                var month = System.Globalization.DateTimeFormatInfo.InvariantInfo.MonthNames[date.Month];
                throw new ArgumentException($"There are less than {date.Day} days in the month of {month}", nameof(date));
            }

            // The cast binds before the subtraction, so the one-based month is shifted to
            // zero-based: January (1) becomes Months value 0.
            return new MonthDay
            {
                Month = (Months)date.Month - 1,
                DayNumber = date.Day
            };
        }

        /// <summary>
        /// Creates a new copy of <see cref="MonthDay"/> from the parameters <paramref name="year"/>, <paramref name="month"/> and <paramref name="day"/>.
        /// </summary>
        public static MonthDay Create(int year, Months month, int day)
        {
            // Adding 1 turns the zero-based Months value back into a DateTime month. The DateTime
            // constructor throws for impossible dates, and the year decides leap days:
            // Create(2024, February, 29) succeeds, but with 2023 it throws. The year is not kept
            // in the result.
            var date = new DateTime(year, (int)month + 1, day);

            return Create(date);
        }

        private bool Equals(MonthDay other)
        {
            // The year plays no part, so 5 March of any year equals 5 March of any other. This is
            // what lets one Workday list match dates by month and day.
            return Month == other.Month && DayNumber == other.DayNumber;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj.GetType() == GetType() && Equals((MonthDay)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same two fields that Equals compares, so equal values hash alike.
                return ((int)Month * 397) ^ DayNumber.GetHashCode();
            }
        }
    }

    /// <summary>
    /// Represents a business day in the calendar.
    /// </summary>
    public class Workday
    {
        /// <summary>
        /// Date.
        /// </summary>
        public MonthDay Date { get; set; }

        /// <summary>
        /// Start of the day.
        /// </summary>
        public TimeSpan StartTimeOfDay { get; set; }

        /// <summary>
        /// Working hours.
        /// </summary>
        public TimeSpan WorkingHours { get; set; }

        /// <summary>
        /// Creates a new copy of <see cref="Workday"/> from the parameters <paramref name="date"/>, <paramref name="startTimeOfDay"/> and <paramref name="workingHours"/>.
        /// </summary>
        public static Workday Create(MonthDay date, TimeSpan startTimeOfDay, TimeSpan workingHours)
        {
            // Both values go through Floor before any check, so the range checks apply to the
            // values that get stored.
            startTimeOfDay = startTimeOfDay.Floor();
            workingHours = workingHours.Floor();

            if (startTimeOfDay < TimeSpan.Zero)
            {
                throw new ArgumentException("The start time of day must be positive");
            }

            if (startTimeOfDay > CalendarExtensions.Hours24)
            {
                throw new ArgumentOutOfRangeException(nameof(startTimeOfDay), "There can be no more than 24 hours in a day");
            }

            if (workingHours > CalendarExtensions.Hours24)
            {
                throw new ArgumentOutOfRangeException(nameof(workingHours), "There can be no more than 24 hours in a day");
            }

            // Rejects a day that would run past midnight. For example, a start of 09:00 with 16
            // hours sums to 25 hours and throws, while 09:00 with 8 hours ends at 17:00 and
            // passes.
            if (startTimeOfDay.Add(workingHours) > CalendarExtensions.Hours24)
            {
                throw new ArgumentOutOfRangeException(nameof(workingHours), "Working hours go outside the day");
            }

            return new Workday { Date = date, StartTimeOfDay = startTimeOfDay, WorkingHours = workingHours };
        }

        private bool Equals(Workday other)
        {
            // The static object.Equals copes with a null Date on either side and otherwise calls
            // MonthDay's value comparison.
            return Equals(Date, other.Date) &&
                   StartTimeOfDay.Equals(other.StartTimeOfDay) &&
                   WorkingHours.Equals(other.WorkingHours);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj.GetType() == GetType() && Equals((Workday)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null Date hashes as 0, matching Equals, which treats two null Dates as equal.
                var hashCode = Date != null ? Date.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ StartTimeOfDay.GetHashCode();
                hashCode = (hashCode * 397) ^ WorkingHours.GetHashCode();
                return hashCode;
            }
        }
    }
}
