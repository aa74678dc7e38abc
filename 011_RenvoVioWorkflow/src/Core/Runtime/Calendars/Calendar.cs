using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Runtime.Calendars
{
    /// <summary>
    /// Represents a calendar of business days and working hours.
    /// </summary>
    public class Calendar : ICalendar
    {
        /// <summary>
        /// Name of the <see cref="Calendar"/>
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Daily working hours.
        /// </summary>
        public TimeSpan WorkingHours { get; set; } = TimeSpan.FromHours(8);

        /// <summary>
        /// The start of the workday.
        /// </summary>
        public TimeSpan StartOfWork { get; set; }

        /// <summary>
        /// Weekends days.
        /// </summary>
        public List<DayOfWeek> Weekends { get; set; } = new List<DayOfWeek>();

        /// <summary>
        /// Information about individual days, if there are any.
        /// </summary>
        public Dictionary<int, Year> Years { get; set; } = new Dictionary<int, Year>();

        /// <summary>
        /// Determines if the specified day is a business day.
        /// </summary>
        public bool IsWorkday(DateTime day)
        {
            // True when the day is not a configured weekend; a year entry can still override this.
            var weekDay = Weekends.All(c => c != day.DayOfWeek);
            Years.TryGetValue(day.Year, out var year);
            // Without an entry for that year, only the weekend list decides.
            return year?.IsWorkday(day, !weekDay) ?? weekDay;
        }

        /// <summary>
        /// Determines if the DateTime is within working hours.
        /// </summary>
        public bool IsWorkTime(DateTime datetime)
        {
            if (!IsWorkday(datetime))
            {
                return false;
            }

            var timeLeft = GetRestOfWorkday(datetime);
            // The start and the end of the day themselves still count as work time.
            return datetime.TimeOfDay >= GetStartOfWorkday(datetime) && timeLeft.Ticks >= 0;
        }

        private TimeSpan GetDayTime(DateTime day)
        {
            // Default end of the working day, for example start 9:00 plus 8 hours gives 17:00.
            var standardTime = StartOfWork + WorkingHours;
            Years.TryGetValue(day.Year, out var year);
            return year?.GetDayTime(day) ?? standardTime;
        }

        /// <summary>
        /// Returns the remaining business time on a given date.
        /// </summary>
        public TimeSpan GetRestOfWorkday(DateTime day)
        {
            var endDayTime = GetDayTime(day);
            return endDayTime.Subtract(day.TimeOfDay);
        }

        /// <summary>
        /// Returns the start of the business day for a specified date.
        /// </summary>
        public TimeSpan GetStartOfWorkday(DateTime day)
        {
            if (!Years.TryGetValue(day.Year, out var year))
            {
                return StartOfWork;
            }

            var monthDay = MonthDay.Create(day);
            // A day with no explicit Workday entry falls back to the calendar-wide start.
            var currentDay = year.Workdays.FirstOrDefault(d => Equals(d.Date, monthDay));
            return currentDay?.StartTimeOfDay ?? StartOfWork;
        }

        /// <summary>
        /// Returns the nearest DateTime with the beginning of the working hours.
        /// </summary>
        public DateTime FindWorkDayStart(DateTime searchFrom)
        {
            var time = GetStartOfWorkday(searchFrom);
            // From the start time on, today's start has passed, so the search begins on the next
            // day.
            if (searchFrom.TimeOfDay >= time)
            {
                searchFrom = searchFrom.AddDays(1);
            }

            var result = FindWorkDay(searchFrom);
            time = GetStartOfWorkday(result);
            // Keeps the date and replaces its time of day with that day's own start.
            result = result.Subtract(result.TimeOfDay).Add(time);
            return result;
        }

        /// <summary>
        /// Returns the nearest DateTime with the end of the working hours.
        /// </summary>
        public DateTime FindWorkDayEnd(DateTime searchFrom)
        {
            var time = GetDayTime(searchFrom);
            if (searchFrom.TimeOfDay >= time)
            {
                searchFrom = searchFrom.AddDays(1);
            }

            var result = FindWorkDay(searchFrom);
            time = GetDayTime(result);
            result = result.Subtract(result.TimeOfDay).Add(time);
            return result;
        }

        private DateTime FindWorkDay(DateTime searchFrom)
        {
            // Searches at most one year ahead, 365 or 366 days, then gives up with an exception.
            var daysCount = searchFrom.AddYears(1).Subtract(searchFrom).Days;
            for (var i = 0; i < daysCount; i++)
            {
                if (IsWorkday(searchFrom))
                {
                    return searchFrom;
                }
                searchFrom = searchFrom.AddDays(1);
            }

            throw new ArithmeticException("The workday was not found in the calendar.");
        }

        /// <summary>
        /// Returns the nearest DateTime that lay within working hours or matches DateTime.
        /// </summary>
        public DateTime FindWorkDayTime(DateTime searchFrom)
        {
            if(!IsWorkTime(searchFrom))
            {
                return FindWorkDayStart(searchFrom);
            }
            return searchFrom;
        }

        /// <summary>
        /// Returns the days between FROM and TO, inclusively.
        /// </summary>
        public List<DateTime> GetWorkDaysInRange(DateTime from, DateTime to)
        {
            // A from time at or after the day's start excludes that day; a to time at or before
            // the start excludes the to day.
            var realFrom = from.TimeOfDay >= GetStartOfWorkday(from) ? from.AddDays(1) : from;
            var realTo = to.TimeOfDay <= GetStartOfWorkday(to) ? to.AddDays(-1) : to;

            var result = new List<DateTime>();
            var temp = realFrom;
            while (temp.Date <= realTo.Date)
            {
                if(!IsWorkday(temp))
                {
                    temp = temp.AddDays(1);
                    continue;
                }
                
                // Each returned day carries its own start of work as time of day.
                temp = temp.Subtract(temp.TimeOfDay).Add(GetStartOfWorkday(temp));
                result.Add(temp);
                temp = temp.AddDays(1);
            }
            return result;
        }

        /// <summary>
        /// Creates a <see cref="Calendar"/> with the specified <paramref name="name"/>.
        /// </summary>
        public static Calendar Create(string name)
        {
            return new Calendar { Name = name };
        }

        private bool Equals(ICalendar other)
        {
            return Name == other.Name &&
                   WorkingHours.Equals(other.WorkingHours) &&
                   StartOfWork.Equals(other.StartOfWork) &&
                   Weekends.SequenceEqual(other.Weekends) &&
                   Years.SequenceEqual(other.Years);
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

            // Exact type match is required, so a subclass instance never equals a Calendar.
            return obj.GetType() == GetType() && Equals((ICalendar)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = Name != null ? Name.GetHashCode() : 0;
                hashCode = (hashCode * 397) ^ WorkingHours.GetHashCode();
                hashCode = (hashCode * 397) ^ StartOfWork.GetHashCode();
                // Uses the weekend days and year keys in order, matching the sequence comparison in Equals.
                hashCode = (hashCode * 397) ^ (Weekends != null ? Weekends.Aggregate(0, (h, d) => (h * 397) ^ d.GetHashCode()) : 0);
                hashCode = (hashCode * 397) ^ (Years != null ? Years.Keys.Aggregate(0, (h, k) => (h * 397) ^ k) : 0);
                return hashCode;
            }
        }
    }
}
