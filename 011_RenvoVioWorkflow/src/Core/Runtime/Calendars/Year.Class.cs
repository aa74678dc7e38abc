using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Runtime.Calendars
{
    /// <summary>
    /// The individual days of one calendar year. A listed day overrides the weekend rule and the
    /// calendar's hours: it is a workday when it has working hours, and a day off when it has none.
    /// </summary>
    public class Year
    {
        /// <summary>
        /// Year, for example 2024.
        /// </summary>
        public int YearNumber { get; set; }

        /// <summary>
        /// Days with their own hours; a day with zero working hours is a day off.
        /// </summary>
        public List<Workday> Workdays { get; set; } = new List<Workday>();

        /// <summary>
        /// Whether the day is a business day. A day not listed is one unless it is a weekend.
        /// </summary>
        public bool IsWorkday(DateTime day, bool isWeekend)
        {
            var workday = FindWorkday(day);
            return workday == null ? !isWeekend : workday.WorkingHours > TimeSpan.Zero;
        }

        /// <summary>
        /// The end of the working hours of a listed day; null for a day not listed, which keeps
        /// the calendar's hours.
        /// </summary>
        public TimeSpan? GetDayTime(DateTime day)
        {
            var workday = FindWorkday(day);
            return workday == null ? null : workday.StartTimeOfDay + workday.WorkingHours;
        }

        private Workday FindWorkday(DateTime day)
        {
            if (Workdays == null || day.Year != YearNumber)
            {
                return null;
            }

            var monthDay = MonthDay.Create(day);
            return Workdays.FirstOrDefault(d => Equals(d.Date, monthDay));
        }

        private bool Equals(Year other)
        {
            return YearNumber == other.YearNumber &&
                   (Workdays ?? new List<Workday>()).SequenceEqual(other.Workdays ?? new List<Workday>());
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

            return obj.GetType() == GetType() && Equals((Year)obj);
        }

        public override int GetHashCode()
        {
            return YearNumber;
        }
    }
}
